/*
 * Hosts the environment for the tests: Shell owns the parent form and implements the session
 * service, pipe listener and logon dialog listener callbacks that WellavexEnvironment calls. Each
 * callback is recorded in a concurrent queue that the test thread polls. Create writes a shell
 * script that runs the StandIn program with the component's arguments and redirects its output to
 * Printout. It passes that script to WellavexEnvironment.Create, and Start then opens the pipes.
 * RecordingSession subclasses WellavexSession and turns each overridden event into a text entry
 * after the base handler has run. It can also hold the event thread on request ends. Dispose shuts
 * the environment down, kills the process if it hangs, and disposes the form.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellavexCom.Tests
{
    /// <summary>
    /// The shell's part: its form and the three interfaces the component calls back, recording
    /// what arrives.
    /// </summary>
    internal sealed class Shell : IWellavexSessionService, IPipeListener, IWellaVexLogonDialogListener, IDisposable
    {
        /// <summary>
        /// The program is looked up in WellaVexUtil.WellaVexDir under a fixed file name.
        /// </summary>
        public static string StandIn => Path.Combine(WellaVexUtil.WellaVexDir, "WellavexGui.exe");

        /// <summary>
        /// This is the parent control for every session's wrapper. The constructor shows it so that
        /// it has a window handle.
        /// </summary>
        public readonly Form Form = new Form { Width = 640, Height = 480 };
        /// <summary>
        /// Entries are enqueued by callbacks that may run off the test thread, while the test
        /// thread reads them. A concurrent queue keeps arrival order and allows both at once.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<IWellavexEvent> DialogEvents = new ConcurrentQueue<IWellavexEvent>();
        /// <summary>
        /// GetNewSession returns whatever this produces, which is null unless a test replaces it.
        /// </summary>
        public Func<IntPtr, WellavexSession> NewSession = hwnd => null;
        /// <summary>
        /// CreateWrapper calls this with the parent's client size. A test can swap it before Open
        /// to get a wrapper subclass.
        /// </summary>
        public Func<System.Drawing.Size, WellavexWrapper> WrapperFor = size => new WellavexWrapper(size);
        /// <summary>
        /// OnPipeUpAndRunning fills these in; they stay 0 until the pipe reports.
        /// </summary>
        public int ProtocolVersion, ProductVersion;

        static Shell()
        {
            // no message loop runs here: awaits go on in the pool instead of waiting for one
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        public Shell()
        {
            // RecordingSession's base constructor and Parameters both call these delegates. A
            // Shell must therefore exist before any session is built.
            WellavexEnvironment.CurrentAccSettings = () => new AccSettings { Theme = "corbu", FontSize = 100 };
            WellavexEnvironment.CurrentWellavexAppearance = () => new WellavexEnvironment.WellavexAppearance();
            Form.Show();
        }

        /// <summary>
        /// Where the stand-in prints the commands it gets.
        /// </summary>
        public string Printout;

        /// <summary>
        /// Returns an empty array until the program has created the printout file.
        /// </summary>
        public string[] Commands => File.Exists(Printout) ? File.ReadAllLines(Printout) : new string[0];

        /// <summary>
        /// Creates the environment with the stand-in GUI program, which it starts with the
        /// component's arguments followed by <paramref name="standInArgs"/>.
        /// </summary>
        public static Shell Create(string standInArgs = "")
        {
            var shell = new Shell();
            // A new GUID per shell keeps concurrent or leftover printouts and scripts apart.
            shell.Printout = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".txt");
            string script = shell.Printout + ".sh";
            // "$@" forwards the component's arguments first and standInArgs come after them.
            // Stdout goes to Printout, which is how Commands can read what the program received.
            File.WriteAllText(script, "#!/bin/sh\nexec mono \"" + StandIn + "\" \"$@\" " + standInArgs + " > \"" + shell.Printout + "\"\n");
            // The script must be executable before Create runs it, so the call blocks until chmod
            // exits.
            Process.Start("chmod", "+x " + script).WaitForExit();
            // The shell is passed three times, once for each callback interface it implements.
            WellavexEnvironment.Create(script, WellavexUrl.Theme.Corbu, 100, shell, shell, shell, true);
            return shell;
        }

        public static async Task<Shell> Start(string standInArgs = "")
        {
            var shell = Create(standInArgs);
            // Pipes are initialised only after Create, so tests that need a running pipe call
            // Start rather than Create.
            await WellavexEnvironment.InitPipes();
            return shell;
        }

        /// <summary>
        /// Checks the condition before pumping, so a condition that already holds returns at once.
        /// Otherwise it pumps window messages and sleeps 20 ms per round, and the assertion fails
        /// the test once 20 seconds have passed.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "Timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Opens a session in the form and waits for the end of its URL's transaction.
        /// </summary>
        public async Task<RecordingSession> Open(string id, string url, object tag = null)
        {
            var session = new RecordingSession(id);
            // The tag goes to CreateSession unchanged.
            await WellavexEnvironment.CreateSession(Parameters(url, Form), session, tag);
            // The transaction is parsed from the same URL, so for the tests' Url this waits for
            // the end of that URL's transaction.
            WaitFor(() => session.Has("RequestEnded " + new WellavexUrl(url).Transaction), id + "'s start");
            return session;
        }

        public WellaVexSessionParameters Parameters(string url, Control parent)
        {
            // Client and language come from the parsed URL. The settings delegates are called
            // again, so each call gets new objects.
            var wellavexUrl = new WellavexUrl(url);
            return new WellaVexSessionParameters
            {
                Client = wellavexUrl.Client,
                Language = wellavexUrl.Language,
                Url = wellavexUrl,
                User = "JDOE",
                ParentWindow = parent,
                AccSettings = WellavexEnvironment.CurrentAccSettings(),
                WellavexAppearance = WellavexEnvironment.CurrentWellavexAppearance()
            };
        }

        /// <summary>
        /// The call is recorded before NewSession runs, so it appears even when the delegate
        /// returns null.
        /// </summary>
        public WellavexSession GetNewSession(IntPtr hWndMainFrame) { Calls.Enqueue("GetNewSession"); return NewSession(hWndMainFrame); }
        /// <summary>
        /// Sessions created with a null id by GetNewWaitingSession are kept here so a test can
        /// reach them.
        /// </summary>
        public readonly ConcurrentQueue<RecordingSession> Waiting = new ConcurrentQueue<RecordingSession>();

        public WellavexSession GetNewWaitingSession()
        {
            var session = new RecordingSession(null);
            Waiting.Enqueue(session);
            return session;
        }

        public WellavexWrapper CreateWrapper(Control parent)
        {
            // The wrapper starts at the parent's client size. It is added to the parent before
            // CreateControl so that its handle is created as a child of the parent.
            var wrapper = WrapperFor(parent.ClientSize);
            parent.Controls.Add(wrapper);
            wrapper.CreateControl();
            Calls.Enqueue("CreateWrapper");
            return wrapper;
        }

        /// <summary>
        /// The call is recorded before Dispose, so the order in Calls matches the order of the
        /// requests.
        /// </summary>
        public void DisposeWrapper(WellavexWrapper wrapper) { Calls.Enqueue("DisposeWrapper"); wrapper.Dispose(); }
        /// <summary>
        /// Only records the call; the handle is not used.
        /// </summary>
        public void HideWrapper(WellavexWrapper wrapper, IntPtr wrapperHandle) { Calls.Enqueue("HideWrapper"); }

        public void OnPipesShutdown(string comment) { Calls.Enqueue("OnPipesShutdown " + comment); }
        public void OnPipeUpAndRunning(int protocolVersion, int productVersion)
        {
            ProtocolVersion = protocolVersion;
            ProductVersion = productVersion;
            Calls.Enqueue("OnPipeUpAndRunning");
        }

        /// <summary>
        /// All four dialog callbacks queue the event and complete synchronously.
        /// </summary>
        public Task OnConnectionEntryCreated(IWellavexEvent msg) { DialogEvents.Enqueue(msg); return Task.CompletedTask; }
        public Task OnConnectionEntryModified(IWellavexEvent msg) { DialogEvents.Enqueue(msg); return Task.CompletedTask; }
        public Task OnShortcutEntryCreated(IWellavexEvent msg) { DialogEvents.Enqueue(msg); return Task.CompletedTask; }
        public Task OnShortcutEntryModified(IWellavexEvent msg) { DialogEvents.Enqueue(msg); return Task.CompletedTask; }

        public void Dispose()
        {
            // The process is read before shutdown, so the wait below uses the process that was
            // running.
            var process = WellavexEnvironment.WellavexProcess;
            // INSTANCE may be null when environment creation did not get that far.
            WellavexEnvironment.INSTANCE?.DoShutdown("test done");
            // Waits up to 10 seconds for a normal exit and kills the process if it is still
            // running.
            if (process != null && !process.WaitForExit(10000))
            {
                process.Kill();
            }
            Form.Dispose();
        }
    }

    /// <summary>
    /// A session as the shell subclasses it, recording the events that reach it.
    /// </summary>
    internal class RecordingSession : WellavexSession
    {
        /// <summary>
        /// Each override adds its entry after the base handler, so an entry becomes visible only
        /// once the base class has updated the session's state.
        /// </summary>
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        public IntPtr MainFrame;

        /// <summary>
        /// The id may be null, as GetNewWaitingSession shows. The settings come from the delegate
        /// the Shell constructor installs.
        /// </summary>
        public RecordingSession(string id) : base(id, WellavexEnvironment.CurrentAccSettings())
        {
        }

        public override void OnEventSessionCreated(string sessionId, IWellavexEvent msg, IntPtr hWndMainFrame)
        {
            // The main frame handle is stored before the base handler runs.
            MainFrame = hWndMainFrame;
            base.OnEventSessionCreated(sessionId, msg, hWndMainFrame);
            Events.Enqueue("SessionCreated " + sessionId);
        }

        public override void OnEventSessionCreatedFailed(string sessionId, IWellavexEvent msg, IntPtr hWndMainFrame, HRESULT.T hr)
        {
            base.OnEventSessionCreatedFailed(sessionId, msg, hWndMainFrame, hr);
            Events.Enqueue("SessionCreatedFailed " + (int)hr);
        }

        /// <summary>
        /// Null until HoldEventThread. From then on every request end blocks until the gate is set.
        /// A set gate stays set, so later waits return at once.
        /// </summary>
        private ManualResetEventSlim _gate;

        /// <summary>
        /// Runs one more request, whose end holds the component's event thread until
        /// ReleaseEventThread: events that follow wait, commands go on.
        /// </summary>
        public void HoldEventThread(WellavexUrl url)
        {
            // The gate must exist before the navigation, or the SE38 end would not block.
            _gate = new ManualResetEventSlim(false);
            WellavexEnvironment.NavigateTo(SessionId, url.Clone("SE38"));
            // The entry is queued before the handler waits, so this returns while the event thread
            // is still blocked.
            Shell.WaitFor(() => Has("RequestEnded SE38"), "the event thread to be held");
        }

        public void ReleaseEventThread() => _gate.Set();

        public override void OnEventRequestEnded(string sessionId, IWellavexEvent msg)
        {
            base.OnEventRequestEnded(sessionId, msg);
            // CurrentTransaction is read after the base handler, so the entry names the
            // transaction of the request that just ended.
            Events.Enqueue("RequestEnded " + CurrentTransaction);
            _gate?.Wait();
        }

        private void Record(string name, IWellavexEvent msg, params string[] parameters)
        {
            // Appends " value" for each parameter the event carries and skips the rest. For
            // example, "forward" of 1 on a TabOut gives "TabOut 1", and with no parameters the
            // entry is just the name.
            Events.Enqueue(name + string.Concat(parameters.Select(p => msg.GetValue(p, out string v) ? " " + v : "")));
        }

        public override void OnEventNewBackendSessionReceived(string sessionId, IWellavexEvent msg) { base.OnEventNewBackendSessionReceived(sessionId, msg); Record("NewBackendSessionReceived", msg, "index"); }
        public override void OnEventSubscribedHotkeyPressed(string sessionId, IWellavexEvent msg) { base.OnEventSubscribedHotkeyPressed(sessionId, msg); Record("SubscribedHotkeyPressed", msg, "keyCode", "description"); }
        public override void OnEventInsertModeChanged(string sessionId, IWellavexEvent msg) { base.OnEventInsertModeChanged(sessionId, msg); Record("InsertModeChanged", msg, "insertMode"); }
        public override void OnEventAiJouleBtnClick(string sessionId, IWellavexEvent msg) { base.OnEventAiJouleBtnClick(sessionId, msg); Record("AIJouleBtnClick", msg); }
        public override void OnEventInvokeLSAPI(string sessionId, IWellavexEvent msg) { base.OnEventInvokeLSAPI(sessionId, msg); Record("InvokeLSAPI", msg, "function"); }

        /// <summary>
        /// The shell's answer to an LSAPI call.
        /// </summary>
        public override void OnEventInvokeLSAPI_Answer(IWellavexEvent @event, ref EncodedParameterMap map)
        {
            base.OnEventInvokeLSAPI_Answer(@event, ref map);
            // The base handler's map is replaced after it runs, so the answer carries only the
            // current user under "result".
            map = new EncodedParameterMap { { "result", CurrentUser } };
        }

        /// <summary>
        /// Passes the given key definitions to SubscribeToHotkeys.
        /// </summary>
        public void Subscribe(params KeyDef[] keys) => SubscribeToHotkeys(keys);

        public override void OnEventFKeySent(string sessionId, IWellavexEvent msg) { base.OnEventFKeySent(sessionId, msg); Record("FKeySent", msg, "keyCode"); }
        public override void OnEventTabOut(string sessionId, IWellavexEvent msg) { base.OnEventTabOut(sessionId, msg); Record("TabOut", msg, "forward"); }
        public override void OnEventBackKeysEnded(string sessionId, IWellavexEvent msg) { base.OnEventBackKeysEnded(sessionId, msg); Record("BackKeysEnded", msg); }
        public override void OnEventModalDeActivated(string sessionId, IWellavexEvent msg) { base.OnEventModalDeActivated(sessionId, msg); Record("ModalDeActivated", msg); }
        public override void OnEventSetForegroundWindow(string sessionId, IWellavexEvent msg) { base.OnEventSetForegroundWindow(sessionId, msg); Record("SetForegroundWindow", msg); }
        public override void OnEventUpdateSessionMessage(string sessionId, IWellavexEvent msg) { base.OnEventUpdateSessionMessage(sessionId, msg); Record("UpdateSessionMessage", msg, "Message"); }
        public override void OnEventNotifyUserActive(string sessionId, IWellavexEvent msg) { base.OnEventNotifyUserActive(sessionId, msg); Record("UserIsActive", msg); }

        public override void OnEventRequestStarted(string sessionId, IWellavexEvent msg)
        {
            base.OnEventRequestStarted(sessionId, msg);
            Events.Enqueue("RequestStarted");
        }

        public override void OnEventSessionDestroyed(string sessionId, HRESULT.T hr)
        {
            base.OnEventSessionDestroyed(sessionId, hr);
            Events.Enqueue("SessionDestroyed");
        }

        public override void OnShutdown(string sessionId, string reason)
        {
            base.OnShutdown(sessionId, reason);
            // The shutdown reason becomes part of the entry.
            Events.Enqueue("Shutdown " + reason);
        }

        /// <summary>
        /// Matches entries exactly, so callers must pass the whole text, values included.
        /// </summary>
        public bool Has(string entry) => Events.Contains(entry);
    }
}
