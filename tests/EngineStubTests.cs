/*
 * Checks the bundled sing-box engine end to end. The embedded manifest must hold the SHA-256 of
 * the executable copied beside the test output. A real engine run from a generated config must
 * guard its HTTP API with a bearer secret and its local proxy with Basic credentials, then exit
 * with code 0 on StopAsync. A loopback HttpListener is the target reached through the proxy, and
 * raw TCP requests are used because framework clients skip the proxy for loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Tortetix.Windows.Core;
using Xunit;

namespace Tortetix.Windows.Tests
{
    public class EngineStubTests
    {
        /// <summary>
        /// Resolved from the test base directory, so the build has to place the engine in an Engine
        /// folder beside the test assembly.
        /// </summary>
        private static readonly string EngineFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sing-box.exe");

        [Fact]
        public void ManifestListsTheEngineBesideTheApp()
        {
            using (Stream stream = typeof(VpnEngine).Assembly.GetManifestResourceStream("Tortetix.Windows.EngineManifest"))
            using (SHA256 digest = SHA256.Create())
            {
                var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(new StreamReader(stream).ReadToEnd());
                // BitConverter gives dash-separated uppercase hex pairs; dropping the dashes gives
                // one hex string, compared with the manifest entry ignoring case.
                string actual = BitConverter.ToString(digest.ComputeHash(File.ReadAllBytes(EngineFile))).Replace("-", "");
                Assert.Equal(actual, manifest["sing-box.exe"], StringComparer.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public async Task EngineServesApiAndAuthenticatedProxyThenStops()
        {
            int apiPort = VpnEngine.FreePort(), proxyPort = VpnEngine.FreePort(), targetPort = VpnEngine.FreePort();
            string secret = VpnEngine.RandomSecret();
            VpnProfile profile = ProfileParser.Parse(AppStartTests.Trojan);
            // A fresh directory per run keeps configs of separate runs apart; the finally block
            // deletes it.
            string directory = Path.Combine(Path.GetTempPath(), "tortetix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string config = Path.Combine(directory, "config.json");
            // The API port, proxy port and secret written here are the same values the requests
            // below use, so each assertion tests the generated config.
            File.WriteAllText(config, SingBoxConfigBuilder.Build(profile, true, apiPort, secret, proxyPort));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + targetPort + "/");
            listener.Start();
            // Answer blocks on a pool thread until listener.Stop in the finally block ends its
            // loop.
            Task serving = Task.Run(() => Answer(listener));
            var engine = new OwnedProcess();
            engine.Start(EngineFile, "run -c " + OwnedProcess.Quote(config), directory);
            try
            {
                using (var client = new HttpClient())
                {
                    string version = "http://127.0.0.1:" + apiPort + "/version";
                    // Sent without credentials; Retry repeats it while the engine is still
                    // starting and refusing connections, and the reply must be 401.
                    HttpResponseMessage denied = await Retry(() => client.GetAsync(version));
                    Assert.Equal(HttpStatusCode.Unauthorized, denied.StatusCode);
                    var request = new HttpRequestMessage(HttpMethod.Get, version);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
                    HttpResponseMessage allowed = await client.SendAsync(request);
                    Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
                    Assert.Contains("\"version\"", await allowed.Content.ReadAsStringAsync());
                }
                // Sent by hand: every HTTP client of the framework bypasses a proxy for loopback.
                Assert.StartsWith("HTTP/1.1 200", ThroughProxy(proxyPort, targetPort, "tortetix:" + secret));
                // The proxy user is "tortetix" with the secret as password; a wrong password must
                // bring 407.
                Assert.StartsWith("HTTP/1.1 407", ThroughProxy(proxyPort, targetPort, "tortetix:wrong-secret"));
                // True and exit code 0 show the engine ended on the stop request, not through a
                // kill.
                Assert.True(await engine.StopAsync());
                Assert.Equal(0, engine.ExitCode);
            }
            finally
            {
                // Runs even after a failed assertion, so no engine, listener or temporary
                // directory outlives the test.
                engine.DisposeAndWait();
                listener.Stop();
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Writes a GET with an absolute URI, as a proxy expects, with Basic credentials from
        /// Base64 of the user string and Connection: close. Only the status line is returned, such
        /// as "HTTP/1.1 407 ...", so callers check its prefix.
        /// </summary>
        private static string ThroughProxy(int proxyPort, int targetPort, string user)
        {
            using (var client = new TcpClient("127.0.0.1", proxyPort))
            using (var reader = new StreamReader(client.GetStream()))
            {
                byte[] request = Encoding.ASCII.GetBytes("GET http://127.0.0.1:" + targetPort + "/ HTTP/1.1\r\nHost: 127.0.0.1:" + targetPort
                    + "\r\nProxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user)) + "\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                return reader.ReadLine();
            }
        }

        /// <summary>
        /// Failures with HttpRequestException are swallowed for attempts 0 to 49, each followed by
        /// 200 ms, about 10 s in all; the 51st failure propagates because the filter turns false,
        /// and other exceptions propagate at once.
        /// </summary>
        private static async Task<HttpResponseMessage> Retry(Func<Task<HttpResponseMessage>> send)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return await send(); }
                catch (HttpRequestException) when (attempt < 50) { await Task.Delay(200); }
            }
        }

        /// <summary>
        /// Answers every request with the body "ok" and the default status 200. The three caught
        /// exceptions are how the loop ends once the listener is stopped or disposed, so nothing
        /// escapes the background task.
        /// </summary>
        private static void Answer(HttpListener listener)
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("ok");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }
}
