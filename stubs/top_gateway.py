#!/usr/bin/env python3
"""Stand-in for Taobao's TOP gateway, which can't be had here: a small working replacement on
127.0.0.1 that serves the calls TaoBaoApi makes, through stubs/TopClientSdk.c.

    python3 stubs/top_gateway.py PORT STORE

STORE is an XML file such as stubs/store.xml (its format is told at its top). The gateway loads
it and keeps each change in memory while it runs; the file itself is never written.
  POST /authorize     client_id, mix_secret, code: the seller's login URL
  POST /token         client_id, mix_secret, refresh_token: a new access and refresh token
  POST /router/rest   a signed TOP call, answered as TOP does, in UTF-8 XML
"""
import hashlib
import secrets
import sys
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlencode

PORT = int(sys.argv[1])
STORE = ET.parse(sys.argv[2]).getroot()
APP = STORE.find('app')
# Every access token that is valid, with the session it belongs to.
TOKENS = {s.get('access_token'): s for s in STORE.findall('session')}


class TopError(Exception):
    def __init__(self, code, msg, sub_code=None, sub_msg=None):
        super().__init__(msg)
        self.fields = [('code', str(code)), ('msg', msg), ('sub_code', sub_code), ('sub_msg', sub_msg)]


def answer(root):
    return ET.tostring(root, encoding='utf-8', xml_declaration=True)


def error_xml(error):
    root = ET.Element('error_response')
    for name, value in error.fields:
        if value is not None:
            ET.SubElement(root, name).text = value
    return answer(root)


def render(parent, tag, record, fields):
    """Adds <tag> with the record's attributes that fields names, in that order. A field
    "orders.title" takes title from each <order> child into <orders>; a field naming a kind of
    child, such as "sku", takes those children whole into <skus>."""
    element = ET.SubElement(parent, tag)
    children = {}
    for field in fields:
        if '.' in field:
            box, name = field.split('.', 1)
            children.setdefault(box[:-1], []).append(name)
        elif field in record.attrib:
            ET.SubElement(element, field).text = record.get(field)
        elif record.find(field) is not None:
            children[field] = None
    for child_tag, names in children.items():
        box = ET.SubElement(element, child_tag + 's')
        for child in record.findall(child_tag):
            render(box, child_tag, child, names or list(child.attrib))
    return element


def fields_of(params):
    return [f.strip() for f in params['fields'].split(',')]


def find(kind, key, value, parent=STORE):
    for record in parent.findall(kind):
        if record.get(key) == value:
            return record
    raise TopError(15, 'Remote service error', 'isv.%s-not-exist' % kind, 'no %s with %s %s' % (kind, key, value))


def page(response, kind, records, params):
    """Answers the page of records that page_size and page_no ask for, with total_results."""
    size, number = int(params.get('page_size') or 40), int(params.get('page_no') or 1)
    root = ET.Element(response)
    ET.SubElement(root, 'total_results').text = str(len(records))
    box = ET.SubElement(root, kind + 's')
    for record in records[(number - 1) * size:number * size]:
        render(box, kind, record, fields_of(params))
    return root


def trades_sold_get(params):
    trades = [t for t in STORE.findall('trade') if params.get('status', t.get('status')) == t.get('status')]
    return page('trades_sold_get_response', 'trade', trades, params)


def trade_get(params):
    root = ET.Element('trade_get_response')
    render(root, 'trade', find('trade', 'tid', params['tid']), fields_of(params))
    return root


def send(response, *copied):
    """A handler that ships a trade waiting to be shipped, keeping the copied arguments."""
    def handler(params):
        trade = find('trade', 'tid', params['tid'])
        if trade.get('status') != 'WAIT_SELLER_SEND_GOODS':
            raise TopError(15, 'Remote service error', 'isv.trade-status-invalid',
                           'trade %s is %s, not waiting to be shipped' % (params['tid'], trade.get('status')))
        trade.set('status', 'WAIT_BUYER_CONFIRM_GOODS')
        for name in copied:
            trade.set(name, params[name])
        root = ET.Element(response)
        ET.SubElement(ET.SubElement(root, 'shipping'), 'is_success').text = 'true'
        return root
    return handler


def items_onsale_get(params):
    items = [i for i in STORE.findall('item') if i.get('approve_status') == 'onsale']
    return page('items_onsale_get_response', 'item', items, params)


def items_custom_get(params):
    root = ET.Element('items_custom_get_response')
    items = [i for i in STORE.findall('item') if i.get('outer_id') == params['outer_id']]
    if items:
        box = ET.SubElement(root, 'items')
        for item in items:
            render(box, 'item', item, fields_of(params))
    return root


def item_get(params):
    root = ET.Element('item_get_response')
    render(root, 'item', find('item', 'num_iid', params['num_iid']), fields_of(params))
    return root


