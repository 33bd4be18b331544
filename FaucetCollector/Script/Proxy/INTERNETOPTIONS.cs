/*
 * Declares WinINet interop types for per-connection options. A list points through pOptions to
 * OptionCount entries, and each entry pairs an option id with its value.
 */
using System;
using System.Runtime.InteropServices;

namespace FaucetCollector.Script.Proxy
{
    public enum INTERNET_OPTION
    {
        INTERNET_OPTION_PER_CONNECTION_OPTION = 75,
        INTERNET_OPTION_SETTINGS_CHANGED = 39,
        INTERNET_OPTION_REFRESH = 37
    }

    public enum INTERNET_OPTION_PER_CONN_FLAGS
    {
        PROXY_TYPE_DIRECT = 0x00000001,
        PROXY_TYPE_PROXY = 0x00000002,
        PROXY_TYPE_AUTO_PROXY_URL = 0x00000004,
        PROXY_TYPE_AUTO_DETECT = 0x00000008
    }

    public struct INTERNET_PER_CONN_OPTION
    {
        public Int32 dwOption;
        public INTERNET_PER_CONN_OPTION_OptionUnion Value;
    }

    /// <summary>
    /// Both fields share offset 0, so an entry holds either an integer such as the PROXY_TYPE
    /// values or a string pointer, never both at once.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INTERNET_PER_CONN_OPTION_OptionUnion
    {
        [FieldOffset(0)]
        public Int32 dwValue;
        [FieldOffset(0)]
        public IntPtr pszValue;
    }

    public struct INTERNET_PER_CONN_OPTION_LIST
    {
        public Int32 Size;
        public IntPtr Connection;
        public Int32 OptionCount;
        public Int32 OptionError;
        public IntPtr pOptions;
    }
}
