/*
 * Calls TroubleshooterEngine and RepairEngine in-process inside a Sandbox. The tests check how
 * TestCustomUrl splits its input into a host and a port. They also check that a proxy imported
 * from the Internet Settings registry key shows in a diagnostic run until ResetWinHttpProxy
 * removes it.
 */
using Xunit;

namespace MTRTroubleshooter.Tests
{
    /// <summary>The engine and repairs as the window's tabs call them.</summary>
    public class EngineTests
    {
        /// <summary>
        /// Without a port, 443 is used unless the scheme is http, which gives 80; a service name
        /// after the colon such as https maps to 443.
        /// </summary>
        [Theory]
        [InlineData("localhost:8443", "localhost", 8443)]
        [InlineData("localhost:https", "localhost", 443)]
        [InlineData("localhost", "localhost", 443)]
        [InlineData("http://localhost", "localhost", 80)]
        public void CustomUrlInputFormsGiveHostAndPort(string input, string host, int port)
        {
            using (new Sandbox())
            {
                var result = new TroubleshooterEngine().TestCustomUrl(input);
                Assert.Equal(host, result.Host);
                Assert.Equal(port, result.Port);
                Assert.True(result.DnsSuccess);
                Assert.Equal("Custom", result.CloudEnvironment);
            }
        }

        [Fact]
        public void ImportedIeProxyReachesTheDiagnosticsAndResetRemovesIt()
        {
            using (var run = new Sandbox())
            {
                run.RegistryValues(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", "proxy.example:8080");

                var import = RepairEngine.ImportIeProxyToWinHttp();
                // The result's Message becomes the assertion text if the import fails.
                Assert.True(import.Success, import.Message);
                var report = new TroubleshooterEngine().RunAllDiagnostics();
                Assert.Contains("Proxy Server(s) :  proxy.example:8080", report.SystemInfo.WinHttpProxy);
                // The proxy check reads the same WinHTTP setting, so its summary follows the
                // import.
                Assert.Contains(report.Checks, c => c.Id == "PROXY_CONFIG" && c.Summary == "WinHTTP Proxy is configured for system services");

                var reset = RepairEngine.ResetWinHttpProxy();
                Assert.True(reset.Success, reset.Message);
                report = new TroubleshooterEngine().RunAllDiagnostics();
                // A second run after the reset sees the proxy gone.
                Assert.Contains("Direct access (no proxy server).", report.SystemInfo.WinHttpProxy);
            }
        }
    }
}
