/*
 * Stand-in for Taobao's native TopClientSdk.dll, which can't be had here. It exports authorize,
 * refresh and w_call with the prototypes of src/TopClientSdk.cs, posts their parameters as a form
 * to the gateway that the environment variable TOP_GATEWAY names (stubs/top_gateway.py in the
 * tests), and calls the callback once, before it returns, with 0 for an HTTP 200 (else nonzero)
 * and the answer's body. Built with gcc into libTopClientSdk.dll.so, the name under which Mono
 * finds DllImport("TopClientSdk.dll").
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <curl/curl.h>

typedef void (*callback_t)(int ret, const char *pData, int iDataLen, void *pContext);

struct buffer { char *data; size_t len; };

static size_t collect(char *ptr, size_t size, size_t nmemb, void *userdata)
{
    struct buffer *b = userdata;
    b->data = realloc(b->data, b->len + size * nmemb + 1);
    memcpy(b->data + b->len, ptr, size * nmemb);
    b->len += size * nmemb;
    return size * nmemb;
}

/* Appends "&name=value" to the form, both percent-encoded; a NULL value goes as an empty one. */
static void add_field(CURL *curl, struct buffer *form, const char *name, const char *value)
{
    char *n = curl_easy_escape(curl, name, 0), *v = curl_easy_escape(curl, value ? value : "", 0);
    size_t add = strlen(n) + strlen(v) + 2;
    form->data = realloc(form->data, form->len + add + 1);
    form->len += sprintf(form->data + form->len, "%s%s=%s", form->len ? "&" : "", n, v);
    curl_free(n);
    curl_free(v);
}

/* Converts a NUL-terminated UTF-16 string, as Mono marshals LPWStr, to a new UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s && s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = c;
        } else if (c < 0x800) {
            out[o++] = 0xC0 | c >> 6;
            out[o++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            out[o++] = 0xE0 | c >> 12;
            out[o++] = 0x80 | (c >> 6 & 0x3F);
            out[o++] = 0x80 | (c & 0x3F);
        } else {
            out[o++] = 0xF0 | c >> 18;
            out[o++] = 0x80 | (c >> 12 & 0x3F);
            out[o++] = 0x80 | (c >> 6 & 0x3F);
            out[o++] = 0x80 | (c & 0x3F);
        }
    }
    out[o] = 0;
    return out;
}

/* Posts the form to TOP_GATEWAY + path and hands the answer to the callback. */
static int post(CURL *curl, struct buffer *form, const char *path, callback_t callback, void *pContext)
{
    const char *gateway = getenv("TOP_GATEWAY");
    char *url = malloc(strlen(gateway ? gateway : "") + strlen(path) + 1);
    struct buffer body = { calloc(1, 1), 0 };
    long status = 0;
    sprintf(url, "%s%s", gateway ? gateway : "", path);

    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_POSTFIELDS, form->data ? form->data : "");
    curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, collect);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, &body);
    int ret = curl_easy_perform(curl) == CURLE_OK
        && curl_easy_getinfo(curl, CURLINFO_RESPONSE_CODE, &status) == CURLE_OK
        && status == 200 ? 0 : 1;
    curl_easy_cleanup(curl);
    free(form->data);
    free(url);

    callback(ret, body.data, (int)body.len, pContext);
    free(body.data);
    return ret;
}

int authorize(const char *appkey, const char *mix_secret, const char *code,
              callback_t auth_callback, void *pContext)
{
    CURL *curl = curl_easy_init();
    struct buffer form = { NULL, 0 };
    add_field(curl, &form, "client_id", appkey);
    add_field(curl, &form, "mix_secret", mix_secret);
    add_field(curl, &form, "code", code);
    return post(curl, &form, "/authorize", auth_callback, pContext);
}

int refresh(const char *appkey, const char *mix_secret, const char *refresh_token,
            const char *redirect_uri, const char *code, callback_t refresh_callback, void *pContext)
{
    CURL *curl = curl_easy_init();
    struct buffer form = { NULL, 0 };
    add_field(curl, &form, "client_id", appkey);
    add_field(curl, &form, "mix_secret", mix_secret);
    add_field(curl, &form, "refresh_token", refresh_token);
    add_field(curl, &form, "redirect_uri", redirect_uri);
    add_field(curl, &form, "code", code);
    return post(curl, &form, "/token", refresh_callback, pContext);
}

int w_call(const char *appkey, const char *mix_secret, const char *access_token,
           const char **p_names, const uint16_t **p_values, int param_len,
           const char *userid, const char *code, const char *content_type,
           callback_t top_callback, void *pContext)
{
    CURL *curl = curl_easy_init();
    struct buffer form = { NULL, 0 };
    for (int i = 0; i < param_len; i++) {
        char *value = utf16_to_utf8(p_values[i]);
        add_field(curl, &form, p_names[i], value);
        free(value);
    }
    return post(curl, &form, "/router/rest", top_callback, pContext);
}
