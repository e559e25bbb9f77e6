/*
 * Tests how WellavexEnvironment decides whether the native GUI can be used: whether an
 * installation is registered and recent enough, which URLs it can open, and whether the pipe
 * handshake succeeds. The installation checks run through Check in a separate AppDomain pointed at
 * a fresh, empty registry folder. That way the static state set by WellavexEnvironment.Create
 * starts anew for each check and is discarded when the domain unloads. The other two tests use the
 * current domain's environment and end it with DoShutdown or by killing the GUI process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.wellavex_com.api;
using Xunit;

namespace WellavexCom.Tests
{
    public class InstallationTests
    {
        /// <summary>
        /// Runs the installation check in a domain of its own, whose machine registry is an empty
        /// folder, optionally with an installation folder registered.
        /// </summary>
        public class Check : MarshalByRefObject
        {
            public string Usage(string registry, string installDir)
            {
                // MONO_REGISTRY_PATH points Mono's registry emulation at the given folder, so
                // LocalMachine below starts empty.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
                if (installDir != null)
                {
                    // The check looks for this registration; with installDir null nothing is
                    // written and the key stays absent.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(WellaVexUtil.InstallationKey))
                    {
                        key.SetValue(WellaVexUtil.InstallationValue, installDir);
                    }
                }
                // After Create, WinguiUsage holds the outcome, and " running" is appended when
                // IsWellavexRunning is true.
                WellavexEnvironment.Create(null, WellavexUrl.Theme.Corbu, 100, null, null, null, false);
                return WellavexEnvironment.INSTANCE.WinguiUsage + (WellavexEnvironment.IsWellavexRunning ? " running" : "");
            }
        }

        private static string UsageWith(Func<string, string> installDir)
        {
            // A unique temp folder per call keeps the registry contents of separate tests apart;
            // the new domain reuses the current setup so it can load this test assembly.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var domain = AppDomain.CreateDomain("check", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Check is a MarshalByRefObject, so CreateInstanceAndUnwrap returns a proxy and
                // Usage runs inside the new domain.
                var check = (Check)domain.CreateInstanceAndUnwrap(typeof(Check).Assembly.FullName, typeof(Check).FullName);
                return check.Usage(Path.Combine(folder, "registry"), installDir(folder));
            }
            finally
            {
                // The variable is cleared and the domain unloaded before the folder is deleted,
                // even when Usage throws.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                AppDomain.Unload(domain);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WithoutTheRegistrationTheGuiIsNotInstalled()
        {
            // With no folder registered, the usage is NotInstalled.
            Assert.Equal("NotInstalled", UsageWith(folder => null));
        }

        [Fact]
        public void AnInstallationBelowTheMinimumIsTooOld()
        {
            // The copied assembly, placed as sapfront.dll, has a file version below the required
            // minimum, so the usage is TooOld.
            Assert.Equal("TooOld", UsageWith(folder =>
            {
                // a file of version 6: NLog's
                File.Copy(typeof(NLog.LogManager).Assembly.Location, Path.Combine(folder, "sapfront.dll"));
                return folder;
            }));
        }

        [Fact]
        public void OnlyAUrlWithAServiceOrAnotherWayToTheServerOpensInTheNativeGui()
        {
            WellavexEnvironment.Create(Shell.StandIn, WellavexUrl.Theme.Corbu, 100, null, null, null, false);
            var environment = WellavexEnvironment.INSTANCE;
            const string noService = "https://h/sap/bc/gui/sap/its/webgui;~sysid=ABC?~transaction=VA01";

            // A URL with no service, connect string or login group, and no RFC details, fails with
            // MissingServiceParam; each of the next three URLs adds one of these, and
            // load-balancing RFC details also suffice.
            Assert.False(environment.CanBeOpenedInWinGui(new WellavexUrl(noService), null, true, out var problem));
            Assert.Equal(WellavexEnvironment.WinguiProblem.MissingServiceParam, problem);
            Assert.True(environment.CanBeOpenedInWinGui(new WellavexUrl(noService.Replace("ABC", "ABC;~service=3200")), null, false, out problem));
            Assert.True(environment.CanBeOpenedInWinGui(new WellavexUrl(noService.Replace("ABC", "ABC;~connectString=%2FH%2Fh")), null, false, out problem));
            Assert.True(environment.CanBeOpenedInWinGui(new WellavexUrl(noService.Replace("ABC", "ABC;~loginGroup=SPACE")), null, false, out problem));
            var balanced = new RfcDestinationDetails { LoadBalancing = true, SystemId = "ABC", LoadBalancingGroup = "SPACE" };
            Assert.True(environment.CanBeOpenedInWinGui(new WellavexUrl(noService), balanced, true, out problem));

            // Forcing the web GUI fallback makes even a URL with a service fail with
            // FallbackToWebguiForced; DoShutdown then ends this environment.
            environment.SetFallbackToWebgui();
            Assert.False(environment.CanBeOpenedInWinGui(new WellavexUrl(noService.Replace("ABC", "ABC;~service=3200")), null, false, out problem));
            Assert.Equal(WellavexEnvironment.WinguiProblem.FallbackToWebguiForced, problem);
            environment.DoShutdown("done");
        }

        [Fact]
        public void AGuiProgramWithTheWrongTokenFailsTheHandshake()
        {
            // The GUI program is set up to answer the handshake with a wrong token.
            var shell = Shell.Create("-token wrong");
            // not awaited: after a failed handshake, the start waits for its time-out
            _ = WellavexEnvironment.InitPipes();

            // A failed handshake shows as an OnPipesShutdown call with no OnPipeUpAndRunning, and
            // no Initialize command is sent.
            Shell.WaitFor(() => shell.Calls.Any(c => c.StartsWith("OnPipesShutdown")), "the failed handshake");
            Assert.DoesNotContain("OnPipeUpAndRunning", shell.Calls);
            // The process is killed and awaited here because the start task is still waiting for
            // its time-out.
            WellavexEnvironment.WellavexProcess.Kill();
            WellavexEnvironment.WellavexProcess.WaitForExit();
            Assert.DoesNotContain(shell.Commands, c => c.StartsWith("Initialize"));
            shell.Dispose();
        }
    }
}
