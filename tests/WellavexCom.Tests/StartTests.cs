/*
 * Exercises the GUI program end to end through WellavexEnvironment. Each asynchronous test starts
 * the program with Shell.Start, opens sessions through shell.Open or
 * WellavexEnvironment.CreateSession with a RecordingSession, and then checks the recorded event
 * strings, shell.Calls and the window parents. Callbacks can arrive after the awaited call
 * returns, so asserts on them are preceded by a Shell.WaitFor poll. Tests that expect a single
 * shutdown report sleep briefly after the first one, so that a duplicate would have time to show
 * up. The workplace-mode test works only on the process environment variable WELLAVEX_INPLACE.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.wellavex_com.api;
using Xunit;

namespace WellavexCom.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Webgui URL shared by the session tests; its ~sysid, sap-client and sap-language values
        /// (ABC, 100, EN) are the ones the inplace test later expects back from the session.
        /// </summary>
        private const string Url = "https://web.example/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200?~transaction=VA01&sap-client=100&sap-language=EN";

        [Fact]
        public async Task TheGuiProgramStartsAndReportsItsVersions()
        {
            using (var shell = await Shell.Start())
            {
                Assert.Equal(WellavexEnvironment.WinguiProblem.Ok, WellavexEnvironment.INSTANCE.WinguiUsage);
                Assert.True(WellavexEnvironment.IsWinguiInstalled);
                Assert.Equal("7700.0.1.0", WellavexEnvironment.WellaVexVersion);
                Assert.True(WellavexEnvironment.IsWellavexRunning);
                // The pipe callback can arrive after Start returns, so the protocol and product
                // versions are read only once OnPipeUpAndRunning has been recorded.
                Shell.WaitFor(() => shell.Calls.Contains("OnPipeUpAndRunning"), "OnPipeUpAndRunning");
                Assert.Equal(31, shell.ProtocolVersion);
                Assert.Equal(810, shell.ProductVersion);
            }
        }

        [Fact]
        public void TheWorkplaceModeIsSetOnlyWhenMarked()
        {
            // Clearing the variable first keeps the check independent of what earlier tests or the
            // machine set; without the mark, the fallback must leave it unset.
            Environment.SetEnvironmentVariable("WELLAVEX_INPLACE", null);
            WellavexEnvironment.ActivateWorkplaceModeFallback();
            Assert.Null(Environment.GetEnvironmentVariable("WELLAVEX_INPLACE"));

            // After marking, the same fallback call is expected to set the variable to "1".
            WellavexEnvironment.MarkToSetWorkplaceMode();
            WellavexEnvironment.ActivateWorkplaceModeFallback();
            Assert.Equal("1", Environment.GetEnvironmentVariable("WELLAVEX_INPLACE"));
        }

        [Fact]
        public async Task AnInplaceSessionOpensItsWindowInItsWrapper()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("ABC:1", Url);
                Assert.Contains("SessionCreated ABC:1", session.Events);
                Assert.Equal(WellavexSession.StateT.SessionCreated, session.State);
                Assert.Contains("CreateWrapper", shell.Calls);
                // The wrapper window must be the parent of the main frame, and the wrapper must
                // hold that same frame handle, so the embedding is checked from both sides.
                Assert.Equal(session.Wrapper.Handle, Native.GetParent(session.MainFrameWindowHandle));
                Assert.Equal(session.MainFrameWindowHandle, session.Wrapper.WellaVexHandle);
                Assert.Equal("ABC", session.CurrentSystemID);
                Assert.Equal("100", session.CurrentClient);
                Assert.Equal("JDOE", session.CurrentUser);
                Assert.Equal("EN", session.CurrentLanguage);
            }
        }

        [Fact]
        public async Task AnExternalSessionOpensATopLevelWindow()
        {
            using (var shell = await Shell.Start())
            {
                var session = new RecordingSession("ABC:2");
                // Unlike shell.Open, this calls CreateSession directly with a fresh
                // RecordingSession, and the asserts below expect no wrapper and a main frame
                // without a parent, that is, a top-level window.
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, null), session, null);

                Shell.WaitFor(() => session.Has("SessionCreated ABC:2"), "the external session");
                Assert.Null(session.Wrapper);
                Assert.NotEqual(IntPtr.Zero, session.MainFrameWindowHandle);
                Assert.Equal(IntPtr.Zero, Native.GetParent(session.MainFrameWindowHandle));
            }
        }

        [Fact]
        public async Task DoShutdownEndsTheGuiProgramAndTellsTheSessions()
        {
            // Not wrapped in using: DoShutdown ends the program itself, and shell.Dispose runs
            // only after the checks.
            var shell = await Shell.Start();
            var session = await shell.Open("ABC:3", Url);
            var process = WellavexEnvironment.WellavexProcess;

            WellavexEnvironment.INSTANCE.DoShutdown("closing");

            // The wait is bounded at ten seconds, so a program that does not exit fails the test
            // instead of hanging it.
            Assert.True(process.WaitForExit(10000));
            Assert.Contains("Shutdown closing", session.Events);
            // A shutdown requested through DoShutdown clears INSTANCE and reaches sessions as
            // "Shutdown" with the given reason, but it must not raise OnPipesShutdown on the
            // shell.
            Assert.Null(WellavexEnvironment.INSTANCE);
            Assert.DoesNotContain(shell.Calls, c => c.StartsWith("OnPipesShutdown"));
            shell.Dispose();
        }

        [Fact]
        public async Task AGuiProgramThatEndsByItselfIsReportedOnce()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("ABC:4", Url);

                // The ok code goes to the session, so the GUI program ends on its own rather than
                // through DoShutdown.
                WellavexEnvironment.SendOkCode("ABC:4", "/nex");

                Shell.WaitFor(() => shell.Calls.Any(c => c.StartsWith("OnPipesShutdown")), "OnPipesShutdown");
                Assert.True(WellavexEnvironment.WellavexProcess.WaitForExit(10000));
                // The pause gives a second OnPipesShutdown a chance to arrive before Assert.Single
                // checks that exactly one was recorded.
                System.Threading.Thread.Sleep(200);
                Assert.Single(shell.Calls, c => c.StartsWith("OnPipesShutdown"));
            }
        }

        [Fact]
        public async Task AKilledGuiProgramIsReportedOnce()
        {
            using (var shell = await Shell.Start())
            {
                // Killing the process from outside must also produce exactly one OnPipesShutdown,
                // as a normal exit does.
                WellavexEnvironment.WellavexProcess.Kill();

                Shell.WaitFor(() => shell.Calls.Any(c => c.StartsWith("OnPipesShutdown")), "OnPipesShutdown");
                System.Threading.Thread.Sleep(200);
                Assert.Single(shell.Calls, c => c.StartsWith("OnPipesShutdown"));
            }
        }

        [Fact]
        public async Task ASessionWhoseConnectionFailsIsReportedAsFailed()
        {
            using (var shell = await Shell.Start())
            {
                var session = new RecordingSession("ABC:5");
                // This legacy URL has an empty host before the port; the session is expected to
                // record SessionCreatedFailed with the error code and to end in
                // SessionCreationFailed.
                await WellavexEnvironment.CreateSession(shell.Parameters("wellavex://:3200/ABC/VA01", null), session, null);

                Shell.WaitFor(() => session.Has("SessionCreatedFailed -2147467259"), "the failed session");
                Assert.Equal(WellavexSession.StateT.SessionCreationFailed, session.State);
            }
        }
    }
}
