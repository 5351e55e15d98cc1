/*
 * Runs one tunnel session at a time. StartAsync and StopAsync are serialized by a one-slot
 * semaphore; a start checks for administrator rights, prepares the engine files and the
 * game-bypass data in parallel, and writes a per-session config into a secured directory. It then
 * launches the engine and waits for its local API before handing off to a monitor. The monitor
 * runs three loops side by side (a WebSocket traffic counter, a proxy-based reachability check and
 * a latency sampler), and all of them share one Session object and its cancellation token. Every
 * report goes through Emit, which drops reports from a session that is no longer current or is
 * already stopping. Stops and failed starts both end in Cleanup, which deletes the session files
 * and clears the field only once the process release is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Tortetix.Windows.Core {
    public sealed class VpnEngine : IDisposable {
        /// <summary>
        /// Holds everything one connection owns, so late callbacks from an old session can be told
        /// apart from the current one by reference and by Generation. Rx, Tx and both totals are
        /// only touched under RatesLock. LaunchLock makes the final checks and the process launch
        /// one step against Dispose. CancelLock ensures the token is cancelled by a single
        /// background task.
        /// </summary>
        private sealed class Session {
            public OwnedProcess Process;
            public CancellationTokenSource Cancellation;
            public Task Monitor;
            public string Directory, Secret;
            public int ApiPort, ProxyPort;
            public VpnProfile Profile;
            public GameBypassPolicy Games;
            public long Generation;
            public long Rx, Tx;
            public long TotalRx, TotalTx;
            /// <summary>
            /// Set by the health loop to the endpoint that answered last and cleared on a failed
            /// round; the metrics loop only measures while it is non-null.
            /// </summary>
            public volatile string ProbeEndpoint;
            public volatile bool StopRequested;
            /// <summary>
            /// True when Cleanup could not confirm that the process is gone; IsActive then keeps
            /// reporting the session, and its files stay on disk.
            /// </summary>
            public volatile bool ExitUnconfirmed;
            public Task CancelTask;
            public CancellationTokenRegistration StartupCancellation;
            /// <summary>
            /// -1 means no current measurement; a failed health round resets it to -1.
            /// </summary>
            public volatile int Latency = -1;
            public volatile HealthCheckDecision Health = HealthCheckPolicy.Initial();
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            public readonly object RatesLock = new object();
            public readonly object LaunchLock = new object();
            public readonly object CancelLock = new object();
        }
        /// <summary>
        /// The gate serializes StartAsync and StopAsync, so at most one of them changes the session
        /// field at a time.
        /// </summary>
        private readonly string dataDirectory; private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private volatile Session session;
        /// <summary>
        /// Each start takes the next value; Interlocked.Read keeps the 64-bit read atomic even in a
        /// 32-bit process.
        /// </summary>
        private long generation; public long CurrentGeneration { get { return Interlocked.Read(ref generation); } }
        public bool HasSession { get { return session != null; } }
        /// <summary>
        /// Turns false as soon as a stop is requested, even while the session object is still in
        /// place.
        /// </summary>
        public bool AcceptsActiveUpdates {
            get {
                Session current = session;
                return current != null && !current.StopRequested;
            }
        }
        /// <summary>
        /// A session whose exit is unconfirmed still counts as active, even though its process
        /// object may no longer report Running.
        /// </summary>
        public bool IsActive {
            get {
                Session current = session;
                return current != null && (current.ExitUnconfirmed || current.Process != null && current.Process.Running);
            }
        }
        public int GameBypassRoots { get; private set; }
        public bool GameDiscoveryIncomplete { get; private set; }
        private volatile bool disposed;
        public string LastError { get; private set; } = "";
        public event Action<EngineSnapshot> Updated;
        public VpnEngine(string directory) { dataDirectory = directory; }
        /// <summary>
        /// Requires administrator rights and no existing session. On any failure it records a
        /// redacted error, stops what was launched, and rethrows the original exception.
        /// </summary>
        public async Task StartAsync(VpnProfile profile, bool smartRouting, CancellationToken token) {
            await gate.WaitAsync(token).ConfigureAwait(false);
            try {
                if (disposed) { throw new ObjectDisposedException("VpnEngine"); }
                // A session kept by a failed cleanup stays in the field, so a new start is refused
                // until a later stop confirms its exit.
                if (session != null) { throw new InvalidOperationException("Предыдущее подключение ещё не завершено."); }
                bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                if (!admin) { throw new InvalidOperationException("Для VPN нужны права администратора Windows."); }
                LastError = "";
                Session current = new Session { Profile = profile, Generation = Interlocked.Increment(ref generation), Cancellation = new CancellationTokenSource(), Secret = RandomSecret() };
                // The caller's token is routed through RequestCancellation, so the actual Cancel
                // runs on a pool thread rather than inside this registration callback.
                current.StartupCancellation = token.Register(() => RequestCancellation(current));
                // Published before any slow work, so StopAsync, which cancels before taking the
                // gate, can interrupt this start while it still holds the gate.
                session = current;
                Emit(current, "starting", "Подготовка защищённого адаптера");
                try {
                    // Both preparations run concurrently; WhenAll waits for both to finish, so
                    // neither is still running when a failure is rethrown below.
                    Task<string> engineTask = Task.Run(() => EngineFiles.Prepare(dataDirectory, current.Cancellation.Token), current.Cancellation.Token);
                    Task<GameBypassPolicy> gamesTask = Task.Run(() => GameBypassPolicy.Discover(current.Cancellation.Token), current.Cancellation.Token);
                    await Task.WhenAll(engineTask, gamesTask).ConfigureAwait(false);
                    string engine = await engineTask.ConfigureAwait(false);
                    current.Cancellation.Token.ThrowIfCancellationRequested();
                    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                    // Refuses to start while an adapter named TORTETIX is already present, for
                    // example one left by another copy or by a crash.
                    foreach (NetworkInterface existing in adapters) {
                        if (existing.Name.Equals("TORTETIX", StringComparison.OrdinalIgnoreCase)) {
                            throw new IOException("Адаптер TORTETIX уже существует. Завершите другую копию клиента или перезагрузите Windows после аварийного завершения.");
                        }
                    }
                    // Both ports are ephemeral loopback ports; the loop only guarantees that the
                    // proxy port differs from the API port.
                    current.ApiPort = FreePort();
                    do { current.ProxyPort = FreePort(); }
                    while (current.ProxyPort == current.ApiPort);
                    // A GUID-named directory keeps the files of each session apart, and it is
                    // secured before the config, which holds the secret, is written.
                    current.Directory = Path.Combine(dataDirectory, "Session-" + Guid.NewGuid().ToString("N"));
                    ProfileStore.SecureDirectory(current.Directory);
                    string config = Path.Combine(current.Directory, "config.json");
                    // Limits serialized and parsed JSON to 1,048,576 characters.
                    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                    GameBypassPolicy games = await gamesTask.ConfigureAwait(false);
                    // The counts are published as soon as discovery finishes, before the config
                    // that uses them is built.
                    GameBypassRoots = games.RootCount;
                    GameDiscoveryIncomplete = games.DiscoveryIncomplete;
                    current.Games = games;
                    current.Cancellation.Token.ThrowIfCancellationRequested();
                    // The builder's JSON is parsed into a dictionary only so that its log section
                    // can be replaced with a session-local file at warn level.
                    Dictionary<string, object> document = serializer.Deserialize<Dictionary<string, object>>(
                        SingBoxConfigBuilder.Build(profile, smartRouting, current.ApiPort, current.Secret, current.ProxyPort, games, HasDirectIpv6(adapters)));
                    // ReadEngineError reads the tail of this engine.log, and DeleteSessionFiles
                    // removes it.
                    document["log"] = new Dictionary<string, object> {
                        { "level", "warn" }, { "timestamp", true }, { "output", Path.Combine(current.Directory, "engine.log") }
                    };
                    // Dispose takes the same lock, so either Dispose sees a Process and waits for
                    // it, or this block sees disposed or a stop request and aborts before
                    // launching.
                    lock (current.LaunchLock) {
                        if (current.StopRequested) { throw new OperationCanceledException(); }
                        current.Cancellation.Token.ThrowIfCancellationRequested();
                        if (disposed) { throw new ObjectDisposedException("VpnEngine"); }
                        // UTF-8 without a byte order mark.
                        File.WriteAllText(config, serializer.Serialize(document), new UTF8Encoding(false));
                        current.Process = new OwnedProcess();
                        current.Process.Start(engine, "run -c " + OwnedProcess.Quote(config), Path.GetDirectoryName(engine));
                    }
                    await AwaitApiAsync(current).ConfigureAwait(false);
                    Emit(current, "checking", "Проверяем интернет через VPN");
                    // Not awaited here: the monitor runs on its own, and ObserveRetiredSession
                    // awaits it after cleanup.
                    current.Monitor = MonitorAsync(current);
                } catch (Exception ex) {
                    // The message is redacted of profile data and the secret before it is exposed
                    // through LastError.
                    LastError = EngineFiles.Redact(ex.Message, current.Profile, current.Secret);
                    RequestCancellation(current);
                    try {
                        if (current.Process != null) { await current.Process.StopAsync().ConfigureAwait(false); }
                    } catch (Exception stop) { LastError = "Ошибка остановки: " + stop.GetType().Name; }
                    finally { if (Cleanup(current)) { session = null; } }
                    throw;
                }
            } finally {
                gate.Release();
            }
        }
        /// <summary>
        /// Polls /version about every 100 ms, giving each request 2 seconds, until it gets a
        /// success status or 20 seconds pass. It fails at once if the engine process exits or the
        /// session is cancelled.
        /// </summary>
        private async Task AwaitApiAsync(Session current) {
            // Disabling the proxy keeps this loopback call from being sent through a system proxy.
            using (HttpClientHandler handler = new HttpClientHandler { UseProxy = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) }) {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", current.Secret);
                Stopwatch deadline = Stopwatch.StartNew();
                while (deadline.Elapsed < TimeSpan.FromSeconds(20)) {
                    current.Cancellation.Token.ThrowIfCancellationRequested();
                    if (!current.Process.Running) { throw new IOException("Движок завершился при запуске. " + ReadEngineError(current)); }
                    try {
                        using (HttpResponseMessage response = await client.GetAsync("http://127.0.0.1:" + current.ApiPort + "/version", current.Cancellation.Token).ConfigureAwait(false)) {
                            if (response.IsSuccessStatusCode) { return; }
                        }
                    } catch (HttpRequestException) {
                        // The API may not be accepting connections yet.
                    } catch (TaskCanceledException) {
                        // An HttpClient timeout also arrives as TaskCanceledException; it is
                        // rethrown only when the session itself was cancelled, otherwise polling
                        // continues.
                        current.Cancellation.Token.ThrowIfCancellationRequested();
                    }
                    await Task.Delay(100, current.Cancellation.Token).ConfigureAwait(false);
                }
                throw new IOException("Движок не запустился вовремя. Возможно, сетевой адаптер заблокирован защитой Windows.");
            }
        }
        /// <summary>
        /// Once a second it checks the process and re-emits the latest health decision, which
        /// refreshes duration, rates and latency in the snapshot. However the loop ends, the
        /// finally block cancels the session and waits for the three worker loops.
        /// </summary>
        private async Task MonitorAsync(Session current) {
            Task traffic = TrafficAsync(current), health = HealthAsync(current), metrics = MetricsAsync(current);
            try {
                while (!current.StopRequested && !current.Cancellation.IsCancellationRequested) {
                    if (!current.Process.Running) {
                        // A deliberate disconnect also terminates the child process;
                        // only an unexpected exit is a user-visible error.
                        if (current.StopRequested) { break; }
                        LastError = "Движок завершился. " + ReadEngineError(current);
                        Emit(current, "error", LastError);
                        RequestCancellation(current);
                        return;
                    }
                    // Reading Health once keeps the state and the detail from the same decision.
                    HealthCheckDecision observation = current.Health;
                    Emit(current, observation.State, observation.Detail);
                    await Task.Delay(1000, current.Cancellation.Token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { }
            finally {
                // Needed when the loop ends without a prior cancellation; RequestCancellation only
                // cancels once, so calling it again does nothing more.
                RequestCancellation(current);
                try { await Task.WhenAll(traffic, health, metrics).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (session == current && !current.StopRequested) { LastError = "Ошибка мониторинга: " + ex.GetType().Name; } }
            }
        }
        /// <summary>
        /// Reports the result as a short status string instead of throwing for the exception types
        /// in the filter below.
        /// </summary>
        public async Task<string> ReadGameRoutesAsync(CancellationToken token) {
            Session current = session;
            if (current == null || current.StopRequested || current.Games == null) { return "gameRouteSnapshot=inactive"; }
            try {
                using (HttpClientHandler handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
                using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(1500), MaxResponseContentBufferSize = 1048576 }) {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", current.Secret);
                    using (HttpResponseMessage response = await client.GetAsync("http://127.0.0.1:" + current.ApiPort + "/connections", token).ConfigureAwait(false)) {
                        response.EnsureSuccessStatusCode();
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // Checked again after the awaits, because the session may have been
                        // stopped or replaced while the request was running.
                        if (session != current || current.StopRequested) { return "gameRouteSnapshot=session-changed"; }
                        return GameRouteDiagnostics.Summarize(text, current.Games);
                    }
                }
            } catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException || ex is InvalidOperationException) {
                return "gameRouteSnapshot=unavailable";
            }
        }
        /// <summary>
        /// Keeps a WebSocket open to /traffic; each message is JSON with down and up values, stored
        /// as the current rates and added to the running totals. On any listed error the rates drop
        /// to zero, and it reconnects after 1.5 seconds until cancelled.
        /// </summary>
        private async Task TrafficAsync(Session current) {
            CancellationToken token = current.Cancellation.Token;
            while (!token.IsCancellationRequested) {
                try {
                    using (ClientWebSocket socket = new ClientWebSocket()) {
                        socket.Options.Proxy = null;
                        socket.Options.SetRequestHeader("Authorization", "Bearer " + current.Secret);
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                        using (CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                            connectTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                            await socket.ConnectAsync(new Uri("ws://127.0.0.1:" + current.ApiPort + "/traffic"), connectTimeout.Token).ConfigureAwait(false);
                        }
                        // Fragments of one message are appended into this 4096-byte buffer. For
                        // example, fragments of 3000 and 1096 bytes fill it; if the second one is
                        // not the end of the message, the next pass throws instead of receiving
                        // into an empty segment.
                        byte[] buffer = new byte[4096];
                        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested) {
                            int count = 0; WebSocketReceiveResult result;
                            do {
                                if (count == buffer.Length) { throw new IOException("Ответ счётчика слишком большой."); }
                                using (CancellationTokenSource receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                                    receiveTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), receiveTimeout.Token).ConfigureAwait(false);
                                }
                                count += result.Count;
                                if (result.MessageType == WebSocketMessageType.Close) { throw new IOException("Счётчик закрыт."); }
                            } while (!result.EndOfMessage);
                            Dictionary<string, object> sample = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer, 0, count));
                            // Negative values are clamped to zero before they are stored or added
                            // to the totals.
                            long rx = Math.Max(0, Convert.ToInt64(sample["down"])), tx = Math.Max(0, Convert.ToInt64(sample["up"]));
                            lock (current.RatesLock) { current.Rx = rx; current.Tx = tx; current.TotalRx += rx; current.TotalTx += tx; }
                        }
                    }
                } catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is OperationCanceledException || ex is ArgumentException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is OverflowException || ex is FormatException || ex is InvalidCastException) {
                    // Only the rates are reset, so the UI shows no stale speed while the totals
                    // keep their accumulated values.
                    lock (current.RatesLock) { current.Rx = 0; current.Tx = 0; }
                    if (token.IsCancellationRequested) { break; }
                    try { await Task.Delay(1500, token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }
        /// <summary>
        /// Sends each probe through the engine's local proxy, using the session secret as the proxy
        /// password. Every round's success or failure goes into HealthCheckPolicy, whose decision
        /// supplies the state to report and the delay before the next round.
        /// </summary>
        private async Task HealthAsync(Session current) {
            HealthCheckPolicy policy = new HealthCheckPolicy();
            WebProxy proxy = new WebProxy("http://127.0.0.1:" + current.ProxyPort) { Credentials = new NetworkCredential("tortetix", current.Secret), BypassProxyOnLocal = false };
            using (HttpClientHandler handler = new HttpClientHandler { Proxy = proxy, UseProxy = true, AllowAutoRedirect = false })
            using (HttpClient client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan }) {
                while (!current.Cancellation.IsCancellationRequested) {
                    string endpoint = await FirstHealthyEndpointAsync(client, current.Cancellation.Token).ConfigureAwait(false);
                    if (current.Cancellation.IsCancellationRequested) { return; }
                    bool probe = endpoint != null;
                    // A failed round clears both values, which makes the metrics loop idle until a
                    // later success.
                    if (!probe) { current.Latency = -1; current.ProbeEndpoint = null; }
                    else { current.ProbeEndpoint = endpoint; }
                    HealthCheckDecision decision = policy.Record(probe);
                    current.Health = decision;
                    Emit(current, decision.State, decision.Detail);
                    try { await Task.Delay(decision.RetryMilliseconds, current.Cancellation.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        /// <summary>
        /// Polls every 250 ms until health is confirmed and an endpoint is known, then measures
        /// latency through the proxy to that endpoint and waits 15 seconds before the next sample.
        /// </summary>
        private async Task MetricsAsync(Session current) {
            CancellationToken token = current.Cancellation.Token;
            try {
                while (!token.IsCancellationRequested) {
                    HealthCheckDecision observation = current.Health;
                    string endpoint = current.ProbeEndpoint;
                    if (!observation.Confirmed || endpoint == null) { await Task.Delay(250, token).ConfigureAwait(false); continue; }
                    int measured = await WarmHttpsMetric.MeasureAsync(current.ProxyPort, current.Secret, endpoint, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // The reference comparison discards a measurement that overlapped a new health
                    // decision, which could otherwise overwrite the -1 set by a failed round.
                    if (current.Health == observation && observation.Confirmed) { current.Latency = measured; }
                    await Task.Delay(15000, token).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) { }
        }
        /// <summary>
        /// Both checks go to ProbeRace.FirstAsync; the second starts 200 ms later, and each check
        /// yields its URL only on a 204 reply and null otherwise.
        /// </summary>
        private static Task<string> FirstHealthyEndpointAsync(HttpClient client, CancellationToken token) {
            return ProbeRace.FirstAsync(
                token,
                cancel => CheckEndpointAsync(client, "https://www.gstatic.com/generate_204", 0, cancel),
                cancel => CheckEndpointAsync(client, "https://cp.cloudflare.com/generate_204", 200, cancel));
        }
        public async Task StopAsync() {
            // Cancelling before waiting on the gate lets a start that holds the gate abort
            // promptly instead of finishing first.
            RequestCancellation(session);
            await gate.WaitAsync().ConfigureAwait(false);
            try {
                Session stopping = session;
                if (stopping == null) { Emit(null, "off", ""); return; }
                RequestCancellation(stopping);
                bool graceful = false;
                try {
                    Emit(stopping, "stopping", "Завершаем соединение");
                    // Counts as graceful when no process was launched or when the process's own
                    // StopAsync reports true.
                    graceful = stopping.Process == null || await stopping.Process.StopAsync().ConfigureAwait(false);
                } finally {
                    if (Cleanup(stopping)) {
                        session = null;
                        // After a non-graceful stop the session is still cleared, but LastError
                        // and the off detail both say that the engine was terminated.
                        if (!graceful) { LastError = "Штатная остановка движка не подтверждена; собственный процесс завершён аварийно."; }
                        Emit(null, "off", graceful ? "" : "Движок не ответил на штатную остановку и был завершён. Подробности доступны в диагностике.");
                    } else { Emit(stopping, "error", LastError); }
                }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Returns whether the process release was confirmed; only then are the files deleted and
        /// the retired session observed.
        /// </summary>
        private bool Cleanup(Session current) {
            bool released = current.Process == null || current.Process.DisposeAndWait();
            current.ExitUnconfirmed = !released;
            if (released) { DeleteSessionFiles(current); }
            else { LastError = "Windows пока не подтвердила завершение движка; приватные файлы сессии сохранены."; }
            if (released) { ObserveRetiredSession(current); }
            return released;
        }
        /// <summary>
        /// Fire-and-forget. The cancellation source is disposed last, only after the cancel task
        /// and the monitor have finished, so neither can touch a disposed source.
        /// </summary>
        private static async Task ObserveRetiredSession(Session current) {
            try {
                // Allow an in-flight native callback to finish, then release its registration.
                current.StartupCancellation.Dispose();
                await Task.WhenAll(current.CancelTask ?? Task.CompletedTask, current.Monitor ?? Task.CompletedTask).ConfigureAwait(false);
            } catch (Exception) {
            } finally {
                current.Cancellation.Dispose();
            }
        }
        private static void DeleteSessionFiles(Session current) {
            if (current.Directory == null) { return; }
            // Only the two files this class creates are removed; the non-recursive
            // Directory.Delete then fails quietly if anything else remains.
            foreach (string name in new[] { "config.json", "engine.log" }) {
                try {
                    string path = Path.Combine(current.Directory, name);
                    if (File.Exists(path)) { File.Delete(path); }
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            try { Directory.Delete(current.Directory, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Returns the redacted last 4096 bytes of the engine log. With no log file it returns the
        /// exit code cast to uint, so -1 shows as 4294967295.
        /// </summary>
        private string ReadEngineError(Session current) {
            try {
                string path = Path.Combine(current.Directory, "engine.log");
                if (!File.Exists(path)) { return "Код: " + (uint)current.Process.ExitCode; }
                // ReadWrite and Delete sharing let the file be opened while the engine may still
                // hold it open for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    stream.Seek(Math.Max(0L, stream.Length - 4096L), SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(stream)) { return EngineFiles.Redact(reader.ReadToEnd(), current.Profile, current.Secret); }
                }
            } catch (IOException) { return "Журнал движка недоступен."; }
        }
        private void Emit(Session current, string state, string detail) {
            if (current != null && session != current) { return; }
            // Once a stop is requested, progress states are dropped so the UI cannot flip back to
            // connected; error, stopping and off still get through.
            if (current != null && current.StopRequested && (state == "connected" || state == "checking" || state == "starting" || state == "rechecking" || state == "unavailable")) { return; }
            EngineSnapshot snapshot = new EngineSnapshot { State = state, Detail = detail, Generation = current == null ? Interlocked.Read(ref generation) : current.Generation };
            if (current != null) {
                // Health-driven states are replaced by the current decision, so State, Detail and
                // HealthRevision always come from one observation.
                if (state == "connected" || state == "checking" || state == "rechecking" || state == "unavailable") {
                    HealthCheckDecision observation = current.Health;
                    snapshot.State = observation.State; snapshot.Detail = observation.Detail;
                    snapshot.HealthRevision = observation.Revision;
                }
                lock (current.RatesLock) { snapshot.RxRate = current.Rx; snapshot.TxRate = current.Tx; snapshot.RxTotal = current.TotalRx; snapshot.TxTotal = current.TotalTx; }
                snapshot.Duration = current.Clock.Elapsed; snapshot.Latency = current.Latency;
            }
            // The delegate is copied before the call, so an unsubscribe between the null check and
            // the call cannot cause a null reference; InvalidOperationException from a handler is
            // ignored.
            Action<EngineSnapshot> handler = Updated;
            if (handler != null) { try { handler(snapshot); } catch (InvalidOperationException) { } }
        }
        /// <summary>
        /// Returns true only for an up adapter that is not loopback or tunnel, has a
        /// non-unspecified IPv6 gateway, and has a global unicast address in 2000::/3. For example,
        /// first byte 0x20 gives 0x20 &amp; 0xE0 = 0x20 and matches, while fe80:: gives 0xFE &amp;
        /// 0xE0 = 0xE0 and does not.
        /// </summary>
        private static bool HasDirectIpv6(NetworkInterface[] adapters) {
            foreach (NetworkInterface adapter in adapters) {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback || adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel || !adapter.Supports(NetworkInterfaceComponent.IPv6)) { continue; }
                try {
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    bool routed = false; foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses) { if (gateway.Address.AddressFamily == AddressFamily.InterNetworkV6 && !gateway.Address.Equals(IPAddress.IPv6Any)) { routed = true; break; } }
                    if (!routed) { continue; }
                    foreach (UnicastIPAddressInformation address in properties.UnicastAddresses) { if (address.Address.AddressFamily == AddressFamily.InterNetworkV6 && (address.Address.GetAddressBytes()[0] & 0xE0) == 0x20) { return true; } }
                } catch (NetworkInformationException) { }
            }
            return false;
        }
        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port, which is read back and
        /// released at once.
        /// </summary>
        internal static int FreePort() { TcpListener listener = new TcpListener(IPAddress.Loopback, 0); try { listener.Start(); return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); } }
        /// <summary>
        /// 32 random bytes become a 44-character Base64 string, used as the API bearer token and
        /// the proxy password.
        /// </summary>
        internal static string RandomSecret() { byte[] bytes = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(bytes); } return Convert.ToBase64String(bytes); }
        private static void RequestCancellation(Session current) {
            if (current == null) { return; }
            // Set outside the lock so that every reader sees the stop at once, even before the
            // token is cancelled.
            current.StopRequested = true;
            lock (current.CancelLock) {
                if (current.CancelTask == null) {
                    // Cancel runs on a pool thread, so token callbacks never run on the caller's
                    // thread, which may hold LaunchLock or be inside the startup registration
                    // callback.
                    current.CancelTask = Task.Run(() => { try { current.Cancellation.Cancel(); } catch (ObjectDisposedException) { } catch (AggregateException) { } });
                }
            }
        }
        /// <summary>
        /// Yields the target URL for a 204 reply and null for any other status, a request error or
        /// cancellation.
        /// </summary>
        private static async Task<string> CheckEndpointAsync(HttpClient client, string target, int stagger, CancellationToken token) {
            try {
                if (stagger > 0) { await Task.Delay(stagger, token).ConfigureAwait(false); }
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, target)) {
                    // Asking the server to close the connection keeps the next probe from reusing
                    // a pooled connection.
                    request.Headers.ConnectionClose = true;
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) { return response.StatusCode == HttpStatusCode.NoContent ? target : null; }
                }
            } catch (HttpRequestException) { return null; } catch (OperationCanceledException) { return null; }
        }
        public void Dispose() {
            disposed = true;
            Session current = session;
            if (current == null) { return; }
            RequestCancellation(current);
            // Taking LaunchLock means a launch in progress either completes first and is waited
            // for here, or sees disposed and never starts.
            lock (current.LaunchLock) {
                if (current.Process == null || current.Process.DisposeAndWait()) { DeleteSessionFiles(current); }
                else { LastError = "Windows пока не подтвердила завершение движка; приватные файлы сессии сохранены."; }
            }
        }
    }
}
