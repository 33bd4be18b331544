using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FaucetCollector.Proxy.Rules
{
    /// <summary>
    /// How to filter rule
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FilterType
    {
        Host,

        Url
    }
    
    /// <summary>
    /// Stored in JSON by member name, so renaming a member breaks saved rules while reordering is
    /// harmless.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProxyType
    {
        SOCKS4,

        SOCKS5,

        HTTP,

        HTTPS
    }

    /// <summary>
    /// How to apply filter action
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FilterAction
    {
        Allow,

        Block,

        Proxy
    }
}
