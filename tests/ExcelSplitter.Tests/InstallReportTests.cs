/*
 * Tests InstallReport and VersionGate against a local HttpListener. Each Server picks a free
 * loopback port by briefly binding a TcpListener to port 0, then answers every request with one
 * fixed body on a background task and counts the requests. The tests check that a report goes out
 * once per state file, that a not-ok answer leaves the state unreported, and that the gate blocks
 * for a minimum of 99.0.0 but not for 0.0.1.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExcelSplitter.App;
using Xunit;

namespace ExcelSplitter.Tests
{
    /// <summary>Install report and version gate through the calls Program makes, against a listener on 127.0.0.1.</summary>
    public class InstallReportTests
    {
        /// <summary>Answers every request with one fixed body and counts the requests.</summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;
            public int Count;

            public Server(string answer)
            {
                // Port 0 lets the OS choose a free port; the probe is stopped before HttpListener
                // claims the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/api/v1/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                byte[] body = Encoding.UTF8.GetBytes(answer);
                // The loop ends when Dispose closes the listener and GetContext throws.
                Task.Run(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = _listener.GetContext();
                            // Interlocked because the tests read the count from another thread.
                            Interlocked.Increment(ref Count);
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { /* listener closed */ }
                });
            }

            /// <summary>
            /// Only the endpoint is set; the gate test uses the same config.
            /// </summary>
            public InstallReport.Config Config => new InstallReport.Config { Endpoint = Url + "install" };
            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// A fresh directory per call, so each test starts without a stored report state.
        /// </summary>
        private static string StatePath() => Path.Combine(TestEnv.NewDir("report"), "install-report.json");

        [Fact]
        public void FirstStartReportsOnce_SecondStartSendsNothing()
        {
            using (var server = new Server("{\"ok\":true}"))
            {
                string state = StatePath();
                Assert.True(InstallReport.Report(server.Config, state));
                // The second call finds the state already marked as reported and sends nothing, so
                // the count stays at 1.
                Assert.False(InstallReport.Report(server.Config, state));
                Assert.Equal(1, server.Count);
            }
        }

        [Fact]
        public void NotOkAnswer_LeavesStateUnreported()
        {
            using (var server = new Server("{\"ok\":false}"))
            {
                string state = StatePath();
                Assert.False(InstallReport.Report(server.Config, state));
                Assert.Equal(1, server.Count);
                // The request went out once, but the stored state does not count it as reported.
                Assert.False(InstallReportState.Load(state).Reported);
            }
        }

        [Theory]
        [InlineData("99.0.0", true)]
        [InlineData("0.0.1", false)]
        public void Gate_RefusesOnlyBelowMinimum(string min, bool refused)
        {
            // Both cases answer "upgrade"; the expected result depends only on min_version
            // compared with AppInfo.Version.
            using (var server = new Server("{\"ok\":true,\"action\":\"upgrade\",\"min_version\":\"" + min + "\",\"download_url\":\"https://dl.test/x\"}"))
            {
                var info = VersionGate.Blocking(server.Config, AppInfo.Version);
                Assert.Equal(refused, info != null);
                Assert.Equal(1, server.Count);
            }
        }
    }
}
