/*
 * The window's model, free of WPF types. It loads and saves the profile selection through
 * ProfileStore, imports a share link or a subscription URL, lists the servers with an automatic
 * choice first, picks a server automatically by probing up to 16 of them in one engine run,
 * connects and disconnects through VpnEngine and shows its reports, keeps the subscription expiry
 * text and polls its status, and reads the game route diagnostics. Work started from the window
 * continues on the window's synchronization context; engine reports are posted to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Tortetix.Windows.Core;

namespace Tortetix.Windows
{
    /// <summary>
    /// Keeps the chosen server list in one ProfileSelection that every step reads: the choices, the
    /// saved pick, the expiry text and the connect path all come from it. A connect first sets
    /// activeProfile, either from the probe run or from the stored preferred server. That profile
    /// then guides redaction, expiry text and status polling until the next connect. While a
    /// connect is underway, the connecting token source is non-null. IsBusy, RemoveAll,
    /// ShutdownAsync and a second press all read it. Engine reports pass through Show. Show keeps
    /// the last accepted snapshot in shown, so reports that arrive late can be dropped.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>The same HTTPS check the engine's health loop uses first.</summary>
        private const string ProbeEndpoint = "https://www.gstatic.com/generate_204";
        /// <summary>
        /// A single shared instance with an empty ID matches the ID stored for the automatic pick.
        /// The reference check in SelectedChoice relies on the same object coming back each time.
        /// </summary>
        private static readonly CountryChoice Automatic = new CountryChoice { Id = "", Label = "Автоматически" };
        private readonly ProfileStore store;
        private readonly VpnEngine engine;
        /// <summary>
        /// Captured when the model is built. If it is null, Post runs engine reports inline on
        /// whatever thread raised them.
        /// </summary>
        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        /// <summary>
        /// Cancelled once, by Dispose. It is the parent of every connect token, and it also ends
        /// status polling, subscription downloads and diagnostics reads.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private ProfileSelection selection;
        private VpnProfile activeProfile;
        private CancellationTokenSource connecting;
        /// <summary>
        /// Starts from a default snapshot so the first report has a baseline for the staleness
        /// check.
        /// </summary>
        private EngineSnapshot shown = new EngineSnapshot();
        private bool disposed;
        /// <summary>
        /// state holds the engine's raw state word, which IsActive and IsBusy test. It starts as
        /// off until the first report.
        /// </summary>
        private string state = "off", stateText = "Отключено", detail = "", traffic = "", latency = "", expiryText = "", error = "", notice = "", diagnostics = "", linkText = "";
        private CountryChoice selectedChoice;

        public MainViewModel()
        {
            store = new ProfileStore();
            engine = new VpnEngine(store.DataDirectory);
            // Updated may fire on an engine thread. Post moves Show onto the window's context so
            // property changes are raised there.
            engine.Updated += snapshot => Post(() => Show(snapshot));
            ConnectCommand = new Command(ToggleAsync);
            ImportCommand = new Command(ImportAsync);
            // RemoveAll works synchronously, so its call is wrapped in a completed task to fit
            // Command.
            RemoveCommand = new Command(() => { RemoveAll(); return Task.CompletedTask; });
            DiagnosticsCommand = new Command(DiagnoseAsync);
            // Only an IOException is caught here. It leaves selection null, so the list stays
            // empty and a connect asks for a server first.
            try { selection = store.Load(); }
            catch (IOException exception) { Error = exception.Message; }
            RefreshChoices();
            // Started without being awaited. It checks status at once, then keeps looping until
            // lifetime is cancelled.
            PollStatusAsync();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public ICommand ConnectCommand { get; private set; }
        public ICommand ImportCommand { get; private set; }
        public ICommand RemoveCommand { get; private set; }
        public ICommand DiagnosticsCommand { get; private set; }
        public ObservableCollection<CountryChoice> Choices { get; } = new ObservableCollection<CountryChoice>();
        public string LinkText { get { return linkText; } set { Set(ref linkText, value); } }
        public string StateText { get { return stateText; } private set { Set(ref stateText, value); } }
        public string Detail { get { return detail; } private set { Set(ref detail, value); } }
        public string Traffic { get { return traffic; } private set { Set(ref traffic, value); } }
        public string Latency { get { return latency; } private set { Set(ref latency, value); } }
        public string ExpiryText { get { return expiryText; } private set { Set(ref expiryText, value); } }
        /// <summary>
        /// The text is redacted against the active profile before Set compares and stores it. A
        /// change is therefore judged on the redacted form.
        /// </summary>
        public string Error { get { return error; } private set { Set(ref error, EngineFiles.Redact(value, activeProfile, null)); } }
        public string Notice { get { return notice; } private set { Set(ref notice, value); } }
        public string Diagnostics { get { return diagnostics; } private set { Set(ref diagnostics, EngineFiles.Redact(value, activeProfile, null)); } }
        /// <summary>A session is up or on its way: the power button shows it as on.</summary>
        public bool IsActive { get { return state != "off" && state != "error"; } }
        /// <summary>
        /// True for the whole connect attempt, including the automatic probe before any engine
        /// session exists, and for the engine's transitional states.
        /// </summary>
        public bool IsBusy { get { return connecting != null || state == "starting" || state == "checking" || state == "rechecking" || state == "stopping"; } }

        /// <summary>Storing a pick saves it at once; the automatic choice stores an empty ID.</summary>
        public CountryChoice SelectedChoice
        {
            get { return selectedChoice; }
            set
            {
                // RefreshChoices writes the field directly, so a refresh never comes through here
                // and never triggers a save.
                if (value == null || value == selectedChoice || selection == null) return;
                selectedChoice = value;
                selection.SelectedId = value.Id;
                Save();
                // The expiry text follows the preferred server when no session profile is set, so
                // it is refreshed after the pick changes.
                UpdateExpiry();
                OnPropertyChanged();
            }
        }

        public async Task ShutdownAsync()
        {
            // The pending start is cancelled before the engine stops. The continuation after
            // ConfigureAwait(false) may run off the window's context.
            if (connecting != null) connecting.Cancel();
            await engine.StopAsync().ConfigureAwait(false);
        }

        public void Dispose()
        {
            // A second call returns at once. The flag also makes Show drop reports that arrive
            // after disposal.
            if (disposed) return;
            disposed = true;
            // The connect token is linked to this one, so a running start, the status poll and a
            // download all end here.
            lifetime.Cancel();
            engine.Dispose();
        }

        private async Task ToggleAsync()
        {
            // A second press while connecting or connected disconnects; StopAsync also cancels a
            // start that is still running.
            if (connecting != null || engine.HasSession)
            {
                if (connecting != null) connecting.Cancel();
                await engine.StopAsync();
                return;
            }
            if (selection == null) { Error = "Сначала добавьте сервер."; return; }
            Error = "";
            Notice = "";
            // Linked to lifetime so that Dispose also cancels a connect that is still running.
            connecting = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            OnPropertyChanged(nameof(IsBusy));
            try
            {
                // activeProfile is set before the engine starts so that redaction and the expiry
                // text already refer to the chosen server.
                activeProfile = selection.IsAuto ? await PickAutomaticAsync(connecting.Token) : selection.Preferred;
                UpdateExpiry();
                // A null profile, whether from the probe or from Preferred, ends the attempt with
                // an error and no engine start.
                if (activeProfile == null) { Error = "Ни один сервер не ответил. Выберите сервер вручную или повторите позже."; return; }
                // Direct routing of the listed services is always on in this client.
                await engine.StartAsync(activeProfile, true, connecting.Token);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException) || !connecting.IsCancellationRequested)
            {
                // Reached for any failure except a cancellation this model asked for; a timeout
                // cancellation still shows an error. The engine's own error text wins when it has
                // one.
                Error = engine.LastError != "" ? engine.LastError : exception.Message;
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Runs after success, failure and cancellation alike, so IsBusy always returns to
                // false.
                connecting.Dispose();
                connecting = null;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Runs the engine once with one authenticated probe port per candidate, measures each
        /// port through WarmHttpsMetric and takes the fastest, or the first verified, server.
        /// </summary>
        private async Task<VpnProfile> PickAutomaticAsync(CancellationToken token)
        {
            StateText = "Выбираем сервер";
            Detail = "Проверяем скорость серверов";
            // Only the first 16 servers in list order are probed.
            List<VpnProfile> candidates = selection.Profiles.Take(16).ToList();
            int[] ports = new int[candidates.Count];
            for (int i = 0; i < ports.Length; i++)
                do { ports[i] = VpnEngine.FreePort(); } while (Array.IndexOf(ports, ports[i]) < i);
            // A single secret goes into the config for every probe port and into each
            // measurement's proxy credentials.
            string secret = VpnEngine.RandomSecret();
            string config = SingBoxConfigBuilder.BuildSelectionProbe(candidates, ports, secret);
            string engineFile = await Task.Run(() => EngineFiles.Prepare(store.DataDirectory, token), token);
            // A new GUID-named directory holds each run's config, and the finally block removes
            // it.
            string directory = Path.Combine(store.DataDirectory, "Probe-" + Guid.NewGuid().ToString("N"));
            ProfileStore.SecureDirectory(directory);
            string path = Path.Combine(directory, "config.json");
            OwnedProcess process = new OwnedProcess();
            // A token of its own lets the finally block cancel the measurements without cancelling
            // the caller's token.
            using (CancellationTokenSource probing = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                try
                {
                    // Written as UTF-8 with no byte order mark.
                    File.WriteAllText(path, config, new UTF8Encoding(false));
                    // The config path is quoted so that spaces survive command-line parsing. The
                    // engine runs in its own folder.
                    process.Start(engineFile, "run -c " + OwnedProcess.Quote(path), Path.GetDirectoryName(engineFile));
                    // Only the last port is polled. Once it accepts a connection, every port is
                    // measured.
                    await WaitForPortAsync(ports[ports.Length - 1], process, probing.Token);
                    Task<ProbeMeasurement>[] probes = ports.Select(port => MeasureAsync(port, secret, probing.Token)).ToArray();
                    ProbeMeasurement[] results = await SelectionWindow.CollectAsync(probes, probing.Token);
                    return ProfileSelection.FastestVerified(candidates, results);
                }
                finally
                {
                    // Order matters here. Measurements stop first, then the engine gets up to five
                    // seconds to exit before a kill, and DisposeAndWait releases the process and
                    // its job handle.
                    probing.Cancel();
                    await process.StopAsync();
                    process.DisposeAndWait();
                    // The file must go first, because a non-recursive delete only removes an empty
                    // directory. A cleanup failure is ignored so it cannot hide the result.
                    try { File.Delete(path); Directory.Delete(directory, false); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                    StateText = "Отключено";
                    Detail = "";
                }
            }
        }

        private static async Task<ProbeMeasurement> MeasureAsync(int port, string secret, CancellationToken token)
        {
            int measured = await WarmHttpsMetric.MeasureAsync(port, secret, ProbeEndpoint, token).ConfigureAwait(false);
            // Verified exactly when a latency was measured, so -1 gives the same result as
            // ProbeMeasurement.Failed().
            return new ProbeMeasurement(measured, measured >= 0);
        }

        /// <summary>Waits up to ten seconds for the engine to open its last probe port.</summary>
        private static async Task WaitForPortAsync(int port, OwnedProcess process, CancellationToken token)
        {
            // 100 attempts with a 100 ms pause after each refusal give roughly ten seconds, plus
            // connect time.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                // Checked on every attempt, so an engine that exits early is reported with its
                // exit code instead of waiting out the loop.
                if (!process.Running) throw new IOException("Движок завершился при проверке серверов. Код: " + process.ExitCode);
                try
                {
                    // A successful connect only proves the port is listening; the client is closed
                    // at once.
                    using (TcpClient client = new TcpClient()) { await client.ConnectAsync("127.0.0.1", port); return; }
                }
                catch (SocketException) { await Task.Delay(100, token); }
            }
            // Reached after all 100 attempts were refused.
            throw new IOException("Движок не открыл порты проверки серверов.");
        }

        /// <summary>
        /// An http(s) address is a subscription whose servers replace those it gave before; any
        /// other text is one share link, added to the list or replacing the same server.
        /// </summary>
        private async Task ImportAsync()
        {
            string text = (LinkText ?? "").Trim();
            Error = "";
            Notice = "";
            try
            {
                Uri source;
                // Only absolute http and https addresses count as subscriptions. Any other text
                // goes to the link parser, and its FormatException is shown below.
                bool subscription = Uri.TryCreate(text, UriKind.Absolute, out source) && (source.Scheme == Uri.UriSchemeHttps || source.Scheme == Uri.UriSchemeHttp);
                List<VpnProfile> imported = subscription ? await FetchSubscriptionAsync(text) : new List<VpnProfile> { ProfileParser.Parse(text) };
                // Imported IDs replace same-ID servers. A subscription also drops every older
                // server from the same address. For example, with A and B from U plus a pasted C,
                // a new fetch of U giving A and D leaves C, A, D.
                HashSet<string> ids = new HashSet<string>(imported.Select(ProfileSelection.Id));
                List<VpnProfile> kept = selection == null ? new List<VpnProfile>()
                    : selection.Profiles.Where(p => !ids.Contains(ProfileSelection.Id(p)) && (!subscription || p.ImportSource != text)).ToList();
                ProfileSelection renewed = (selection ?? new ProfileSelection()).WithProfiles(kept.Concat(imported).ToList());
                // Compared before the swap, while the old selection is still at hand.
                bool removed = selection != null && selection.ManualChoiceWasRemoved(renewed);
                // Saved before assignment, so a failed save leaves the current list untouched.
                store.Save(renewed);
                selection = renewed;
                LinkText = "";
                RefreshChoices();
                Notice = removed ? "Выбранного сервера больше нет в списке — включён автоматический выбор."
                    : "Добавлено серверов: " + imported.Count.ToString(CultureInfo.InvariantCulture);
            }
            catch (FormatException exception) { Error = exception.Message; }
            catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException)
            {
                // OperationCanceledException here covers the 20-second timeout as well as the
                // model's shutdown.
                Error = "Не удалось загрузить подписку. Проверьте ссылку и интернет.";
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Error = exception.Message;
            }
        }

        private async Task<List<VpnProfile>> FetchSubscriptionAsync(string address)
        {
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            using (HttpResponseMessage response = await client.GetAsync(address, lifetime.Token))
            {
                // A non-success status throws HttpRequestException, which ImportAsync turns into
                // the download message.
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync();
                // The whole response is passed on as well as the body, so subscription details in
                // its headers can be read.
                List<VpnProfile> profiles = ProfileParser.ParseCandidates(body, SubscriptionMetadata.FromResponse(response));
                // The exact trimmed address is kept. Later imports of it and status polling both
                // match on this string.
                foreach (VpnProfile profile in profiles) profile.ImportSource = address;
                return profiles;
            }
        }

        private void RemoveAll()
        {
            // Refused while a session or a connect attempt exists.
            if (engine.HasSession || connecting != null) { Error = "Сначала отключите VPN."; return; }
            try { store.Delete(); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { Error = exception.Message; return; }
            // A null selection empties Choices and makes the next connect ask for a server.
            selection = null;
            Notice = "Серверы удалены.";
            RefreshChoices();
        }

        private async Task DiagnoseAsync()
        {
            string routes = await engine.ReadGameRoutesAsync(lifetime.Token);
            // Lines are joined with CRLF, and lastError appears only when the engine has one.
            Diagnostics = routes + "\r\ngameBypassRoots=" + engine.GameBypassRoots.ToString(CultureInfo.InvariantCulture)
                + "\r\ngameDiscoveryIncomplete=" + (engine.GameDiscoveryIncomplete ? "true" : "false")
                + (engine.LastError != "" ? "\r\nlastError=" + engine.LastError : "");
        }

        /// <summary>
        /// Every 30 to 300 seconds, as the status reply asks (60 by default), refreshes the expiry
        /// of the servers that came from the chosen server's subscription.
        /// </summary>
        private async void PollStatusAsync()
        {
            CancellationToken token = lifetime.Token;
            while (!token.IsCancellationRequested)
            {
                // Reset to 60 on each pass. TryParseStatus overwrites it through its out
                // parameter, while a failure before parsing keeps 60.
                int wait = 60;
                // The session's server while one is set, otherwise the stored preferred server.
                VpnProfile profile = activeProfile ?? (selection == null ? null : selection.Preferred);
                Uri status;
                if (profile != null && SubscriptionMetadata.TryGetStatusUri(profile.ImportSource, out status))
                {
                    try
                    {
                        using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                        using (HttpResponseMessage response = await client.GetAsync(status, token))
                        {
                            string body = await response.Content.ReadAsStringAsync();
                            SubscriptionMetadata metadata;
                            // selection is checked again because RemoveAll may have cleared it
                            // during the await.
                            if (SubscriptionMetadata.TryParseStatus(response, body, out metadata, out wait) && selection != null)
                            {
                                foreach (VpnProfile item in selection.Profiles.Where(p => p.ImportSource == profile.ImportSource))
                                    metadata.ApplyTo(item);
                                // Updated on its own as well, since activeProfile may be an object
                                // that a later import removed from selection.Profiles.
                                metadata.ApplyTo(profile);
                                Save();
                                UpdateExpiry();
                            }
                        }
                    }
                    catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException || exception is IOException) { }
                }
                // A shutdown during the request is swallowed above, and this delay then throws at
                // once, ending the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(wait), token); }
                catch (OperationCanceledException) { return; }
            }
        }

        private void Show(EngineSnapshot snapshot)
        {
            // Reports of an older session, or of an older health decision, arrive late and are dropped.
            if (disposed || snapshot.Generation < engine.CurrentGeneration
                || HealthCheckPolicy.IsStale(shown.Generation, shown.HealthRevision, snapshot.Generation, snapshot.HealthRevision))
                return;
            // Only accepted snapshots become the baseline for later staleness checks.
            shown = snapshot;
            state = snapshot.State;
            StateText = Label(snapshot.State);
            Detail = EngineFiles.Redact(snapshot.Detail, activeProfile, null);
            // The setter for Error redacts the text again with the active profile.
            if (snapshot.State == "error") Error = snapshot.Detail;
            // Rates and totals go through Size, and the duration is shown as hours, minutes and
            // seconds.
            Traffic = snapshot.State == "off" ? "" : "↓ " + Size(snapshot.RxRate) + "/с  ↑ " + Size(snapshot.TxRate) + "/с · всего ↓ "
                + Size(snapshot.RxTotal) + "  ↑ " + Size(snapshot.TxTotal) + " · " + snapshot.Duration.ToString(@"hh\:mm\:ss");
            // A negative latency means none is known, so the text is cleared.
            Latency = snapshot.Latency >= 0 ? "Задержка: " + snapshot.Latency.ToString(CultureInfo.InvariantCulture) + " мс" : "";
            // Both values are computed from state, so their change notices are raised here.
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsBusy));
        }

        private static string Label(string value)
        {
            switch (value)
            {
                case "starting": return "Подключение";
                case "checking": return "Проверка соединения";
                case "connected": return "Подключено";
                case "rechecking": return "Повторная проверка";
                case "unavailable": return "Нет ответа через VPN";
                case "stopping": return "Отключение";
                case "error": return "Ошибка";
                // Any unlisted word, including off, shows as disconnected.
                default: return "Отключено";
            }
        }

        private static string Size(long bytes)
        {
            string[] units = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until below it or at TB. For example, 1536 gives 1.5 and KB, printed
            // as "1,5 КБ" in the Russian culture, while 512 stays "512 Б".
            while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
            return value.ToString(unit == 0 ? "0" : "0.0", CultureInfo.GetCultureInfo("ru-RU")) + " " + units[unit];
        }

        private void RefreshChoices()
        {
            Choices.Clear();
            if (selection != null)
            {
                // The automatic choice is listed first, but only when some list exists.
                Choices.Add(Automatic);
                foreach (VpnProfile profile in selection.Profiles)
                    Choices.Add(new CountryChoice { Id = ProfileSelection.Id(profile), Label = CountryDisplay.CleanName(profile.Name), CountryCode = CountryDisplay.Code(profile.Name) });
            }
            // A stored ID no longer in the list falls back to the automatic choice, without
            // saving.
            selectedChoice = selection == null ? null : Choices.FirstOrDefault(c => c.Id == selection.SelectedId) ?? Automatic;
            OnPropertyChanged(nameof(SelectedChoice));
            UpdateExpiry();
        }

        private void UpdateExpiry()
        {
            ExpiryText = SubscriptionMetadata.DisplayText(activeProfile ?? (selection == null ? null : selection.Preferred));
        }

        private void Save()
        {
            // A save failure is shown as an error rather than thrown to the caller.
            try { store.Save(selection); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is FormatException) { Error = exception.Message; }
        }

        private void Post(Action action)
        {
            // With a context, the action is queued and runs later on it.
            if (ui == null) action(); else ui.Post(_ => action(), null);
        }

        private void Set(ref string field, string value, [CallerMemberName] string name = null)
        {
            if (field == value) return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            // Copied to a local so that an unsubscribe between the check and the call cannot null
            // the handler.
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Runs the model's work; an unexpected error reaches the application's handler.</summary>
        private sealed class Command : ICommand
        {
            private readonly Func<Task> run;
            public Command(Func<Task> run) { this.run = run; }
            /// <summary>
            /// Never raised, and CanExecute is always true, so the commands themselves never
            /// disable a button; ToggleAsync handles repeated presses.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) { return true; }
            public async void Execute(object parameter) { await run(); }
        }
    }
}
