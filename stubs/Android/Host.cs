// Stand-in for the phone around the app: Android's UI thread (a queue that BeginInvokeOnMainThread, timers,
// ReactiveUI's main scheduler and `await` continuations run on), the activity lifecycle, the window that
// shows Application.Current's page (here as text, see Screen.cs), the dialogs that DisplayAlert,
// DisplayActionSheet and DisplayPromptAsync open, the Appearing/Disappearing a renderer sends as pages come
// and go, and the touch screen and keyboard (commands read one a line). Host is also the in-process API
// tests drive the same way: Start, Screen, Command, Pump, Answer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using DiagnosticListener = System.Diagnostics.DiagnosticListener;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.Terminal
{
    public static class Host
    {
        static readonly BlockingCollection<(Action Run, bool Counts)> queue = new BlockingCollection<(Action, bool)>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly object gate = new object();
        static readonly Queue<string> answers = new Queue<string>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<Page> appeared = new List<Page>();
        static readonly object alertSubscriber = new object();
        static Thread mainThread;
        static int executing, httpInFlight;
        static long lastActivity;
        static bool console, closed;
        static Activity activity;

        /// <summary>How long the app must stay quiet (no UI-thread work, no HTTP request in flight) to count as settled.</summary>
        public static TimeSpan SettleQuiet { get; set; } = TimeSpan.FromMilliseconds(300);
        /// <summary>How long it must stay quiet while timers started since the command are pending (Task.Delay, a 2 s debounce).</summary>
        public static TimeSpan SettleTimers { get; set; } = TimeSpan.FromMilliseconds(2500);
        /// <summary>The longest a command waits for the app to settle.</summary>
        public static TimeSpan SettleLimit { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>The application the activity loaded.</summary>
        public static Application App { get; private set; }
        /// <summary>Exceptions that reached the UI thread's loop (on a phone, each would have closed the app).</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();
        /// <summary>Whether the activity finished (back on the first page, Application.Quit).</summary>
        public static bool Closed => closed;

        internal static bool IsMainThread => Thread.CurrentThread == mainThread;
        internal static IScheduler Scheduler { get; } = new MainThreadScheduler();

        // ---- the API tests use ----

        public static void Start<TActivity>() where TActivity : Activity, new() => Start(typeof(TActivity));

        /// <summary>
        /// Starts the activity as Android would (constructor, OnCreate, OnStart, OnResume on the UI thread) and
        /// returns once it is showing, before the app settles (Pump for that). A later Start replaces the app.
        /// </summary>
        public static void Start(Type activityType)
        {
            EnsureMainThread();
            Invoke(() => Launch(activityType));
        }

        static void Launch(Type activityType)
        {
            lock (gate) { answers.Clear(); dialogs.Clear(); }
            closed = false;
            appeared.Clear();
            App = null;
            var created = (Activity)Activator.CreateInstance(activityType);
            activity = created;
            created.PerformCreate(null);
            created.PerformStart();
            created.PerformResume();
            SyncPages();
        }

        /// <summary>The screen as text: the page (or the open modal/popup) and any dialog waiting for an answer.</summary>
        public static string Screen() => Invoke(() =>
        {
            SyncPages();
            return Terminal.Screen.Render(App, OpenDialog()).Text;
        });

        /// <summary>
        /// Runs one command as typed (tap N, type N text, pick N item, toggle N, back, gps lat lng, ...; see
        /// "help"), or answers the open dialog, then lets the app settle. Throws ArgumentException for a
        /// command that cannot be done. Returns false for quit.
        /// </summary>
        public static bool Command(string line)
        {
            line = (line ?? "").Trim();
            var timers = Timer.ActiveCount;
            if (line.Length == 0 || line == "show") { Pump(); return true; }
            if (line.StartsWith("wait"))
            {
                // For what runs on timers (Task.Delay) with nothing on screen saying so.
                var seconds = line.Length > 4 && double.TryParse(line.Substring(4), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 2;
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                Pump();
                return true;
            }
            if (line == "quit" || line == "exit") return false;
            Invoke(() =>
            {
                var dialog = OpenDialog();
                if (dialog != null && line != "back") Answer(dialog, line);
                else Commands.Run(line);
            });
            Settle(SettleLimit, timers);
            return true;
        }

        /// <summary>Answers queued in advance for the next dialogs, in order (button text or number; a prompt's text).</summary>
        public static void Answer(params string[] next)
        {
            lock (gate) foreach (var a in next) answers.Enqueue(a);
            Post(AnswerFromQueue);
        }

        /// <summary>
        /// Lets the UI thread work until the app settles: quiet for SettleQuiet (no UI-thread work, no HTTP
        /// request in flight) with nothing on screen saying it is busy (a running ActivityIndicator, a busy
        /// page); or, given <paramref name="until"/>, until that holds (checked on the UI thread). Gives up
        /// after <paramref name="limit"/> (SettleLimit if null) and returns false.
        /// </summary>
        public static bool Pump(TimeSpan? limit = null, Func<bool> until = null)
        {
            if (until == null) return Settle(limit ?? SettleLimit, Timer.ActiveCount);
            var end = clock.Elapsed + (limit ?? SettleLimit);
            while (true)
            {
                if (Check(until)) return true;
                if (clock.Elapsed >= end) return false;
                Thread.Sleep(20);
            }
        }

        static bool Settle(TimeSpan limit, long timers)
        {
            var end = clock.Elapsed + limit;
            while (true)
            {
                if (queue.Count == 0 && Volatile.Read(ref executing) == 0 && Volatile.Read(ref httpInFlight) == 0)
                {
                    var quiet = TimeSpan.FromSeconds((clock.ElapsedTicks - Interlocked.Read(ref lastActivity)) / (double)Stopwatch.Frequency);
                    if (quiet >= SettleQuiet && (Timer.ActiveCount <= timers || quiet >= SettleTimers) && !Check(Busy)) return true;
                }
                if (clock.Elapsed >= end) return false;
                Thread.Sleep(50);
            }
        }

        // Runs a look at the app on the UI thread without counting as the app's own work.
        static bool Check(Func<bool> look) => Invoke(look, counts: false);

        static bool Busy()
        {
            var text = Terminal.Screen.Render(App, null).Text;
            return text.Contains(Terminal.Screen.Loading) || text.Contains(Terminal.Screen.BusyPage);
        }

        public static T Invoke<T>(Func<T> func) => Invoke(func, counts: true);

        static T Invoke<T>(Func<T> func, bool counts)
        {
            if (IsMainThread) return func();
            T result = default;
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                }, counts);
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public static void Invoke(Action action) => Invoke(() => { action(); return true; });

        // ---- the UI thread ----

        internal static void Post(Action action) => Post(action, true);

        static void Post(Action action, bool counts)
        {
            EnsureMainThread();
            if (counts) Interlocked.Exchange(ref lastActivity, clock.ElapsedTicks);
            queue.Add((action, counts));
        }

        static void EnsureMainThread()
        {
            if (mainThread != null) return;
            lock (queue)
            {
                if (mainThread != null) return;
                HttpActivity.Listen(delta => { Interlocked.Add(ref httpInFlight, delta); Interlocked.Exchange(ref lastActivity, clock.ElapsedTicks); });
                var thread = new Thread(Loop) { IsBackground = true, Name = "main (UI)" };
                thread.Start();
                mainThread = thread;
            }
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            while (true)
            {
                if (queue.TryTake(out var work, 50))
                {
                    if (work.Counts) Interlocked.Increment(ref executing);
                    try { work.Run(); }
                    catch (Exception e) { Crash(e); }
                    finally
                    {
                        if (work.Counts)
                        {
                            Interlocked.Exchange(ref lastActivity, clock.ElapsedTicks);
                            Interlocked.Decrement(ref executing);
                        }
                    }
                }
                try { SyncPages(); }
                catch (Exception e) { Crash(e); }
            }
        }

        static void Crash(Exception e)
        {
            lock (Errors) Errors.Add(e);
            Console.Error.WriteLine($"[android] unhandled exception on the UI thread: {e}");
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class MainThreadScheduler : LocalScheduler
        {
            public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
            {
                var d = new SingleAssignmentDisposable();
                void Run() { if (!d.IsDisposed) d.Disposable = action(this, state); }
                var due = System.Reactive.Concurrency.Scheduler.Normalize(dueTime);
                if (due == TimeSpan.Zero) Host.Post(Run);
                else
                {
                    var timer = new Timer(_ => Host.Post(Run), null, due, Timeout.InfiniteTimeSpan);
                    return new CompositeDisposable(d, timer);
                }
                return d;
            }
        }

        // ---- the activity and the window ----

        internal static void Attach(Activity a)
        {
            activity = a;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(alertSubscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(alertSubscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(alertSubscriber, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(alertSubscriber, Page.AlertSignalName, (p, a) => Open(new Dialog { Alert = a }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(alertSubscriber, Page.ActionSheetSignalName, (p, a) => Open(new Dialog { Sheet = a }));
            MessagingCenter.Subscribe<Page, PromptArguments>(alertSubscriber, Page.PromptSignalName, (p, a) => Open(new Dialog { Prompt = a }));
        }

        internal static void Load(Application app)
        {
            App = app;
            // A page in the window is "platform-enabled": DisplayAlert and friends reach the host at once.
            app.DescendantAdded += (s, e) => { if (e.Element is Page p) p.IsPlatformEnabled = true; };
            SyncPages();
        }

        internal static void ActivityFinished(Activity a)
        {
            if (a != activity) return;
            closed = true;
            App?.SendSleep();
            Console.WriteLine("[android] the activity finished: the app closed");
            if (console) { Console.Out.Flush(); Environment.Exit(0); }
        }

        internal static void Quit()
        {
            closed = true;
            Console.WriteLine("[android] the app quit");
            if (console) { Console.Out.Flush(); Environment.Exit(0); }
        }

        /// <summary>Android's back key: the open dialog is cancelled, else the top modal or popup handles it or is
        /// closed, else the page (NavigationPage pops). False when nothing took it (the activity then finishes).</summary>
        internal static bool SendBack()
        {
            var dialog = OpenDialog();
            if (dialog != null) { Close(dialog, null); return true; }
            if (App == null) return false;
            var modals = App.NavigationProxy.ModalStack;
            if (modals.Count > 0)
            {
                var top = modals[modals.Count - 1];
                if (!top.SendBackButtonPressed()) _ = App.MainPage.Navigation.PopModalAsync();
                return true;
            }
            return App.MainPage?.SendBackButtonPressed() ?? false;
        }

        internal static void Back() => activity.OnBackPressed();

        internal static void Sleep() => App?.SendSleep();
        internal static void Resume() => App?.SendResume();

        /// <summary>
        /// Pages in the window are made platform-enabled, and the pages that came into view get Appearing
        /// (root first), those that left it Disappearing (leaf first), as Android's renderers do.
        /// </summary>
        internal static void SyncPages()
        {
            var app = App;
            if (app == null || app != Application.Current) return;
            foreach (var page in AllPages(app)) if (!page.IsPlatformEnabled) page.IsPlatformEnabled = true;
            var now = Shown(app);
            var gone = appeared.Where(p => !now.Contains(p)).Reverse().ToList();
            var come = now.Where(p => !appeared.Contains(p)).ToList();
            if (gone.Count == 0 && come.Count == 0) return;
            appeared.Clear();
            appeared.AddRange(now);
            foreach (var p in gone) p.SendDisappearing();
            foreach (var p in come)
            {
                foreach (var scroll in p.Descendants().OfType<ScrollView>()) { scroll.ScrollToRequested -= ScrollTo; scroll.ScrollToRequested += ScrollTo; }
                p.SendAppearing();
            }
        }

        /// <summary>What Android's ScrollViewRenderer does with ScrollToAsync: scrolls (here at once) and reports it finished.</summary>
        static void ScrollTo(object sender, ScrollToRequestedEventArgs e) => Post(() => ((IScrollViewController)sender).SendScrollFinished());

        /// <summary>The pages on screen: the top modal's chain, and under a popup the chains it covers.</summary>
        static List<Page> Shown(Application app)
        {
            var layers = new List<Page>();
            if (app.MainPage != null) layers.Add(app.MainPage);
            layers.AddRange(app.NavigationProxy.ModalStack);
            var shown = new List<Page>();
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                shown.InsertRange(0, Chain(layers[i]));
                if (!Terminal.Screen.IsPopup(layers[i])) break;
            }
            return shown;
        }

        internal static List<Page> Chain(Page page)
        {
            var chain = new List<Page>();
            while (page != null)
            {
                chain.Add(page);
                page = page is FlyoutPage f ? f.Detail : (page as IPageContainer<Page>)?.CurrentPage;
            }
            return chain;
        }

        static IEnumerable<Page> AllPages(Application app)
        {
            var roots = new List<Page>();
            if (app.MainPage != null) roots.Add(app.MainPage);
            roots.AddRange(app.NavigationProxy.ModalStack);
            var stack = new Stack<Page>(roots);
            while (stack.Count > 0)
            {
                var page = stack.Pop();
                yield return page;
                if (page is FlyoutPage f) { if (f.Flyout != null) stack.Push(f.Flyout); if (f.Detail != null) stack.Push(f.Detail); }
                else if (page is NavigationPage n) foreach (var p in n.Navigation.NavigationStack) stack.Push(p);
                else if (page is IPageContainer<Page>) foreach (var p in page.LogicalChildren.OfType<Page>()) stack.Push(p);
            }
        }

        // ---- dialogs ----

        internal sealed class Dialog
        {
            public AlertArguments Alert;
            public ActionSheetArguments Sheet;
            public PromptArguments Prompt;

            public string[] Buttons =>
                Alert != null ? new[] { Alert.Accept, Alert.Cancel }.Where(b => b != null).ToArray()
                : Sheet != null ? (Sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { Sheet.Destruction, Sheet.Cancel }).Where(b => b != null).ToArray()
                : new[] { Prompt.Accept, Prompt.Cancel }.Where(b => b != null).ToArray();

            public override string ToString()
            {
                var w = new StringWriter();
                var title = Alert?.Title ?? Sheet?.Title ?? Prompt.Title;
                w.WriteLine($"--- {(Alert != null ? "alert" : Sheet != null ? "choose" : "prompt")}{(string.IsNullOrEmpty(title) ? "" : ": " + title)} ---");
                var message = Alert?.Message ?? Prompt?.Message;
                if (!string.IsNullOrEmpty(message)) w.WriteLine(message);
                if (Prompt != null)
                    w.WriteLine($"type the answer{(string.IsNullOrEmpty(Prompt.Placeholder) ? "" : $" ({Prompt.Placeholder})")}, or \"{Prompt.Cancel}\" to cancel");
                else
                    w.WriteLine("answer: " + string.Join("  ", Buttons.Select((b, i) => $"[{i + 1}] {b}")));
                return w.ToString();
            }
        }

        static void Open(Dialog dialog)
        {
            lock (gate) dialogs.Add(dialog);
            Post(AnswerFromQueue);
        }

        static Dialog OpenDialog() { lock (gate) return dialogs.FirstOrDefault(); }

        static void AnswerFromQueue()
        {
            while (true)
            {
                Dialog dialog; string answer;
                lock (gate)
                {
                    if (dialogs.Count == 0 || answers.Count == 0) return;
                    dialog = dialogs[0];
                    answer = answers.Dequeue();
                }
                Console.Write(dialog.ToString());
                Console.WriteLine($"> {answer}");
                Answer(dialog, answer);
            }
        }

        static void Answer(Dialog dialog, string line)
        {
            if (dialog.Prompt != null)
            {
                Close(dialog, line == dialog.Prompt.Cancel ? null : line);
                return;
            }
            var buttons = dialog.Buttons;
            var chosen = int.TryParse(line, out var n) && n >= 1 && n <= buttons.Length ? buttons[n - 1]
                : buttons.FirstOrDefault(b => string.Equals(b, line, StringComparison.OrdinalIgnoreCase));
            if (chosen == null) throw new ArgumentException($"answer with one of: {string.Join(", ", buttons.Select((b, i) => $"{i + 1} ({b})"))}");
            Close(dialog, chosen);
        }

        static void Close(Dialog dialog, string chosen)
        {
            lock (gate) dialogs.Remove(dialog);
            if (dialog.Alert != null) dialog.Alert.SetResult(chosen != null && chosen == dialog.Alert.Accept);
            else if (dialog.Sheet != null) dialog.Sheet.SetResult(chosen);
            else dialog.Prompt.SetResult(chosen);
        }

        // ---- the terminal ----

        /// <summary>Starts the activity, shows the screen and runs the commands read from <paramref name="input"/> until quit or its end.</summary>
        public static int RunConsole(Type activityType, TextReader input, TextWriter output)
        {
            console = true;
            var echo = Console.IsInputRedirected;
            EnsureMainThread();
            // The first frame, before the UI thread runs what the start posted.
            var last = Invoke(() => { Launch(activityType); return Terminal.Screen.Render(App, OpenDialog()).Text; });
            output.Write(last);
            Pump();
            var now = Screen();
            if (now != last) output.Write(now);
            output.WriteLine("(commands: help)");
            string line;
            while (!closed && (line = input.ReadLine()) != null)
            {
                if (echo) output.WriteLine("> " + line);
                try
                {
                    if (!Command(line)) break;
                }
                catch (ArgumentException e) { output.WriteLine("[host] " + e.Message); }
                output.Write(Screen());
            }
            return 0;
        }
    }

    /// <summary>Counts the HTTP requests in flight (any HttpClient), so that settling waits for their answers.</summary>
    sealed class HttpActivity : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        readonly Action<int> change;
        HttpActivity(Action<int> change) { this.change = change; }

        public static void Listen(Action<int> change) => DiagnosticListener.AllListeners.Subscribe(new HttpActivity(change));

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this, (name, a, b) => true);
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start") change(1);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") change(-1);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
