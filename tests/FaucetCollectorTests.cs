/*
 * Checks three things other code depends on: proxy rule enums are written to JSON by member name,
 * the WinInet interop enums and struct keep the values and layout native code reads, and SafeWait
 * returns on cancelled tasks but rethrows real faults.
 */
using System.Runtime.InteropServices;
using FaucetCollector.Proxy.Rules;
using FaucetCollector.Script.Proxy;
using Newtonsoft.Json;
using Xunit;

namespace FaucetCollector.Tests
{
    public class FaucetCollectorTests
    {
        [Fact]
        public void ProxyRulesAreStoredByMemberName()
        {
            var rule = new object[] { FilterType.Url, ProxyType.SOCKS5, FilterAction.Proxy };
            // Newtonsoft writes enums as numbers unless a string converter applies, so this pins
            // member names in stored rules, and renaming a member changes what saved JSON must
            // hold.
            var json = JsonConvert.SerializeObject(rule);
            Assert.Equal("[\"Url\",\"SOCKS5\",\"Proxy\"]", json);
            Assert.Equal(FilterType.Url, JsonConvert.DeserializeObject<FilterType>("\"Url\""));
            Assert.Equal(ProxyType.SOCKS5, JsonConvert.DeserializeObject<ProxyType>("\"SOCKS5\""));
            Assert.Equal(FilterAction.Proxy, JsonConvert.DeserializeObject<FilterAction>("\"Proxy\""));
        }

        [Fact]
        public void WinInetOptionsKeepTheirNativeLayout()
        {
            Assert.Equal(new[] { 75, 39, 37 }, new[] { (int)INTERNET_OPTION.INTERNET_OPTION_PER_CONNECTION_OPTION,
                (int)INTERNET_OPTION.INTERNET_OPTION_SETTINGS_CHANGED, (int)INTERNET_OPTION.INTERNET_OPTION_REFRESH });
            var flags = INTERNET_OPTION_PER_CONN_FLAGS.PROXY_TYPE_DIRECT | INTERNET_OPTION_PER_CONN_FLAGS.PROXY_TYPE_PROXY;
            Assert.Equal(0x3, (int)flags);

            var option = new INTERNET_PER_CONN_OPTION { dwOption = 1 };
            option.Value.dwValue = (int)flags;
            var native = Marshal.AllocHGlobal(Marshal.SizeOf<INTERNET_PER_CONN_OPTION>());
            try
            {
                // StructureToPtr copies the struct into unmanaged memory, so the reads below see
                // the bytes native code would: dwOption at offset 0 and the value at Value's
                // offset.
                Marshal.StructureToPtr(option, native, false);
                Assert.Equal(1, Marshal.ReadInt32(native, 0));
                Assert.Equal(0x3, Marshal.ReadInt32(native, (int)Marshal.OffsetOf<INTERNET_PER_CONN_OPTION>("Value")));
            }
            finally
            {
                Marshal.FreeHGlobal(native);
            }
        }

        [Fact]
        public void SafeWaitSwallowsOnlyCancellation()
        {
            Task.FromCanceled(new CancellationToken(true)).SafeWait();

            var cancel = new CancellationTokenSource(100);
            // The delay never ends on its own; the token cancels it after 100 ms, so SafeWait must
            // return rather than throw.
            Task.Delay(Timeout.Infinite, cancel.Token).SafeWait();

            var fault = new InvalidOperationException();
            // A fault comes back as an AggregateException holding the very same exception
            // instance.
            var thrown = Assert.Throws<AggregateException>(() => Task.Run(() => throw fault).SafeWait());
            Assert.Same(fault, Assert.Single(thrown.InnerExceptions));
        }
    }
}
