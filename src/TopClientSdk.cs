using System;
using System.Runtime.InteropServices;

namespace TaoBao
{
    /// <summary>
    /// Declarations for the native TopClientSdk.dll. Results arrive through a Callback rather than
    /// the int return value, which TaoBaoApi never reads. In Call, SizeParamIndex = 5 counts from
    /// appkey at 0, so it points at param_len. That means param_len sets how many p_values entries
    /// are marshalled. p_values go as UTF-16 strings, while p_names and the other strings follow
    /// CharSet.Ansi.
    /// </summary>
    public static class TopClientSdk
    {

        #region API

        /// <summary>
        /// Win32 call that redirects a standard device handle. It returns nonzero on success, and
        /// SetLastError lets Marshal.GetLastWin32Error report the cause of a failure.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "SetStdHandle", SetLastError = true)]
        public static extern int SetStdHandle(int device, IntPtr handle);

        /// <summary>
        /// 客户端授权
        /// </summary>
        /// <param name="appkey"></param>
        /// <param name="mix_secret"></param>
        /// <param name="code"></param>
        /// <param name="auth_callback">回调函数原型：void CALLBACK AuthCallback(int ret, const char *pData, int iDataLen, void *pContext),其中，ret 为获取token的结果，pData为获取到的token以及用户信息，以xml方式返回，pContext为用户自定义数据，由caller自行处理</param>
        /// <param name="pContext"></param>
        /// <returns></returns>
        [DllImport("TopClientSdk.dll", EntryPoint = "authorize", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Authorize(
            [MarshalAs(UnmanagedType.LPStr)]string appkey,
            [MarshalAs(UnmanagedType.LPStr)]string mix_secret,
            [MarshalAs(UnmanagedType.LPStr)]string code,
            Callback auth_callback,
            [MarshalAs(UnmanagedType.IUnknown)]object pContext);


        /// <summary>
        /// 客户端授权
        /// </summary>
        /// <param name="appkey"></param>
        /// <param name="mix_secret"></param>
        /// <param name="refresh_token"></param>
        /// <param name="redirect_uri"></param>
        /// <param name="code"></param>
        /// <param name="refresh_callback">回调函数原型：void CALLBACK RefreshCallback(int ret, const char *pData, int iDataLen, void *pContext),其中，ret 为获取token的结果，pData为获取到的token以及用户信息，以xml方式返回，pContext为用户自定义数据，由caller自行处理</param>
        /// <param name="pContext"></param>
        /// <returns></returns>
        [DllImport("TopClientSdk.dll", EntryPoint = "refresh", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Refresh(
            [MarshalAs(UnmanagedType.LPStr)]string appkey,
            [MarshalAs(UnmanagedType.LPStr)]string mix_secret,
            [MarshalAs(UnmanagedType.LPStr)]string refresh_token,
            [MarshalAs(UnmanagedType.LPStr)]string redirect_uri,
            [MarshalAs(UnmanagedType.LPStr)]string code,
            Callback refresh_callback,
            [MarshalAs(UnmanagedType.IUnknown)]object pContext);

        /// <summary>
        /// 请求
        /// </summary>
        /// <param name="appkey"></param>
        /// <param name="mix_secret"></param>
        /// <param name="access_token"></param>
        /// <param name="p_names"></param>
        /// <param name="p_values"></param>
        /// <param name="param_len"></param>
        /// <param name="userid"></param>
        /// <param name="code"></param>
        /// <param name="content_type"></param>
        /// <param name="top_callback">回调函数原型：void CALLBACK TopCallback(int ret, const char *pData, int iDataLen, void *pContext),其中，ret 为请求top的结果，pData为top返回的xml数据，pContext为用户自定义数据，由caller自行处理</param>
        /// <param name="pContext"></param>
        /// <returns></returns>
        [DllImport("TopClientSdk.dll", EntryPoint = "w_call", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Call(
            [MarshalAs(UnmanagedType.LPStr)]string appkey,
            [MarshalAs(UnmanagedType.LPStr)]string mix_secret,
            [MarshalAs(UnmanagedType.LPStr)]string access_token,
            string[] p_names,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 5)]string[] p_values,
            int param_len,
            [MarshalAs(UnmanagedType.LPStr)]string userid,
            [MarshalAs(UnmanagedType.LPStr)]string code,
            [MarshalAs(UnmanagedType.LPStr)]string content_type,
            Callback top_callback,
            [MarshalAs(UnmanagedType.IUnknown)]object pContext);

        /// <summary>
        /// StdCall, as CALLBACK in the prototypes above declares, so the stack is cleaned up as the
        /// library expects after it invokes the callback.
        /// Receivers treat pData as iDataLen raw bytes and copy exactly that many. Every call in
        /// TaoBaoApi passes null for pContext.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void Callback(int ret, IntPtr pData, int iDataLen, [MarshalAs(UnmanagedType.IUnknown)]object pContext);
        #endregion
    }
}
