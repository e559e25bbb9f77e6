/*
 * These xunit tests drive a live environment through Shell and check what RecordingSession
 * instances record. Shell.Start launches the GUI program and its pipes, and Shell.Open creates a
 * session in the form and waits until its first request has ended. The tests then send commands
 * through WellavexEnvironment's static methods by session id. Shell.WaitFor polls until the
 * asynchronously delivered events appear as entries, and properties such as State, IsModal or
 * DebuggerState are then read. The last three tests check WellavexWrapper sizing, two with a
 * started session and one with bare wrappers.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.wellavex_com.api;
using Xunit;

namespace WellavexCom.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Every test starts from this URL. The assertions expect values that appear in it: system
        /// id ABC, client 100 and transaction VA01.
        /// </summary>
        private const string Url = "https://web.example/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200?~transaction=VA01&sap-client=100&sap-language=EN";

        /// <summary>
        /// Builds a URL for another transaction by cloning Url. The tests expect the request for
        /// the clone to end in the given transaction, for example To("SE80") ending as
        /// "RequestEnded SE80".
        /// </summary>
        private static WellavexUrl To(string transaction) => new WellavexUrl(Url).Clone(transaction);

        [Fact]
        public async Task NavigatingStartsTheTransaction()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("S:1", Url);

                Assert.True(WellavexEnvironment.NavigateTo("S:1", To("SE80")));

                // NavigateTo only returns whether the command was accepted, so the test waits for
                // the request's end before it reads the session's current properties.
                Shell.WaitFor(() => session.Has("RequestEnded SE80"), "SE80");
                Assert.Equal("Transaction SE80", session.CurrentTitle);
                Assert.Equal("SAPMSE80", session.CurrentProgram);
                Assert.Equal(100, session.CurrentScreenNo);
                Assert.Equal("web", session.CurrentHost);
                // The expected prefix combines the URL's system id, session number 1 and client
                // 100.
                Assert.Equal("ABC(1)/100", session.CurrentTitlePrefix);
                Assert.Equal(1, session.SessionNumber);
                Assert.Equal(3600, session.AutoLogOutTime);
                Assert.False(session.IsModal);
                Assert.False(session.IsLoginScreen);
                // An id that is not in the session list makes NavigateTo return false rather than
                // throw.
                Assert.False(WellavexEnvironment.NavigateTo("unknown", To("SE80")));
            }
        }

        [Fact]
        public async Task ASessionStillStartingIsNavigatedOrDestroyedOnceCreated()
        {
            using (var shell = await Shell.Start())
            {
                var first = await shell.Open("S:1", Url);
                // While S:1's request end blocks the event thread, the creation events for S:2 and
                // S:3 cannot arrive, so both sessions stay in their starting state while the
                // commands below still go out.
                first.HoldEventThread(new WellavexUrl(Url));

                var navigated = new RecordingSession("S:2");
                var destroyed = new RecordingSession("S:3");
                // The tag is null, so these sessions are created without the wait that Open adds.
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, shell.Form), navigated, null);
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, shell.Form), destroyed, null);
                Assert.True(WellavexEnvironment.NavigateTo("S:2", To("SU01")));
                // A navigation to a session that is still starting is stored as a state and
                // carried out once the session exists.
                Assert.Equal(WellavexSession.StateT.RestartWhenCreated, navigated.State);
                WellavexEnvironment.DestroySession("S:3");
                Assert.Equal(WellavexSession.StateT.StartingAndSoonDestroyed, destroyed.State);
                // Releasing the gate lets the queued creation events through, and the restart and
                // the destroy follow from the stored states.
                first.ReleaseEventThread();

                Shell.WaitFor(() => navigated.Has("RequestEnded SU01"), "the restart");
                Shell.WaitFor(() => destroyed.Has("SessionDestroyed"), "the destroy");
                Assert.Equal(WellavexSession.StateT.Destroyed, destroyed.State);
            }
        }

        [Fact]
        public async Task StoppingEndsTheRunningRequest()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("S:1", Url);
                WellavexEnvironment.NavigateTo("S:1", To("WAIT"));
                // Entries accumulate over the session's life, so the count includes requests
                // recorded before WAIT. A plain Has check would already be true from those earlier
                // entries.
                Shell.WaitFor(() => session.Events.Count(e => e == "RequestStarted") == 3, "the long request");
                Assert.True(session.IsBusy);
                Assert.Equal("WAIT", session.GetSessionInfos().Transaction);

                Assert.True(WellavexEnvironment.StopTransaction("S:1"));

                // A second "RequestEnded S000" shows that the stop ended the WAIT request and went
                // back to the start screen.
                Shell.WaitFor(() => session.Events.Count(e => e == "RequestEnded S000") == 2, "the stop");
                var infos = session.GetSessionInfos();
                Assert.False(infos.IsBusy);
                Assert.Equal("S000", infos.Transaction);
                Assert.Equal("ABC", infos.SystemId);
                Assert.Equal("JDOE", infos.User);
            }
        }

        [Fact]
        public async Task OkCodesReachTheGuiAndTheDebuggerIsDetected()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("S:1", Url);

                Assert.True(WellavexEnvironment.SendOkCode("S:1", "/nse16"));
                Shell.WaitFor(() => session.Has("RequestEnded SE16"), "the OK code's transaction");
                // Sending an OK code is also expected to report the user as active.
                Assert.Contains("UserIsActive", session.Events);

                WellavexEnvironment.SendOkCode("S:1", "/h");
                // The state changes as soon as "/h" is sent, before any event arrives. Attached is
                // reached only later, through an event.
                Assert.Equal(SessionDebuggerState.OkCodeStarted, session.DebuggerState);
                Shell.WaitFor(() => session.DebuggerState == SessionDebuggerState.Attached, "the debugger");
                Assert.Equal("SY", session.CurrentSessionMessage.MessageId);

                WellavexEnvironment.SendOkCode("S:1", "/nva02");
                Shell.WaitFor(() => session.Has("RequestEnded VA02"), "the next request");
                // The next completed request resets the debugger state to None.
                Assert.Equal(SessionDebuggerState.None, session.DebuggerState);

                WellavexEnvironment.SendOkCode("S:1", "/tabout");
                // Record appends the event's "forward" value, so the expected entry includes it.
                Shell.WaitFor(() => session.Has("TabOut 1"), "TabOut");
            }
        }

        [Fact]
        public async Task KeysReachTheGuiAndBackKeysLeaveTheTransaction()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("S:1", Url);
                WellavexEnvironment.NavigateTo("S:1", To("POPUP"));
                Shell.WaitFor(() => session.IsModal, "the popup");
                // While a popup is open, the session exposes the popup's window handle.
                Assert.NotEqual(IntPtr.Zero, session.HwndModal);

                Assert.True(WellavexEnvironment.SendFkey("S:1", new uint[] { 12 }));
                // SetForegroundWindow is awaited first, and the F12 and modal entries are then
                // expected to be there already.
                Shell.WaitFor(() => session.Has("SetForegroundWindow"), "the popup to close");
                Assert.Contains("FKeySent 12", session.Events);
                Assert.Contains("ModalDeActivated", session.Events);
                Shell.WaitFor(() => !session.IsModal, "the screen under the popup");
                // Closing the popup returns to the screen of the URL's own transaction.
                Assert.Equal("VA01", session.CurrentTransaction);

                Assert.True(WellavexEnvironment.SendBackKeys("S:1"));
                // SendBackKeys sets BackKeysSent synchronously, before any event arrives.
                Assert.Equal(WellavexSession.StateT.BackKeysSent, session.State);
                Shell.WaitFor(() => session.Events.Count(e => e == "RequestEnded S000") == 2, "the start screen again");
                Shell.WaitFor(() => session.Has("BackKeysEnded"), "the end of the back keys");
                // Back keys arrive as F15 presses.
                Assert.Contains("FKeySent 15", session.Events);
                Assert.False(WellavexEnvironment.SendBackKeys("unknown"));
            }
        }

        [Fact]
        public async Task ADestroyedSessionClosesAndItsWrapperGoes()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("S:1", Url);
                var wrapper = session.Wrapper;
                // The SessionId object is attached by the caller, and GetSessionIdFromList looks
                // it up by session id.
                session.SessionIdObject = new SessionId();
                Assert.Same(session.SessionIdObject, WellavexEnvironment.GetSessionIdFromList("S:1"));

                WellavexEnvironment.DestroySession("S:1");

                Shell.WaitFor(() => session.Has("SessionDestroyed"), "SessionDestroyed");
                Assert.Equal(WellavexSession.StateT.Destroyed, session.State);
                // An OK code for a destroyed id is sent only to show that it adds no wrapper
                // calls.
                WellavexEnvironment.SendOkCode("S:1", "/nse16");
                // Calls keeps arrival order, so this checks that the wrapper is hidden before it
                // is disposed. CreateWrapper is excluded because it also ends in "Wrapper".
                Assert.Equal(new[] { "HideWrapper", "DisposeWrapper" }, shell.Calls.Where(c => c.EndsWith("Wrapper") && c != "CreateWrapper"));
                Assert.True(wrapper.IsDisposed);
                Assert.Null(WellavexEnvironment.GetSessionIdFromList("S:1"));
            }
        }

        [Fact]
        public async Task ARemovedSessionGetsNoMoreEvents()
        {
            using (var shell = await Shell.Start())
            {
                var removed = await shell.Open("S:1", Url);
                var other = await shell.Open("S:2", Url);

                // S:1 is removed from the list but never destroyed, so it is only cut off from
                // events.
                WellavexEnvironment.RemoveSessionFromSessionList("S:1");
                WellavexEnvironment.NavigateTo("S:1", To("SE11"));
                WellavexEnvironment.NavigateTo("S:2", To("SE11"));

                // Both navigations were sent before this wait, so S:2's end gives S:1's request
                // time to report had it still been delivered.
                Shell.WaitFor(() => other.Has("RequestEnded SE11"), "the other session");
                Assert.DoesNotContain("RequestEnded SE11", removed.Events);
            }
        }

        /// <summary>
        /// A wrapper with a visible status bar of 20 units that sets the container flag through its
        /// constructor.
        /// </summary>
        private class StatusBarWrapper : WellavexWrapper
        {
            public StatusBarWrapper(Size size, bool container) : base(size)
            {
                IsStatusBarVisible = true;
                StatusBarHeight = 20;
                _isContainerControl = container;
            }
        }

        [Fact]
        public async Task TheWrapperKeepsTheGuiWindowSizedToItself()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("S:1", Url);
                var child = session.MainFrameWindowHandle;
                bool resized = false;
                session.Wrapper.Resize += (sender, e) => resized = true;

                // Setting Size must raise Resize and also move the GUI main frame window to the
                // new size.
                session.Wrapper.Size = new Size(500, 300);

                Assert.True(resized);
                Assert.Equal(500, Native.GetWindowRect(child).Width);
                Assert.Equal(300, Native.GetWindowRect(child).Height);
            }
        }

        [Fact]
        public async Task AChildThatLeavesRoomForTheStatusBarIsNotResized()
        {
            using (var shell = await Shell.Start())
            {
                // Open calls CreateWrapper, which uses this factory, so the session gets a
                // StatusBarWrapper that is not a container.
                shell.WrapperFor = size => new StatusBarWrapper(size, false);
                var session = await shell.Open("S:1", Url);
                var child = session.MainFrameWindowHandle;
                var wrapper = session.Wrapper;
                // The 20-unit status bar height is converted to device pixels before it is
                // compared with window pixel sizes.
                int statusBar = wrapper.ToDevicePixels(20);
                Native.SetWindowPos(child, IntPtr.Zero, 0, 0, wrapper.Width, wrapper.Height - statusBar, 0);

                // A child that is the wrapper's height minus the status bar already fits, so
                // ResizeChildren leaves its height as it is.
                wrapper.ResizeChildren();
                Assert.Equal(wrapper.Height - statusBar, Native.GetWindowRect(child).Height);

                wrapper.Width += 10;
                // A real size change still resizes the child to the wrapper's full client area,
                // status bar included.
                Assert.Equal(wrapper.Height, Native.GetWindowRect(child).Height);
                Assert.Equal(wrapper.Width, Native.GetWindowRect(child).Width);
            }
        }

        [Fact]
        public void AContainerPassesTheResizingLoopToItsWrappers()
        {
            // No Shell or session is needed here; only the control tree of two wrappers is
            // involved.
            using (var container = new StatusBarWrapper(new Size(100, 100), true))
            using (var inner = new WellavexWrapper(new Size(50, 50)))
            {
                container.Controls.Add(inner);
                // Setting the flag on a container wrapper passes it down to the wrappers among its
                // child controls.
                container.InResizingLoop = true;
                Assert.True(inner.InResizingLoop);
                container.InResizingLoop = false;
                Assert.False(inner.InResizingLoop);
            }
        }
    }
}