def changed(response, tag, item, record):
    """Marks the record, the item or one of its SKUs, modified, and answers it as <tag>."""
    record.set('modified', time.strftime('%Y-%m-%d %H:%M:%S'))
    root = ET.Element(response)
    element = ET.SubElement(root, tag)
    ET.SubElement(element, 'num_iid').text = item.get('num_iid')
    for name in ('sku_id', 'num', 'outer_id', 'modified'):
        if record.get(name) is not None:
            ET.SubElement(element, name).text = record.get(name)
    return root


def item_quantity_update(params):
    item = find('item', 'num_iid', params['num_iid'])
    quantity = int(params['quantity'])
    if params.get('outer_id'):
        find('sku', 'outer_id', params['outer_id'], item).set('quantity', str(quantity))
        quantity = sum(int(sku.get('quantity')) for sku in item.findall('sku'))
    item.set('num', str(quantity))
    return changed('item_quantity_update_response', 'item', item, item)


def item_update(params):
    item = find('item', 'num_iid', params['num_iid'])
    item.set('outer_id', params.get('outer_id', item.get('outer_id')))
    return changed('item_update_response', 'item', item, item)


def item_sku_update(params):
    item = find('item', 'num_iid', params['num_iid'])
    sku = find('sku', 'properties', params['properties'], item)
    sku.set('outer_id', params.get('outer_id', sku.get('outer_id')))
    return changed('item_sku_update_response', 'sku', item, sku)


# Each method with its required arguments and its handler.
METHODS = {
    'taobao.trades.sold.get': (['fields'], trades_sold_get),
    'taobao.trade.get': (['fields', 'tid'], trade_get),
    'taobao.logistics.offline.send': (['tid', 'out_sid', 'company_code'],
                                      send('logistics_offline_send_response', 'out_sid', 'company_code')),
    'taobao.logistics.dummy.send': (['tid'], send('logistics_dummy_send_response')),
    'taobao.items.onsale.get': (['fields'], items_onsale_get),
    'taobao.items.custom.get': (['fields', 'outer_id'], items_custom_get),
    'taobao.item.get': (['fields', 'num_iid'], item_get),
    'taobao.item.quantity.update': (['num_iid', 'quantity'], item_quantity_update),
    'taobao.item.update': (['num_iid'], item_update),
    'taobao.item.sku.update': (['num_iid', 'properties'], item_sku_update),
}


def check_client(params):
    mix_secret = hashlib.md5(APP.get('secret').encode()).hexdigest().upper()
    if params.get('client_id') != APP.get('key') or params.get('mix_secret') != mix_secret:
        raise TopError(29, 'Invalid app Key')


def authorize(params):
    check_client(params)
    query = urlencode({'app_key': APP.get('key'), 'code': params.get('code', '')})
    return ('http://127.0.0.1:%d/login?%s' % (PORT, query)).encode()


def token(params):
    check_client(params)
    session = find('session', 'refresh_token', params.get('refresh_token'))
    session.set('access_token', secrets.token_hex(16))
    session.set('refresh_token', secrets.token_hex(16))
    TOKENS[session.get('access_token')] = session
    root = ET.Element('token_result')
    for name in ('access_token', 'refresh_token', 'user_id', 'nick'):
        ET.SubElement(root, name).text = session.get(name)
    return answer(root)


def rest(params):
    method = params.get('method', '')
    if method not in METHODS:
        raise TopError(22, 'Invalid method')
    if params.get('app_key') != APP.get('key'):
        raise TopError(29, 'Invalid app Key')
    secret = APP.get('secret')
    text = secret + ''.join(k + v for k, v in sorted(params.items()) if k != 'sign') + secret
    if hashlib.md5(text.encode()).hexdigest().upper() != params.get('sign'):
        raise TopError(25, 'Invalid signature')
    if params.get('session') not in TOKENS:
        raise TopError(27, 'Invalid session')
    required, handler = METHODS[method]
    missing = [name for name in required if not params.get(name)]
    if missing:
        raise TopError(40, 'Missing required arguments:' + ','.join(missing))
    return answer(handler(params))


class Handler(BaseHTTPRequestHandler):
    ROUTES = {'/authorize': authorize, '/token': token, '/router/rest': rest}

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8')
        params = dict(parse_qsl(body, keep_blank_values=True))
        route = self.ROUTES.get(self.path)
        try:
            status, data = (200, route(params)) if route else (404, b'')
        except TopError as error:
            # TOP answers a refused call with HTTP 200; /authorize and /token with a failure.
            status, data = (200 if route is rest else 400), error_xml(error)
        self.send_response(status)
        self.send_header('Content-Type', 'text/xml; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == '__main__':
    HTTPServer(('127.0.0.1', PORT), Handler).serve_forever()
