/*
 * Checks the sidecar process host. It starts the built sidecar on the settings port, and the API
 * reports it alive until it is stopped. When the port is already taken, Tick keeps relaunching
 * until the host gives up after MaxAttempts. SidecarArgs must quote the ring folder for the
 * command line. Each test gets a Flight root holding a ring folder whose name contains a space.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Kerbcast.Api;
using Xunit;

namespace Kerbcast.Tests
{
    public class SidecarTests : IDisposable
    {
        /// <summary>
        /// Each request gives up after 5 s.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // A session of its own: the API started here takes this test's thread for the main one.
        private readonly Flight _flight = new Flight();
        private readonly string _ring;

        /// <summary>
        /// The space in "ring dir" is what makes quoting matter.
        /// </summary>
        public SidecarTests() => Directory.CreateDirectory(_ring = Path.Combine(_flight.Root, "ring dir"));

        public void Dispose()
        {
            _flight.Dispose();
            _http.Dispose();
        }

        [Fact]
        public async Task HostStartsTheSidecarOnTheSettingsPortAndStopsIt()
        {
            var settings = new KerbcastSettings { Port = FreePort(), SidecarPath = StandIn() };
            KerbcastSidecarHost.Start(settings, _ring, 0);
            // It answers on the port the settings give.
            await Poll(() => _http.GetAsync("http://127.0.0.1:" + settings.Port + "/cameras"));
            // The API starts only after the sidecar answers, and the finally block always stops
            // it.
            KerbcastApiImpl.Start();
            try
            {
                Assert.True(KerbcastApi.Instance.SidecarAlive);
                KerbcastSidecarHost.Stop();
                Assert.False(KerbcastApi.Instance.SidecarAlive);
            }
            finally { KerbcastApiImpl.Stop(); }
        }

        [Fact]
        public void CrashedSidecarIsRestartedUntilTheHostGivesUp()
        {
            // The port is taken, so every start of the sidecar fails at once.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                var settings = new KerbcastSettings { Port = ((IPEndPoint)taken.LocalEndpoint).Port, SidecarPath = StandIn() };
                KerbcastSidecarHost host = KerbcastSidecarHost.Start(settings, _ring, 0);
                var clock = Stopwatch.StartNew();
                double now = 0;
                // Each Tick moves the host's clock 100 ahead, so restart delays pass without real
                // waiting; the sleep gives each failed process time to exit. The 60 s wall clock
                // bounds the loop.
                while (!host.LastCrash.GaveUp && clock.Elapsed < TimeSpan.FromSeconds(60))
                {
                    host.Tick(now += 100);
                    Thread.Sleep(20);
                }
                Assert.True(host.LastCrash.GaveUp);
                // The attempt count stands at one past MaxAttempts when the host gives up.
                Assert.Equal(KerbcastSidecarHost.MaxAttempts + 1, host.LastCrash.Attempt);
                // Once the host has given up, a later Tick starts nothing.
                host.Tick(now + 1000);
                Assert.False(host.SidecarRunning);
            }
            finally { taken.Stop(); }
        }

        /// <summary>
        /// Backslashes that come before a quote are doubled and the quote escaped (a\"b becomes
        /// "a\\\"b"). Trailing backslashes are doubled before the closing quote. Other backslashes
        /// stay as they are.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Kerbal Space Program\ring", @"""C:\Kerbal Space Program\ring""")]
        [InlineData(@"a\""b", @"""a\\\""b""")]
        [InlineData(@"say ""hi""\\", @"""say \""hi\""\\\\""")]
        public void RingFolderIsQuotedForTheCommandLine(string dir, string quoted)
        {
            // The other arguments follow in a fixed order; the zero and false arguments add
            // nothing to the line.
            Assert.Equal("--shm-dir " + quoted + " --http-bind 127.0.0.1:8080 --max-width 1280 --max-height 720",
                SidecarArgs.Build(dir, "127.0.0.1:8080", 1280, 720, 0, false, false));
        }

        /// <summary>
        /// Retries every 100 ms on HttpRequestException; once 20 s have passed the filter no longer
        /// matches and the exception propagates.
        /// </summary>
        private static async Task<T> Poll<T>(Func<Task<T>> get)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                try { return await get(); }
                catch (HttpRequestException) when (clock.Elapsed < TimeSpan.FromSeconds(20)) { await Task.Delay(100); }
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system assign a free port, which is read and then released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // The stand-in sidecar as the build leaves it in its project's bin folder.
        private static string StandIn()
        {
            string exe = OperatingSystem.IsWindows() ? "kerbcast-sidecar.exe" : "kerbcast-sidecar";
            // The last two folder names of the test output are reused, so the sidecar comes from
            // the matching build folder five levels up.
            string d = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string c = Path.Combine(d, "..", "..", "..", "..", "..", "stubs", "sidecar", "bin",
                Path.GetFileName(Path.GetDirectoryName(d)), Path.GetFileName(d), exe);
            // Fails with the expected path when the sidecar has not been built.
            if (!File.Exists(c)) throw new FileNotFoundException("the stand-in sidecar is not built", c);
            return Path.GetFullPath(c);
        }
    }
}
