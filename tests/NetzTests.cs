/*
 * Tests network reading and reachability against the real machine and a local HTTP listener.
 * Netz.Lies lists connections with address, mask and prefix length, and VPN name patterns from the
 * config reclassify a connection. Erreichbarkeit.Pruefe is checked against a loopback server that
 * replies with the status code named in the path, then against a closed port and an invalid
 * address.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WinTorravo;
using Xunit;

namespace WinTorravo.Tests
{
    public class NetzTests
    {
        [Fact]
        public void LiesFindetVerbindungMitAdresse()
        {
            var k = new Konfig();
            // Needs at least one connection with an address. The first one found must not be
            // loopback, must have a mask and a prefix between 1 and 32, and is not a VPN under a
            // default Konfig.
            Verbindung v = Netz.Lies(k).Find(x => x.Adresse.Length > 0);
            Assert.NotNull(v);
            Assert.NotEqual("127.0.0.1", v.Adresse);
            Assert.NotEqual("", v.Maske);
            Assert.InRange(v.Praefix, 1, 32);
            Assert.NotEqual("VPN", v.Art);

            // Ein Muster der Konfiguration macht sie zum VPN.
            k.VpnMuster = new[] { v.Name };
            // Lies is called again so the classification uses the changed pattern list.
            Assert.Equal("VPN", Netz.Lies(k).Find(x => x.Name == v.Name).Art);
        }

        [Fact]
        public void PruefeAntwortFehlerseiteUndGeschlossenenPort()
        {
            int port = FreierPort();
            using (var l = new HttpListener())
            {
                l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                l.Start();
                // A background thread serves requests until the listener is disposed. GetContext
                // then throws, and the empty catch ends the loop.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = l.GetContext();
                            // The request path is the status code to reply with, so /401 is
                            // answered with 401.
                            c.Response.StatusCode = int.Parse(c.Request.Url.AbsolutePath.Trim('/'));
                            c.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();

                string grund;
                Assert.True(Erreichbarkeit.Pruefe("http://127.0.0.1:" + port + "/200", out grund));
                Assert.Equal("", grund);
                // A 401 reply still counts as reachable, with the status given as the reason. A
                // 503 counts as unreachable.
                Assert.True(Erreichbarkeit.Pruefe("http://127.0.0.1:" + port + "/401", out grund));
                Assert.Equal("HTTP 401", grund);
                Assert.False(Erreichbarkeit.Pruefe("http://127.0.0.1:" + port + "/503", out grund));
                Assert.Equal("HTTP 503", grund);
            }
            string g;
            // Nothing listens on a newly freed port, so the connection fails and the reason is the
            // failure's status name.
            Assert.False(Erreichbarkeit.Pruefe("http://127.0.0.1:" + FreierPort() + "/", out g));
            Assert.Equal("ConnectFailure", g);
            // A string that is not a URL is refused with its own reason.
            Assert.False(Erreichbarkeit.Pruefe("kein Ort", out g));
            Assert.Equal("Adresse ungültig", g);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The port is read back and released for
        /// the test to use.
        /// </summary>
        static int FreierPort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }
    }
}
