/*
 * Tests session reuse in WellavexEnvironment: caching an idle session and handing it to the next
 * compatible request, counting sessions per connection, the maximum-session check, opening a new
 * backend session when existing ones are busy, and attaching sessions the GUI opens by itself.
 * Each test starts a GUI through Shell and opens sessions with ids such as R:1. It then watches
 * RecordingSession events such as "RequestEnded <transaction>", shell.Calls for wrapper creation
 * and disposal, and shell.Commands for commands sent. Compatibility is varied through the URL's
 * system id, client and language. The X11 imports at the end read a window's map state to tell
 * shown windows from hidden ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.wellavex_com.api;
using Xunit;

namespace WellavexCom.Tests
{
    public class ReuseTests
    {
        /// <summary>
        /// System ABC, client 100 and language EN define the connection; tests change one of them
        /// with Replace to make a session incompatible.
        /// </summary>
        private const string Url = "https://web.example/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200?~transaction=S000&sap-client=100&sap-language=EN";

        /// <summary>
        /// Clone with a transaction gives a copy of the base URL targeting that transaction; tests
        /// use WAIT to keep a session busy.
        /// </summary>
        private static WellavexUrl To(string transaction) => new WellavexUrl(Url).Clone(transaction);

        [Fact]
        public async Task AnIdleSessionIsCachedAndTakenByTheNextCompatibleSession()
        {
            using (var shell = await Shell.Start())
            {
                var first = await shell.Open("R:1", Url);
                var window = first.MainFrameWindowHandle;

                // Caching turns the session into a clone kept for later, with the id <ZOMBIE>.
                Assert.True(WellavexEnvironment.AddSessionToCacheIfNecessary("R:1"));
                Assert.Equal(WellavexSession.StateT.ClonedForCaching, first.State);
                Assert.Equal("<ZOMBIE>", first.SessionId);

                // an external session has no wrapper to take the cached one in
                var external = new RecordingSession("R:3");
                // A null parent makes this an external session; it is created fresh and keeps its
                // own id R:3, leaving the cached session in place.
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, null), external, null);
                Shell.WaitFor(() => external.Has("RequestEnded S000"), "the external session");
                Assert.Equal("R:3", external.SessionId);

                var next = new RecordingSession("R:2");
                // This session has a parent and the same connection, so it takes the cached one.
                // It gets the id R:1 and the same window, and is navigated to VA03 inside the
                // given parent; only one wrapper is ever created.
                await WellavexEnvironment.CreateSession(shell.Parameters(Url.Replace("S000", "VA03"), shell.Form), next, null);

                Shell.WaitFor(() => next.Has("RequestEnded VA03"), "the cached session's navigation");
                Assert.Equal("R:1", next.SessionId);
                Assert.Equal(window, next.MainFrameWindowHandle);
                Assert.Same(shell.Form, next.Wrapper.Parent);
                Assert.Single(shell.Calls, c => c == "CreateWrapper");
            }
        }

        [Fact]
        public async Task OnlyTheLastCompatibleSessionIsCachedAndOnlyACompatibleOneIsTaken()
        {
            using (var shell = await Shell.Start())
            {
                await shell.Open("R:1", Url);
                await shell.Open("R:2", Url);
                // With two compatible sessions open, R:1 is not the last one and is not cached; an
                // unknown id returns false as well.
                Assert.False(WellavexEnvironment.AddSessionToCacheIfNecessary("R:1"));
                Assert.False(WellavexEnvironment.AddSessionToCacheIfNecessary("unknown"));

                // Once R:2 is destroyed, R:1 is the only compatible session left and can be
                // cached.
                WellavexEnvironment.DestroySession("R:2");
                Shell.WaitFor(() => shell.Calls.Contains("DisposeWrapper"), "the destroy");
                Assert.True(WellavexEnvironment.AddSessionToCacheIfNecessary("R:1"));

                // A session for client 200 cannot take the client-100 cache, so it is created with
                // its own id.
                var other = await shell.Open("R:3", Url.Replace("sap-client=100", "sap-client=200"));
                Assert.Equal("R:3", other.SessionId);
                Assert.Equal("200", other.CurrentClient);
            }
        }

        [Fact]
        public async Task DestroyingTheCacheStopsCachingUntilTheNextSession()
        {
            using (var shell = await Shell.Start())
            {
                await shell.Open("R:1", Url);
                WellavexEnvironment.AddSessionToCacheIfNecessary("R:1");

                // After the cache is destroyed, a new session of another client can be cached
                // again.
                WellavexEnvironment.DestroyCachedSessions();

                Shell.WaitFor(() => shell.Calls.Contains("DisposeWrapper"), "the cached session's destroy");
                await shell.Open("R:2", Url.Replace("sap-client=100", "sap-client=200"));
                Assert.True(WellavexEnvironment.AddSessionToCacheIfNecessary("R:2"));
            }
        }

        [Fact]
        public async Task DestroyingTheCacheDestroysEveryCachedSession()
        {
            using (var shell = await Shell.Start())
            {
                // Each client gives an incompatible connection, so all four sessions are cached
                // side by side; the destroy must dispose four wrappers and send four
                // DestroySession commands.
                foreach (var client in new[] { "100", "200", "300", "400" })
                {
                    await shell.Open("R:" + client, Url.Replace("sap-client=100", "sap-client=" + client));
                    Assert.True(WellavexEnvironment.AddSessionToCacheIfNecessary("R:" + client));
                }

                WellavexEnvironment.DestroyCachedSessions();

                Shell.WaitFor(() => shell.Calls.Count(c => c == "DisposeWrapper") == 4, "every cached session's destroy");
                Assert.Equal(4, shell.Commands.Count(c => c.StartsWith("DestroySession")));
            }
        }

        [Fact]
        public async Task SessionsOfOneConnectionAreCounted()
        {
            using (var shell = await Shell.Start())
            {
                var first = await shell.Open("R:1", Url);
                var second = await shell.Open("R:2", Url);
                var own = new RecordingSession("R:3");
                var parameters = shell.Parameters(Url, shell.Form);
                // Changing the language puts this session on a connection of its own, so its
                // session number is 1 while the second EN session has 2.
                parameters.Language = "DE";
                await WellavexEnvironment.CreateSession(parameters, own, null);
                Shell.WaitFor(() => own.Has("RequestEnded S000"), "the session of its own connection");

                Assert.Equal(2, second.SessionNumber);
                Assert.Equal(1, own.SessionNumber);
                var environment = WellavexEnvironment.INSTANCE;
                // GetSessionCount counts the two ABC/100/EN sessions of JDOE, and another system
                // counts 0; a user for reusable sessions is found only for a client that has
                // sessions.
                Assert.Equal(2, environment.GetSessionCount("ABC", "100", "JDOE", "EN", null));
                Assert.Equal(0, environment.GetSessionCount("XYZ", "100", "JDOE", "EN", null));
                Assert.Equal("JDOE", environment.GetUserForReusableSessions("ABC", "100", "EN"));
                Assert.Null(environment.GetUserForReusableSessions("ABC", "300", "EN"));
            }
        }

        [Fact]
        public async Task MaxSessionsAreReachedWithSixRunningAndOneStarting()
        {
            using (var shell = await Shell.Start())
            {
                // Six running sessions, R:0 to R:5, are not enough while R:6 has not started, so
                // the check is false.
                var first = await shell.Open("R:0", Url);
                for (int i = 1; i < 6; i++)
                {
                    await shell.Open("R:" + i, Url);
                }
                Assert.False(WellavexEnvironment.PossibleMaxSessionReachedState("R:0", "R:6", true));

                // Holding R:0's event thread leaves R:6 starting; six running plus one starting
                // reaches the maximum, but only when the last argument is true.
                first.HoldEventThread(new WellavexUrl(Url));
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, shell.Form), new RecordingSession("R:6"), null);

                Assert.True(WellavexEnvironment.PossibleMaxSessionReachedState("R:0", "R:6", true));
                Assert.False(WellavexEnvironment.PossibleMaxSessionReachedState("R:0", "R:6", false));
                first.ReleaseEventThread();
            }
        }

        [Fact]
        public async Task WhenAllSessionsAreBusyANewBackendSessionIsNavigated()
        {
            using (var shell = await Shell.Start())
            {
                // R:0 belongs to another system and R:1 is then kept busy with a long request, so
                // no idle ABC session is left.
                await shell.Open("R:0", Url.Replace("ABC", "XYZ"));
                var busy = await shell.Open("R:1", Url);
                WellavexEnvironment.NavigateTo("R:1", To("WAIT"));
                Shell.WaitFor(() => busy.IsBusy, "the long request");

                var session = new RecordingSession("R:2");
                // The new session starts in S000 as a new backend session and still needs its
                // transaction; TryToNavigateInNewBackendSession then runs VA02 in it.
                await WellavexEnvironment.CreateSession(shell.Parameters(Url.Replace("S000", "VA02"), shell.Form), session, null);
                Shell.WaitFor(() => session.Has("RequestEnded S000"), "the new backend session");
                Assert.True(WellavexEnvironment.NeedToStartTransaction("R:2"));
                WellavexEnvironment.TryToNavigateInNewBackendSession("R:2");

                Shell.WaitFor(() => session.Has("RequestEnded VA02"), "the navigation");
                // Session number 2 shows it was spawned on R:1's connection.
                Assert.Equal(2, session.SessionNumber);
                Assert.Equal("ABC", session.CurrentSystemID);
                Assert.False(WellavexEnvironment.NeedToStartTransaction("R:2"));
            }
        }

        [Fact]
        public async Task WithOneIdleSessionTheSessionIsCreatedNormally()
        {
            using (var shell = await Shell.Start())
            {
                // With R:1 idle, the second session opens its transaction directly and needs no
                // later navigation.
                await shell.Open("R:1", Url);
                var session = await shell.Open("R:2", Url.Replace("S000", "VA02"));

                Shell.WaitFor(() => session.Has("RequestEnded VA02"), "the transaction");
                Assert.False(WellavexEnvironment.NeedToStartTransaction("R:2"));
            }
        }

        [Fact]
        public async Task APlusTabOpensABackendSessionOfTheCurrentTabAndStartsItsOkCode()
        {
            using (var shell = await Shell.Start())
            {
                await shell.Open("R:1", Url);
                await shell.Open("R:2", Url.Replace("sap-client=100", "sap-client=200"));

                // The new tab names R:2 as the current tab, so its backend session opens on R:2's
                // client 200 even though the URL says 100. After TryToNavigateInNewBackendSession,
                // the OK code /nse16 runs SE16.
                var tab = new NewTabParameters("/nse16") { SessionIdOfCurrentTab = "R:2" };
                var session = await shell.Open("R:3", Url, tab);
                Assert.True(WellavexEnvironment.NeedToStartTransaction("R:3"));
                WellavexEnvironment.TryToNavigateInNewBackendSession("R:3");

                Shell.WaitFor(() => session.Has("RequestEnded SE16"), "the OK code");
                Assert.Equal("200", session.CurrentClient);
            }
        }

        [Fact]
        public async Task BelowProtocol14BusySessionsGetANormalNewSession()
        {
            // At protocol 13 a busy session does not lead to a backend session; the new session
            // opens VA02 directly.
            using (var shell = await Shell.Start("-protocol 13"))
            {
                var busy = await shell.Open("R:1", Url);
                WellavexEnvironment.NavigateTo("R:1", To("WAIT"));
                Shell.WaitFor(() => busy.IsBusy, "the long request");

                var session = await shell.Open("R:2", Url.Replace("S000", "VA02"));

                Shell.WaitFor(() => session.Has("RequestEnded VA02"), "the transaction");
                Assert.Equal(13, shell.ProtocolVersion);
                Assert.False(WellavexEnvironment.NeedToStartTransaction("R:2"));

                // with an xApp state the reusable connection can't spawn a backend session here
                var xapp = await shell.Open("R:3", Url.Replace("S000", "SU01") + "&sap-xapp-state-data=K1");
                Assert.Equal(3, xapp.SessionNumber);
            }
        }

        [Fact]
        public async Task AWindowTheGuiOpensItselfBecomesARunningSession()
        {
            using (var shell = await Shell.Start())
            {
                var source = await shell.Open("R:1", Url);
                var own = new RecordingSession("SHELL:1");
                // NewSession decides which recording session a window opened by the GUI is
                // attached to; here it returns own, so /ose80 from R:1 ends in own's SE80.
                shell.NewSession = hwnd => own;

                WellavexEnvironment.SendOkCode("R:1", "/ose80");

                Shell.WaitFor(() => own.Has("RequestEnded SE80"), "the shell's session");
                Assert.Contains("GetNewSession", shell.Calls);

                // When NewSession returns null, the second /ose80 window gets no recording session
                // but still counts, making three sessions for ABC/100/JDOE/EN.
                shell.NewSession = hwnd => null;
                WellavexEnvironment.SendOkCode("R:1", "/ose80");
                WellavexEnvironment.SendOkCode("R:1", "/nse11");
                // events come in order: the backend session runs before this one ends
                Shell.WaitFor(() => source.Has("RequestEnded SE11"), "the source's next request");
                Assert.Equal(3, WellavexEnvironment.INSTANCE.GetSessionCount("ABC", "100", "JDOE", "EN", null));
            }
        }

        [Fact]
        public async Task AWaitingBackendSessionOpensInTheParentItIsGiven()
        {
            using (var shell = await Shell.Start())
            {
                await shell.Open("R:1", Url);
                // /bsu01 makes the GUI open a backend session that waits for a parent; it appears
                // in shell.Waiting and reports index 0, which SetParentForBackendSession uses
                // below.
                WellavexEnvironment.SendOkCode("R:1", "/bsu01");
                Shell.WaitFor(() => shell.Waiting.Any(w => w.Has("NewBackendSessionReceived 0")), "the waiting session");
                var waiting = shell.Waiting.Single();
                Assert.StartsWith("WaitingSession #", waiting.SessionId);
                // the waiting session has no system yet
                await shell.Open("R:3", "https://abc.example/sap/bc/gui/sap/its/webgui;~service=3200?~transaction=S000&sap-client=100");

                var session = new RecordingSession("R:2");
                // Giving the waiting session a parent and a recording session lets it run SU01,
                // with its window placed under the wrapper's handle.
                Assert.True(WellavexEnvironment.SetParentForBackendSession(0, waiting.SessionId, shell.Form, session));

                Shell.WaitFor(() => session.Has("RequestEnded SU01"), "the session in its parent");
                Assert.Equal(session.Wrapper.Handle, com.sap.nw.nwbc.util.win32.Native.GetParent(session.MainFrameWindowHandle));
            }
        }

        [Fact]
        public async Task ATabChangeHidesOneSessionAndShowsTheOther()
        {
            using (var shell = await Shell.Start())
            {
                var first = await shell.Open("R:1", Url);
                var second = await shell.Open("R:2", Url);

                // TabChanged hides R:1's window and shows R:2's; the X11 map state of the hidden
                // one reads 0.
                Assert.True(WellavexEnvironment.TabChanged("R:1", "R:2"));

                Shell.WaitFor(() => MapState(first.MainFrameWindowHandle) == 0, "the hidden window");
                Assert.NotEqual(0, MapState(second.MainFrameWindowHandle));
            }
        }

        [Fact]
        public async Task AShortcutFileOpensItsSessionInTheParent()
        {
            using (var shell = await Shell.Start())
            {
                // The file's System, User, Function and other sections give the system, user and
                // command that the session reports afterwards.
                string path = Path.Combine(Path.GetTempPath(), "test.sap");
                File.WriteAllText(path, "[System]\nSystem=XYZ\nHost=app.example\nClient=300\n[User]\nUser=MMAX\nLanguage=FR\n[Function]\nCommand=SE80\n");
                var session = new RecordingSession("R:1");

                Assert.True(await WellavexEnvironment.StartSapShortcut(path, shell.Form, session, shell.Parameters(Url, null)));

                Shell.WaitFor(() => session.Has("RequestEnded SE80"), "the shortcut's session");
                Assert.Equal("XYZ", session.CurrentSystemID);
                Assert.Equal("MMAX", session.CurrentUser);
                Assert.Equal(session.Wrapper.Handle, com.sap.nw.nwbc.util.win32.Native.GetParent(session.MainFrameWindowHandle));
                // Without a parent form the shortcut is refused.
                Assert.False(await WellavexEnvironment.StartSapShortcut(path, null, new RecordingSession("R:2"), shell.Parameters(Url, null)));
            }
        }

        /// <summary>
        /// Field order and types follow Xlib's XWindowAttributes, which XGetWindowAttributes fills
        /// by position, so mapState is read at the right offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct XWindowAttributes
        {
            public int x, y, width, height, borderWidth, depth;
            public IntPtr visual, root;
            public int windowClass, bitGravity, winGravity, backingStore;
            public IntPtr backingPlanes, backingPixel;
            public int saveUnder;
            public IntPtr colormap;
            public int mapInstalled, mapState;
            public IntPtr allEventMasks, yourEventMask, doNotPropagateMask;
            public int overrideRedirect;
            public IntPtr screen;
        }

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out XWindowAttributes attributes);
        [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// 0 for a window that is not shown.
        /// </summary>
        private static int MapState(IntPtr window)
        {
            // Each call opens and closes its own display connection; XOpenDisplay with a null name
            // uses the DISPLAY environment variable.
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XGetWindowAttributes(display, window, out var attributes);
            XCloseDisplay(display);
            return attributes.mapState;
        }
    }
}
