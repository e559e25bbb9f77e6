/*
 * Holds one process-wide environment object that decides whether sessions can run in the local
 * Wellavex desktop program (Wingui) or must fall back to Webgui, and forwards session commands to
 * SessionManager. Create builds the instance. Its constructor resolves the server executable and
 * runs the Wingui checks once. Only when those checks end in WinguiProblem.Ok does it write a
 * per-user registry value and create SessionManager. Nearly every static member checks
 * SessionManager.INSTANCE for null first and otherwise returns false, null or a default. A second
 * group starts the data extractor lazily and reads field values grouped by field id, and
 * DoShutdown or OnShutdown exit the extractor, forward the shutdown and clear the singleton.
 */
namespace com.sap.nw.nwbc.wellavex_com.api
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Forms;
    using com.sap.nw.nwbc.model.runtime;
    using com.sap.nw.nwbc.wellavex_com.implementation;
    using com.sap.nw.nwbc.util;
    using com.sap.nw.nwbc.util.config;
    using com.sap.nw.nwbc.util.exctractor;
    using com.sap.nw.nwbc.util.trace;
    using com.sap.nw.nwbc.util.trace.ambit;

    /// <summary>
    /// Singleton class which can be used to access SAP GUI related functions and data.
    /// Uses NetWeaver Production Assistant specific extensions of SAP Scripting Engine - see NWNCWebGUI-1086
    /// </summary>
    ///
    // ReSharper disable InconsistentNaming // messaging with SAPGUIs need strires with that names
    // ReSharper disable UnusedMember.Global // used by other assemblies
    // ReSharper disable UnusedMethodReturnValue.Global // used by other assemblies
    // ReSharper disable MemberCanBeMadeStatic.Local // while restructuring code static members are not possible now
    public class WellavexEnvironment
    {
        /// <summary>
        /// Set only by Create and cleared by DoShutdown and OnShutdown, so INSTANCE is null before
        /// Create and after either shutdown. Each Create replaces the previous object without
        /// shutting it down.
        /// </summary>
        private static WellavexEnvironment _instance;
        /// <summary>
        /// Resolved executable path handed to SessionManager.Create. When the caller passes an
        /// empty value it is taken from WellavexServerExePath instead, and that may itself be null.
        /// </summary>
        private readonly string _strWellavexExe;

        public const int MinWellavexVersion = 7300;
        public const int MinWellavexPatchlevel = 0;

        /// <summary>
        /// Threshold compared against the major version from WellaVexUtil.GetWellaVexVersion in
        /// IsWellavex7400Installed.
        /// </summary>
        private const int Wellavex7400Version = 7400;

        /// <summary>
        /// Starts as NotDetermined so that InitializeWingui runs its checks once. After that it
        /// changes only through SetFallbackToWebgui, and CanBeOpenedInWinGui reads it as its first
        /// gate.
        /// </summary>
        private WinguiProblem _winguiUsage = WinguiProblem.NotDetermined;

        /// <summary>
        /// Static flag shared by every instance. MarkToSetWorkplaceMode sets it, and
        /// ActivateWorkplaceModeFallback clears it once it has set the environment variable.
        /// </summary>
        private static bool _needToSetWorkplaceMode;

        /// <summary>
        /// Implements accessor for <tt>INSTANCE</tt>.
        /// </summary>
        /// <returns>value of <tt>INSTANCE</tt>.</returns>
        public static WellavexEnvironment INSTANCE => _instance;

        /// <summary>
        /// Exposes WELLAVEX properties that require us to use the SAP scripting engine.
        /// </summary>
        public static GetCurrentAccSetting CurrentAccSettings { get; set; }

        /// <summary>
        /// Exposes WELLAVEX configuration that is read from the local machine and user's profile in the registry.
        /// </summary>
        public static GetWellavexAppearance CurrentWellavexAppearance { get; set; }

        /// <summary>
        /// Caches the result of the path lookup for the lifetime of the process. Uninitialized (-1)
        /// marks "not yet checked", so a False result is cached too and is not recomputed.
        /// </summary>
        private static BoolTriState _sIsWinguiInstalled = BoolTriState.Uninitialized;

        /// <summary>
        /// Returns <tt>true</tt> if wingui specific executable exist in WellaVex subfolder.
        /// </summary>
        /// <returns><tt>true</tt> iff WellaVex subfolder contains wingui specific executable.</returns>
        public static bool IsWinguiInstalled
        {
            get
            {
                // The first read resolves WellavexServerExePath from the machine environment or
                // the install folder. Later changes to either are not seen, because the answer is
                // stored.
                if (_sIsWinguiInstalled == BoolTriState.Uninitialized)
                {
                    string strWinguiPath = WellavexServerExePath;
                    _sIsWinguiInstalled = strWinguiPath.IsSet() ? BoolTriState.True : BoolTriState.False;
                }
                return _sIsWinguiInstalled == BoolTriState.True;
            }
        }

        public static bool IsWellavex7400Installed
        {
            get
            {
                // Only the major part is used; the second out value is discarded. A reported major
                // of 7300 gives false, and 7400 or higher gives true.
                WellaVexUtil.GetWellaVexVersion(out int nMajor, out _);
                return nMajor >= Wellavex7400Version;
            }
        }

        /// <summary>
        /// Gets and sets whether the wellavex instances running in our session should be DPI aware (true) or not (false).
        /// </summary>
        public bool IsWellaVexDpiAware { get; set; } = false;

        /// <summary>
        /// Each call builds a new environment and replaces INSTANCE. The constructor runs the
        /// Wingui checks and may create SessionManager, so this must be called before the static
        /// forwarding members, which otherwise find no session manager and return defaults.
        /// </summary>
        public static void Create(
            string strWellavexExe,
            WellavexUrl.Theme theme,
            double fontSize,
            IWellavexSessionService sessionService,
            IPipeListener pipeListener,
            IWellaVexLogonDialogListener dialogListener,
            bool allowDataExtraction)
        {
            _instance = new WellavexEnvironment(strWellavexExe, theme, fontSize, sessionService, pipeListener, dialogListener, allowDataExtraction);
        }

        /// <summary>
        /// The constructor overwrites this with the caller's flag. InitExtractorPlugin reads it
        /// before doing anything else.
        /// </summary>
        private bool _allowDataExtraction = true;

        private WellavexEnvironment(
            string strWellavexExe,
            WellavexUrl.Theme theme,
            double fontSize,
            IWellavexSessionService sessionService,
            IPipeListener pipeListener,
            IWellaVexLogonDialogListener dialogListener,
            bool allowDataExtraction)
        {
            _strWellavexExe = strWellavexExe;
            _allowDataExtraction = allowDataExtraction;

            // An empty or unset path falls back to the server path from the machine environment
            // variable or the install folder.
            if (!_strWellavexExe.IsSet())
            {
                _strWellavexExe = WellavexServerExePath;
            }

            // Must run before the check below. It moves _winguiUsage from NotDetermined to Ok or
            // to a problem state, and SessionManager is created only for Ok.
            InitializeWingui();

            if (WinguiUsage == WinguiProblem.Ok)
            {
                // Silent mode in 7.30 (downloaded from Service Market Place) will not accept
                // RFC destinations. Set special registry key value as a workaround.
                // 7.40 will prompt for RFC destinations if exe name does not match password
                // file but assignment to %OSSHOME% or %OSSKEY% matches.
                Registry registry = new Registry(Microsoft.Win32.Registry.CurrentUser, true, null);
                // The key is named after the executable file name without its extension, so an
                // executable named x.exe writes under a key ending in Applications\x.
                registry.SetString($"SOFTWARE\\SAP\\General\\Applications\\{Path.GetFileNameWithoutExtension(_strWellavexExe)}", "Enjoy", "On");

                // Reached only on Ok. When the checks fail, SessionManager is not created here,
                // and the static forwarders below then depend on whether SessionManager.INSTANCE
                // exists at all.
                SessionManager.Create(sessionService, pipeListener, dialogListener, theme, fontSize, _strWellavexExe);
            }
        }

        private static bool IsCompleteWinguiUrl(WellavexUrl url)
        {
            // A URL counts as complete for Wingui only when its Service value is set. No other URL
            // field is checked here.
            return url.Service.IsSet();
        }

        /// <summary>
        /// Returns <tt>true</tt> if Wingui can be used for given URL.
        /// If <tt>false</tt> <tt>sgGui</tt> has <tt>ProprietaryWellavex</tt> parameters maintained to allow fallback to WebGUI rendering.
        /// </summary>
        /// <param name="sgUrl">URL to open.</param>
        /// <param name="rfcDestinationDetails">Needed to identify load balanced or not running on message server destination</param>
        /// <param name="trace">If <tt>true</tt> perform trace; maybe slows down logon processing in WebGUI rendering.</param>
        /// <param name="errorCode">set to reason if result is <tt>false</tt>.</param>
        /// <returns><tt>true</tt> iff Wingui is the preferred endpoint.</returns>
        public bool CanBeOpenedInWinGui(WellavexUrl sgUrl, RfcDestinationDetails rfcDestinationDetails, bool trace, out WinguiProblem errorCode)
        {
            // trouble accumulates across the checks below, and later checks can clear it again, so
            // the order of the three if-blocks decides the result.
            var trouble = false;
            // errorCode starts as the environment-wide state, so a caller gets TooOld,
            // NotInstalled or FallbackToWebguiForced whenever that state blocks Wingui.
            errorCode = _winguiUsage;
            if (_winguiUsage != WinguiProblem.Ok)
            {
                if (trace)
                {
                    Log<Ambits.WellaVex>.Debug("Fallback to Webgui forced (maybe OSS connection or Wingui too old, not installed)\n");
                }

                trouble = true;
            }
            else if (!IsCompleteWinguiUrl(sgUrl))
            {
                // A connect string is enough on its own. The method returns true here, skips the
                // load-balancing checks and leaves errorCode at Ok.
                if (sgUrl.ConnectString.IsSet())
                {
                    Log<Ambits.WellaVex>.Verbose("No service parameter in URL, but ~connectString is maintained and therefore starting WinGUI is allowed");
                    return true;
                }

                // check for load balancing logon group
                if (rfcDestinationDetails == null || !(rfcDestinationDetails.LoadBalancing || sgUrl.LoginGroup.IsSet()))
                {
                    // Reached when there are no RFC details, or when the destination is not load
                    // balanced and the URL has no logon group. For example, non-null details with
                    // LoadBalancing true pass this check even without a system id, so trouble
                    // stays false and the method returns true.
                    errorCode = WinguiProblem.MissingServiceParam;
                    if (trace)
                    {
                        Log<Ambits.WellaVex>.Debug("URL is not complete to start Wingui (~service missing) => using Webgui as fallback:\n", sgUrl);
                        Log<Ambits.WellaVex>.Debug("=> https://notes.example/support/notes/1638715\n");
                    }

                    trouble = true;
                }

                // check if rfcDestinationDetails are load balancing and has messageserver (systemid) and login-group (loadBalancingGroup)
                if (rfcDestinationDetails != null
                    && rfcDestinationDetails.LoadBalancing
                    && rfcDestinationDetails.SystemId.IsSet()
                    && rfcDestinationDetails.LoadBalancingGroup.IsSet())
                {
                    // we know these things, so we don't need service parameter
                    // give a hint in the trace that bypassing is activated
                    Log<Ambits.WellaVex>.Verbose("WinGuiUrl is not complete, but load balancing is activated for rfcDestination with system ID and logon group");
                    // These lines only write the destination fields to the log. They run whether
                    // or not trace is true, because only the block above is gated by it.
                    Log<Ambits.WellaVex>.Verbose($"   RFC Destination: {rfcDestinationDetails.RfcDestination}");
                    Log<Ambits.WellaVex>.Verbose($"   RFC Description: {rfcDestinationDetails.RfcDescription}");
                    Log<Ambits.WellaVex>.Verbose($"   System ID: {rfcDestinationDetails.SystemId}");
                    Log<Ambits.WellaVex>.Verbose($"   Logon Group: {rfcDestinationDetails.LoadBalancingGroup}");
                    Log<Ambits.WellaVex>.Verbose($"   SNC activated: {rfcDestinationDetails.IsSnc}");

                    // bypassing service parameter requirement here
                    trouble = false;
                }

                // check webgui attributes for load balancing as a fallback
                // this is required for ABAP only providers
                if (rfcDestinationDetails == null && sgUrl.LoginGroup.IsSet())
                {
                    // we know these things, so we don't need service parameter
                    // give a hint in the trace that bypassing is activated
                    Log.Verbose("WinGuiUrl is not complete, but load balancing is activated via webgui URL parameters");
                    // Covers the case where the first check failed because rfcDestinationDetails
                    // is null. A logon group on the URL alone clears trouble again, so null
                    // details plus a logon group return true while errorCode keeps
                    // MissingServiceParam. These lines use the untyped Log and ignore the trace
                    // flag.
                    Log.Verbose($"   System ID: {sgUrl.SystemId}");
                    Log.Verbose($"   Logon Group: {sgUrl.LoginGroup}");
                    Log.Verbose($"   SNC activated: {sgUrl.SncName.IsSet()}");

                    // bypassing service parameter requirement here
                    trouble = false;
                }

            }

            // trouble is true only when the environment state is not Ok, or when the service is
            // missing and no bypass above applied.
            return !trouble;
        }

        /// <summary>
        /// False when SessionManager was never created, which happens whenever the Wingui checks
        /// did not end in Ok.
        /// </summary>
        public static bool IsWellavexRunning => SessionManager.INSTANCE != null && SessionManager.INSTANCE.IsWellavexRunning;

        // Is null if SessionManager is not created, due to problems with Wingui
        public static Process WellavexProcess => SessionManager.INSTANCE?.WellavexProcess;

        public WinguiProblem WinguiUsage => _winguiUsage;

        /// <summary>
        /// Only NotDetermined and Ok are overwritten, so a more specific reason such as TooOld or
        /// NotInstalled stays in place. SessionManager is not torn down; the change only makes
        /// later CanBeOpenedInWinGui calls return false.
        /// </summary>
        public void SetFallbackToWebgui()
        {
            if (_winguiUsage == WinguiProblem.NotDetermined
               || _winguiUsage == WinguiProblem.Ok)
            {
                _winguiUsage = WinguiProblem.FallbackToWebguiForced;
            }
        }

        private void InitializeWingui()
        {
            // The guard means the checks run once per object. A new object from Create starts
            // again at NotDetermined.
            if (_winguiUsage != WinguiProblem.NotDetermined)
            {
                return;
            }

            // Optimistic starting value: each later check either leaves Ok in place or replaces it
            // with a reason.
            _winguiUsage = WinguiProblem.Ok; // in the following checks we can find reasons to switch back to Webgui

            // use webgui if version is < 7.30 since scripting is not supported
            if (!WellaVexUtil.IsRequiredWellavexVersionInstalled)
            {
                // Tells a too-old install apart from no install by whether the server executable
                // path resolves. A resolvable path with an insufficient version gives TooOld, and
                // no path gives NotInstalled.
                _winguiUsage = IsWinguiInstalled ? WinguiProblem.TooOld : WinguiProblem.NotInstalled;
            }


            if (_winguiUsage == WinguiProblem.Ok)
            {
                // Sets process-level variables, so they affect this process and processes it
                // starts afterwards, not ones already running.
                Environment.SetEnvironmentVariable("wellavex.NoWSPopupInDynpModals", "1");

                // The spy variable is set only when the configuration entry reads true. Otherwise
                // any existing value in the environment is left as it is.
                if (ConfigManager.Instance.ReadValue<bool>(ConfigEntry.Wellavex_MessageSpyEnv))
                {
                    Environment.SetEnvironmentVariable("WELLAVEX_MESSAGE_SPY", "1");
                }
            }
        }

        /// <summary>
        /// Returns false at once when there is no SessionManager; otherwise it awaits
        /// SessionManager's own result.
        /// </summary>
        public static async Task<bool> InitPipes()
        {
            if (SessionManager.INSTANCE != null)
            {
                return await SessionManager.INSTANCE.InitPipes();
            }

            return false;
        }

        /// <summary>
        /// Does nothing when SessionManager is missing, so the caller cannot tell a skipped session
        /// from a created one by this call alone.
        /// </summary>
        public static async Task CreateSession(IWellaVexSessionParameters parameters, WellavexSession session, object tag)
        {
            if (SessionManager.INSTANCE != null)
            {
                await SessionManager.INSTANCE.CreateSession(parameters, session, tag);
            }
        }

        /// <summary>
        /// Navigates in WELLAVEX session
        /// </summary>
        /// <param name="sessionId">Id of WELLAVEX session</param>
        /// <param name="url">All url what requires for open transaction in WELLAVEX</param>
        /// <returns>If navigation started return <code>true</code> otherwise <code>false</code></returns>
        public static bool NavigateTo(string sessionId, WellavexUrl url)
        {
            // && short-circuits, so false means either that there is no SessionManager or that
            // navigation did not start.
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.NavigateTo(sessionId, url);
        }

        public static bool StopTransaction(string sessionId)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.StopTransaction(sessionId);
        }

        public static void OpenScriptRecordingDialog(string sessionId)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.OpenScriptingRecordingDialog(sessionId);
            }
        }

        public static void ChangeInsertMode(string sessionId, bool insert)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.ChangeInsertMode(sessionId, insert);
            }
        }

        public static void KeepAlive(string sessionId)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.KeepAlive(sessionId);
            }
        }

        /// <summary>
        /// Sends OK code to sapcontrol/wingui process
        /// </summary>
        /// <param name="sessionId">Id of WELLAVEX session</param>
        /// <param name="okcode">OkCode what sends to server.</param>
        public static bool SendOkCode(string sessionId, string okcode)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.SendOkCode(sessionId, okcode);
        }

        public static bool NotifyAppearanceSettingsChanged()
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.NotifyAppearanceSettingsChanged();
        }

        public static void JouleBootstrapInfoIsAvailable(WellaVexAiJouleIntegration wellaVexAiJouleIntegration)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.JouleBootstrapInfoIsAvailable(wellaVexAiJouleIntegration);
            }
        }

        /// <summary>
        /// Exposes WELLAVEX properties that require us to use the SAP scripting engine.
        /// </summary>
        public class WellavexAppearance
        {
            /// <summary>
            /// Defaults: merged toolbars, menu in toolbar and inplace-only are On; keeping the GUI
            /// theme and workplace mode are Off; OK code, caption and status bar stay at Default.
            /// </summary>
            public WellavexAppearance()
            {
                OkCodeHidden = TriStateMode.Default;
                KeepGuiTheme = TriStateMode.Off;
                MergeToolbars = TriStateMode.On;
                MenuInToolbar = TriStateMode.On;
                ShowCaption = TriStateMode.Default;
                ShowStatusBar = TriStateMode.Default;
                OnlyInplaceGui = TriStateMode.On;
                ActivateWorkplaceMode = TriStateMode.Off;
            }

            /// <summary>
            /// The setter is private and, in this class, only the constructor sets it, so it always
            /// reads Default here.
            /// </summary>
            public TriStateMode ShowStatusBar { get; private set; }

            public TriStateMode ShowCaption { get; set; }

            public TriStateMode MenuInToolbar { get; set; }

            public TriStateMode MergeToolbars { get; set; }

            public TriStateMode OkCodeHidden { get; set; }

            public TriStateMode KeepGuiTheme { get; set; }

            public TriStateMode OnlyInplaceGui { get; set; }

            public TriStateMode ActivateWorkplaceMode { get; set; }

            public override string ToString()
            {
                // Produces one "Name: value" line per property. The last line has no trailing
                // newline.
                return string.Format("OkCodeHidden: {0}{1}", OkCodeHidden, Environment.NewLine) +
                    string.Format("KeepGuiTheme: {0}{1}", KeepGuiTheme, Environment.NewLine) +
                    string.Format("MergeToolbars: {0}{1}", MergeToolbars, Environment.NewLine) +
                    string.Format("MenuInToolbar: {0}{1}", MenuInToolbar, Environment.NewLine) +
                    string.Format("ShowCaption: {0}{1}", ShowCaption, Environment.NewLine) +
                    string.Format("ShowStatusBar: {0}{1}", ShowStatusBar, Environment.NewLine) +
                    string.Format("OnlyInplaceGui: {0}{1}", OnlyInplaceGui, Environment.NewLine) +
                    string.Format("ActivateWorkplaceMode: {0}", ActivateWorkplaceMode);
            }
        }

        /// <summary>
        /// Calls WELLAVEX server procees to send FKeys to WELLAVEX.
        /// </summary>
        /// <param name="sessionId">Id of WELLAVEX session.</param>
        /// <param name="keycodes">Array of keys codes describes the pressed key</param>
        public static bool SendFkey(string sessionId, uint[] keycodes)
        {
            // Returns false both when there is no SessionManager and when SessionManager reports
            // that sending failed.
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.SendFkey(sessionId, keycodes);
        }

        public static bool SendBackKeys(string sessionId)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.SendBackKeys(sessionId);
        }

        /// <summary>
        /// Call this function if main frame (WELLAVEX) became active.
        /// </summary>
        /// <param name="sessionId">Session id if handle</param>
        public static void OnMainframeActivated(string sessionId, bool restoreFocus)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.OnMainframeActivated(sessionId, restoreFocus);
            }
        }

        public static void OnMainframeDeactivated(string sessionId)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.OnMainframeDeactivated(sessionId);
            }
        }

        public static void OnMainframeSizeMove(string sessionId, bool enter)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.OnMainframeSizeMove(sessionId, enter);
            }
        }

        /// <summary>
        /// Sets focus to WELLAVEX element. Could get cav, popup, etc.
        /// </summary>
        /// <param name="sessionId">Id of WELLAVEX session.</param>
        /// <param name="focusAction">Focus what we should set.</param>
        /// <param name="groupMode">If true sets focus for a group of controls.</param>
        /// <param name="currentScreenFocusRect">Given current focus-rect, e.g. if this rect should be next focus-rect</param>
        public static bool SetFocus(string sessionId, FocusAction focusAction, bool groupMode, Rect currentScreenFocusRect)
        {
            // The current focus rectangle is passed through unchanged together with the action and
            // group flag.
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.SetFocus(sessionId, focusAction, groupMode, currentScreenFocusRect);
        }

        public static void InitLsapi(int version, string features, LsapiConnectionType type, string loginUrl)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.InitLsapi(version, features, type, loginUrl);
            }
        }

        public static void DestroySession(string sessionId)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.DestroySession(sessionId);
            }
        }

        public static void DestroyCachedSessions()
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.DestroyCachedSessions();
            }
        }

        public static bool NeedToStartTransaction(string sessionId)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.NeedToStartTransaction(sessionId);
        }

        public static bool AddSessionToCacheIfNecessary(string sessionId)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.AddSessionToCacheIfNecessary(sessionId);
        }

        public static void TryToNavigateInNewBackendSession(string sessionId)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.TryToNavigateInNewBackendSession(sessionId);
            }
        }

        public static bool SetParentForBackendSession(int waitingSessionIndex, string waitingSessionId, Control parentWindow, WellavexSession session)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.SetParentForBackendSession(waitingSessionIndex, waitingSessionId, parentWindow, session);
        }

        public static bool TabChanged(string sessionIdToHide, string sessionIdToShow)
        {
            // Both ids are forwarded in one call; false also covers a missing SessionManager.
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.TabChanged(sessionIdToHide, sessionIdToShow);
        }

        public static async Task<bool> StartSapShortcut(string shortcutPath, Control parentWindow, WellavexSession session, IWellaVexSessionParameters p)
        {
            if (SessionManager.INSTANCE != null)
            {
                return await SessionManager.INSTANCE.StartSapShortcut(shortcutPath, parentWindow, session, p);
            }
            return false;
        }

        public static async Task<bool> CreateConnectionEntry(CreateConnectionEntryParams p)
        {
            // A null parameter object returns false before SessionManager is asked, the same as a
            // missing SessionManager.
            if (SessionManager.INSTANCE != null && p != null)
            {
                return await SessionManager.INSTANCE.CreateConnectionEntry(p);
            }

            return false;
        }

        public static async Task<bool> CreateShortcutEntry(CreateShortcutEntryParams p)
        {
            if (SessionManager.INSTANCE != null && p != null)
            {
                return await SessionManager.INSTANCE.CreateShortcutEntry(p);
            }

            return false;
        }

        public class CreateConnectionEntryParams
        {
            /// <summary>
            /// Plain data carrier handed unchanged to SessionManager.CreateConnectionEntry. Unset
            /// strings stay null and StartInitial defaults to false.
            /// </summary>
            public IntPtr ParentWindowHwnd;
            public string WorkspaceNodeUuid;
            public string Language;
            public string LocalLandscapeFile = null;
            public string GlobalLandscapeFile = null;
            public bool StartInitial = false;
            public bool UserDefined;
            public string SystemId = null;
            public string MessageServer = null;
            public string MsPort = null;
            public string SapRouter = null;
        }

        public class CreateShortcutEntryParams
        {
            /// <summary>
            /// Same shape as the connection parameters without the system and server fields; handed
            /// unchanged to SessionManager.CreateShortcutEntry.
            /// </summary>
            public IntPtr ParentWindowHwnd;
            public string WorkspaceNodeUuid;
            public string Language;
            public string LocalLandscapeFile = null;
            public string GlobalLandscapeFile = null;
        }

        /// <summary>
        /// Product versions of the GUI program, as its UpAndRunning event reports them.
        /// </summary>
        public enum WellavexProductVersion
        {
            SAPGUIPROD_720 = 720,
            SAPGUIPROD_7100_BRANDING_IMAGE = 760,
            SAPGUIPROD_810 = 810
        }

        /// <summary>
        /// Pipe protocol versions from which a feature is understood.
        /// </summary>
        public enum WellavexProtocolVersion
        {
            // a guess: no other command gates the caption by a protocol version
            SgvShowCaption = 16,
            /// <summary>
            /// Xapp_State and CustomTheme share the value 30. Converting 30 back to a name gives
            /// just one of the two names, and which one is not specified.
            /// </summary>
            BrandingImageSupport = 24,
            Xapp_State = 30,
            CustomTheme = 30
        }

        public enum ShortcutCommandType
        {
            Default,
            Report,
            SystemCommand,
        }

        public static async Task<bool> ModifyConnectionEntry(IntPtr parentWindowHwnd, string language, string name, string uuid)
        {
            if (SessionManager.INSTANCE != null)
            {
                return await SessionManager.INSTANCE.ModifyConnectionEntry(parentWindowHwnd, language, name, uuid);
            }
            return false;
        }

        public static async Task<bool> ModifyShortcutEntry(IntPtr parentWindowHwnd, string language, string name, string uuid)
        {
            if (SessionManager.INSTANCE != null)
            {
                return await SessionManager.INSTANCE.ModifyShortcutEntry(parentWindowHwnd, language, name, uuid);
            }
            return false;
        }

        /// <summary>
        /// Exits the extractor before the session manager shuts down. Afterwards INSTANCE is null,
        /// so later code using INSTANCE must expect null.
        /// </summary>
        public void DoShutdown(string reason)
        {
            ExitExtractorPlugin();
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.DoShutdown(reason);
            }
            _instance = null;
        }

        /// <summary>
        /// Same sequence as DoShutdown, but it forwards to SessionManager.OnShutdown instead.
        /// </summary>
        public void OnShutdown(string reason)
        {
            ExitExtractorPlugin();
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.OnShutdown(reason);
            }
            _instance = null;
        }

        public static string LSAPIVersion
        {
            get
            {
                // Fixed string that is not read from the installed program.
                return "200";
            }
        }

        public static string LSAPIFeatures { get { return "1"; } }

        public static string WellavexServerExePath
        {
            get
            {
                string strServerCommand = null;
                // Reads only the machine-level variable, not the user or process copy, so a value
                // set only for this process is ignored.
                string envWellaVexServerCmd = Environment.GetEnvironmentVariable("WELLAVEX_PIPE_SERVER", EnvironmentVariableTarget.Machine);
                if (envWellaVexServerCmd.IsSet())
                {
                    strServerCommand = envWellaVexServerCmd;
                    if (strServerCommand.IsSet())
                    {
                        Log<Ambits.WellaVex>.Debug("Using value of environment variable to start WELLAVEX:\n", envWellaVexServerCmd);
                    }
                }

                // Fallback when the variable is absent: the install directory from WellaVexUtil
                // joined with a fixed server executable name. The result is null when the
                // directory is unknown too.
                if (!strServerCommand.IsSet())
                {
                    strServerCommand = WellaVexUtil.WellaVexDir;
                    if (strServerCommand.IsSet())
                    {
                        strServerCommand = Path.Combine(strServerCommand, "sapguiserver.exe");
                        Log<Ambits.WellaVex>.Debug("Using WELLAVEX path from HKLM to start exe:\n", strServerCommand);
                    }
                }

                return strServerCommand;
            }
        }

        public static void RemoveSessionFromSessionList(string sessionId)
        {
            if (SessionManager.INSTANCE != null)
            {
                SessionManager.INSTANCE.RemoveSessionFromSessionList(sessionId);
            }
        }

        /// <summary>
        /// Only records the request; ActivateWorkplaceModeFallback sets the environment variable
        /// later.
        /// </summary>
        public static void MarkToSetWorkplaceMode()
        {
            _needToSetWorkplaceMode = true;
        }

        public static void ActivateWorkplaceModeFallback()
        {
            if (_needToSetWorkplaceMode)
            {
                // Process-level lookup, unlike WellavexServerExePath, which reads the machine
                // target.
                string isWorkplaceModeAlreadyDefined = Environment.GetEnvironmentVariable("WELLAVEX_INPLACE");
                if (isWorkplaceModeAlreadyDefined != "1")
                {
                    // Environment var has no effect as long SAPGUIRUN_TEMPDIR is defined (see 7120 source: CWellaVexMainWindow::ToggleInplaceMode)
                    // No better place to reset SAPGUIRUN_TEMPDIR found - was tried in several places
                    // CloseConnections called too late, Application_ApplicationExit does not exists in .NET 4.5
                    Environment.SetEnvironmentVariable("WELLAVEX_INPLACE", "1");
                    // The mark is cleared only after the variable is set. If the variable already
                    // holds "1", the mark stays set and later calls only repeat the check.
                    _needToSetWorkplaceMode = false;
                }
            }
        }

        /// <summary>
        /// Returns one of the users of reusable sessions or null if these are not configured for the system with given RFC destination details.
        /// </summary>
        /// <param name="systemId">SID of system in SAP landscape.</param>
        /// <param name="client">Client name (allways with ~client within WELLAVEX RFC-destinations.</param>
        /// <param name="language">Language.</param>
        /// <returns></returns>
        public string GetUserForReusableSessions(string systemId, string client, string language)
        {
            if (SessionManager.INSTANCE != null)
            {
                // The caller gets null both when no SessionManager exists and when SessionManager
                // returns null.
                return SessionManager.INSTANCE.GetUserForReusableSessions(systemId, client, language);
            }

            return null;
        }

        /// <summary>
        /// Returns number of maximum sessions per users.
        /// </summary>
        /// <param name="systemId">SID of system in SAP landscape.</param>
        /// <param name="client">Client name (allways with ~client within WELLAVEX RFC-destinations.</param>
        /// <param name="user">SAP user.</param>
        /// <param name="language">Language.</param>
        /// <param name="rfcDetails">New detail-information about backend system, needed to check e.g. load balancing.</param>
        /// <returns>Max sessions = 1 by default.</returns>
        public int GetSessionCount(string systemId, string client, string user, string language, RfcDestinationDetails rfcDetails)
        {
            if (SessionManager.INSTANCE != null)
            {
                return SessionManager.INSTANCE.GetSessionCount(systemId, client, user, language, rfcDetails);
            }

            // Without SessionManager the count defaults to 1.
            return 1;
        }

        public static bool IsNewGuiTab(object tag)
        {
            string wellavexTag = tag as string;
            // Only a string tag equal to "NewTab" counts. Null, other strings and non-string tags
            // give false.
            if (!string.IsNullOrEmpty(wellavexTag) && wellavexTag == "NewTab")
            {
                return true;
            }
            return false;
        }

        public void InitExtractorPlugin(string sessionId)
        {
            // The flag is set as soon as an initialization attempt starts, so even a failed
            // attempt is not repeated until ExitExtractorPlugin clears it.
            if (_triedToInitializeExtractor)
            {
                return;
            }

            // When extraction is disallowed the flag stays false, so after EnableDataExtraction
            // the next call can initialize.
            if (!_allowDataExtraction)
            {
                return;
            }

            using (new Footprint<WellavexExtractor.Extraction>())
            {
                // Set before the lookup and Init, so an exception from either one still counts as
                // an attempt.
                _triedToInitializeExtractor = true;

                // Turns the session id into the scripting engine's own session and connection ids,
                // which WellavexExtractor.Init takes.
                SessionManager.INSTANCE.GetScriptingEngine(sessionId, out var scriptingEngineSessionId, out var scriptingEngineConnectionId);

                WellavexExtractor.Init(scriptingEngineSessionId, scriptingEngineConnectionId);
            }
        }

        public void EnableDataExtraction()
        {
            // Turns extraction back on without initializing the extractor; InitExtractorPlugin
            // does that lazily on the next call.
            if (!_allowDataExtraction)
            {
                _allowDataExtraction = true;
            }
        }

        public void DisableDataExtraction()
        {
            // Exits first and then blocks. Because InitExtractorPlugin checks
            // _allowDataExtraction, no new initialization happens until EnableDataExtraction is
            // called.
            ExitExtractorPlugin();

            // once disabled, remain disabled
            _allowDataExtraction = false;
        }

        private void ExitExtractorPlugin()
        {
            // Does nothing when no attempt was made, so shutdown and DisableDataExtraction can
            // call it in any state.
            if (!_triedToInitializeExtractor)
            {
                return;
            }

            // Cleared before WellavexExtractor.Exit, so a later InitExtractorPlugin can initialize
            // again even if Exit throws.
            _triedToInitializeExtractor = false;

            WellavexExtractor.Exit();
        }

        /// <summary>
        /// True between an initialization attempt and the matching ExitExtractorPlugin.
        /// </summary>
        private bool _triedToInitializeExtractor;

        public object GetGuiSessionObject(string sessionId, IntPtr hwndMainFrame)
        {
            using (new Footprint())
            {
                // Lazy initialization. The FindSession call below runs whether or not
                // initialization happened.
                InitExtractorPlugin(sessionId);

                try
                {
                    return WellavexExtractor.FindSession(hwndMainFrame);
                }
                catch (WellavexExtractor.ServerSettingsException ex)
                {
                    // Only ServerSettingsException is turned into null. Any other exception from
                    // FindSession reaches the caller.
                    Log<Ambits.WellaVex>.LogException(ex);
                    return null;
                }
            }
        }

        public object RunScript(IntPtr mainFrameHandle, string sessionId, string text, out object executionInfo, bool promptUser = true, bool executeAsFunction = true, object parameters = null)
        {
            InitExtractorPlugin(sessionId);

            try
            {
                var session = WellavexExtractor.FindSession(mainFrameHandle);

                // Logs the full script text and the parameters at verbose level before running the
                // script.
                Log<Ambits.WellaVex>.Verbose("WellaVexEnvironment.RunScript: text=" + text + "; executeAsFunction=" + executeAsFunction + "; promtUser=" + promptUser + "; parameters=" + parameters);
                return WellavexExtractor.RunScript(session, text, out executionInfo, promptUser, executeAsFunction, parameters);
            }
            catch (Exception x)
            {
                Log<Ambits.WellaVex>.Error("Error in RunScript: ", x);
                // The exception is logged and then rethrown with throw;, so callers see the
                // original exception and its stack trace.
                throw;
            }
        }

        public string GetObjectTreeCompressed(IntPtr mainFrameHandle, string sessionId, string rootElementId = null, string[] includedProperties = null, string[] excludedElementTypes = null)
        {
            InitExtractorPlugin(sessionId);

            try
            {
                var session = WellavexExtractor.FindSession(mainFrameHandle);

                Log<Ambits.WellaVex>.Verbose("WellaVexEnvironment.GetObjectTreeCompressed: startId=" + rootElementId + "; propList=" + includedProperties + "; excludedElementTypes=" + excludedElementTypes + ";");
                return WellavexExtractor.GetObjectTreeCompressed(session, rootElementId, includedProperties, excludedElementTypes);
            }
            catch (Exception x)
            {
                Log<Ambits.WellaVex>.Error("Error in GetObjectTreeCompressed: ", x);
                throw;
            }
        }

        /// <summary>
        /// A tag copied from the request together with the values read for it. ExternalValue is
        /// what extraction returned; InternalValue, when set and conversion is needed, takes
        /// precedence in Value.
        /// </summary>
        public class ExtractedFieldData : WellaVexTagDataExt, ICloneable
        {
            public ExtractedFieldData(WellaVexTagData f) : base(f)
            {
            }

            private ExtractedFieldData(ExtractedFieldData o)
                : base(o)
            {
                // Deep copy: each value is cloned, and if Clone returns another type, the as cast
                // yields null.
                InternalValue = o.InternalValue != null ? o.InternalValue.Clone() as WellavexExtractor.ExtractedValue : null;
                ExternalValue = o.ExternalValue != null ? o.ExternalValue.Clone() as WellavexExtractor.ExtractedValue : null;
            }

            /// <summary>
            /// True only with a data element and an external value that is not an empty data array.
            /// For example, DataElement set with a scalar external value needs conversion, and
            /// DataElement set with an empty array does not.
            /// </summary>
            public bool ConversionNeeded => !string.IsNullOrEmpty(DataElement) && ExternalValue != null && (!ExternalValue.IsDataArray || !ExternalValue.IsEmpty);

            /// <summary>
            /// Three states: null when no conversion is needed, false when it is needed but
            /// InternalValue is missing, and true when InternalValue is present.
            /// </summary>
            public bool? Converted => ConversionNeeded ? InternalValue != null : (bool?)null;

            public object Clone()
            {
                return new ExtractedFieldData(this);
            }

            public override string ToString()
            {
                var s = "";
                // Shows both values when conversion applies, otherwise only the effective Value,
                // and then the base description.
                if (ConversionNeeded)
                {
                    s += "intValue='" + (InternalValue != null ? InternalValue.ToString() : "<null>") + "'";
                    s += ", extValue='" + (ExternalValue != null ? ExternalValue.ToString() : "<null>") + "'";
                }
                else
                {
                    s += "value='" + (Value != null ? Value.ToString() : "<null>") + "'";
                }

                s += ", " + base.ToString();

                return s;
            }

            public WellavexExtractor.ExtractedValue InternalValue { get; set; }

            public WellavexExtractor.ExtractedValue ExternalValue { get; set; }

            /// <summary>
            /// Effective value: InternalValue wins only if conversion is needed and it exists.
            /// Otherwise ExternalValue is used, and it may be null.
            /// </summary>
            public WellavexExtractor.ExtractedValue Value => ConversionNeeded && InternalValue != null ? InternalValue : ExternalValue;
        }

        public class ExtractedFieldDataList : System.Collections.Generic.List<ExtractedFieldData>, ICloneable
        {
            /// <summary>
            /// Copies element by element; each entry is cloned through ExtractedFieldData.Clone, so
            /// the lists share no entries.
            /// </summary>
            public object Clone()
            {
                var dup = new ExtractedFieldDataList();

                foreach (var rVal in this)
                {
                    dup.Add(rVal.Clone() as ExtractedFieldData);
                }

                return dup;
            }

            public override string ToString()
            {
                var s = "";
                foreach (var rVal in this)
                {
                    // A newline goes only between entries, so one entry gives "Tag=Value" and an
                    // empty list gives an empty string.
                    if (!string.IsNullOrEmpty(s))
                    {
                        s += "\n";
                    }

                    s += rVal.TagId + "=" + rVal.Value;
                }

                return s;
            }
        }

        public class WellaVexTagDataExt : WellaVexTagData
        {
            private string _propertyName;

            internal WellaVexTagDataExt(WellaVexTagData other) : base(other)
            {
            }

            public string PropertyName
            {
                get
                {
                    // Cached after the first split. When the split leaves the name null, every
                    // read splits ScriptId again.
                    if (_propertyName != null)
                    {
                        return _propertyName;
                    }

                    string fieldId = null;
                    // The field id part is discarded; only the property part is kept in the cache
                    // field.
                    WellavexExtractor.SplitFieldIdAndProperty(ScriptId, ref fieldId, ref _propertyName);
                    return _propertyName;
                }
            }
        }

        /// <summary>
        /// extractionResult stays null for null or empty input, for a missing session, or when no
        /// read returns values. Fields are grouped by field id so that each field is read once with
        /// its distinct property names, and then every value is copied onto each tag that asks for
        /// that property.
        /// </summary>
        public void ExtractDynproData(string sessionId, IntPtr hWndMainFrame, System.Collections.Generic.List<WellaVexTagData> fieldsToExtract, out ExtractedFieldDataList extractionResult)
        {
            extractionResult = null;

            if (fieldsToExtract == null || fieldsToExtract.Count <= 0)
            {
                return;
            }

            using (new Footprint<WellavexExtractor.Extraction>())
            {
                InitExtractorPlugin(sessionId);

                try
                {
                    var rSession = WellavexExtractor.FindSession(hWndMainFrame);
                    // When no session belongs to the window, the method returns with a null
                    // result.
                    if (rSession == null)
                    {
                        Log<WellavexExtractor.Extraction>.Debug("Did not find WELLAVEX session for main window with hwnd=", hWndMainFrame);
                        return;
                    }

                    // Example: three tags, two naming properties P and Q of field F and one naming
                    // P of field G, give two dictionary entries and so two reads, F with [P, Q]
                    // and G with [P].
                    var idListDict = SortListByField(fieldsToExtract);

                    Log<WellavexExtractor.Extraction>.Debug("Reading #", idListDict.Count, " fields");

                    foreach (var idListPair in idListDict)
                    {
                        if (idListPair.Value == null)
                        {
                            continue;
                        }

                        var scriptId = idListPair.Key;
                        var tags = idListPair.Value;
                        // Duplicates are dropped so that a property asked for by several tags is
                        // read once. The value is then copied to each of those tags below.
                        var propertyNames = GetPropertyNamesWithoutDuplicates(tags);

                        var rValuesRead = WellavexExtractor.ReadFieldValues(rSession, scriptId, propertyNames);
                        if (rValuesRead != null)
                        {
                            // instantiate result collection only if necessary
                            if (extractionResult == null)
                            {
                                // Created lazily, so callers can tell "nothing read" (null) from a
                                // filled list.
                                extractionResult = new ExtractedFieldDataList();
                            }

                            foreach (var valueRead in rValuesRead)
                            {
                                Log<WellavexExtractor.Extraction>.Verbose("Extracted: ", scriptId, ".", valueRead.PropertyName, "=", valueRead);

                                // append all tags with given scriptId and property name
                                AppendNewValueWithTag(extractionResult, valueRead, tags);
                            }
                        }
                        else
                        {
                            Log<WellavexExtractor.Extraction>.Verbose("Failed extracting tags for ", scriptId);
                        }
                    }

                    Log<WellavexExtractor.Extraction>.Verbose("Result of extraction:\n", extractionResult);
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    // COM and cast errors are only logged. Entries already added stay in
                    // extractionResult, so the caller can get a partial list.
                    Log<Ambits.WellaVex>.Warn("Exception caught (most likely screen was left already):", comEx);
                }
                catch (InvalidCastException castEx)
                {
                    Log<Ambits.WellaVex>.Warn("Exception caught (most likely screen was left already):", castEx);
                }
                catch (WellavexExtractor.ServerSettingsException ex)
                {
                    Log<Ambits.WellaVex>.LogException(ex);
                }
            }
        }

        private static void AppendNewValueWithTag(System.Collections.Generic.ICollection<ExtractedFieldData> extractionResult, WellavexExtractor.ExtractedValue valueRead, System.Collections.Generic.IEnumerable<WellaVexTagDataExt> tags)
        {
            foreach (var rTag in tags)
            {
                // Exact string comparison of property names. A value whose name matches no tag is
                // dropped, and a value that matches two tags yields two entries.
                if (rTag.PropertyName == valueRead.PropertyName)
                {
                    // create a copy of rTag and add value read
                    var rDataField = new ExtractedFieldData(rTag)
                    {
                        ExternalValue = valueRead
                    };

                    extractionResult.Add(rDataField);
                }
            }
        }

        private static System.Collections.Generic.List<string> GetPropertyNamesWithoutDuplicates(System.Collections.Generic.IEnumerable<WellaVexTagDataExt> tags)
        {
            var propertyNames = new System.Collections.Generic.List<string>();
            foreach (var t in tags)
            {
                // List.Contains keeps names in first-seen order and scans linearly, so the cost
                // grows with the square of the number of tags per field.
                if (!propertyNames.Contains(t.PropertyName))
                {
                    propertyNames.Add(t.PropertyName);
                }
            }

            return propertyNames;
        }

        private class FieldIdToTagsDict : System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<WellaVexTagDataExt>> { }

        private static FieldIdToTagsDict SortListByField(System.Collections.Generic.IEnumerable<WellaVexTagData> fieldsToExtract)
        {
            if (fieldsToExtract == null)
            {
                return null;
            }

            // group by component, i.e. wellavexExtractorIds share the same component name
            var idListDict = new FieldIdToTagsDict();

            // Declared outside the loop and passed by ref on every iteration.
            string fieldId = null;
            string fieldProperty = null;
            foreach (WellaVexTagData fieldToRead in fieldsToExtract)
            {
                WellavexExtractor.SplitFieldIdAndProperty(fieldToRead.ScriptId, ref fieldId, ref fieldProperty);

                // The first tag for a field id creates its list, and later tags with the same
                // field id are appended in input order. A null field id makes the dictionary
                // lookup throw ArgumentNullException.
                if (!idListDict.TryGetValue(fieldId, out var tagList))
                {
                    tagList = new System.Collections.Generic.List<WellaVexTagDataExt>
                    {
                        new WellaVexTagDataExt(fieldToRead)
                    };

                    idListDict.Add(fieldId, tagList);
                }
                else
                {
                    tagList.Add(new WellaVexTagDataExt(fieldToRead));
                }
            }

            return idListDict;

        }

        /// <summary>
        /// Version of WELLAVEX used to determine availability of extraction functionality
        /// </summary>
        public static string WellaVexVersion
        {
            get
            {
                try
                {
                    string rPath = WellaVexUtil.WellaVexDir;
                    // A null install directory returns null rather than "<unknown>", so callers
                    // see two forms of a missing version.
                    if (rPath == null)
                    {
                        return null;
                    }

                    rPath = Path.Combine(rPath, "sapfront.dll");
                    // GetVersionInfo throws FileNotFoundException when the file is absent, and the
                    // catch below handles it. FileVersion itself can be null for a file without
                    // version information.
                    var versionInfo = FileVersionInfo.GetVersionInfo(rPath);
                    return versionInfo.FileVersion;
                }
                catch (Exception e)
                {
                    Log<Ambits.WellaVex>.LogException(e, "Failed to determine installed SAP GUI version");
                    return "<unknown>";
                }
            }
        }

        public static SessionId GetSessionIdFromList(string sessionId)
        {
            // Returns null when there is no SessionManager, as well as for any null that
            // SessionManager returns.
            return SessionManager.INSTANCE != null ? SessionManager.INSTANCE.GetSessionIdFromList(sessionId) : null;
        }

        public static bool PossibleMaxSessionReachedState(string modalSessionId, string startingSessionId, bool isModal)
        {
            return SessionManager.INSTANCE != null && SessionManager.INSTANCE.PossibleMaxSessionReachedState(modalSessionId, startingSessionId, isModal);
        }

        /// <summary>
        /// NotDetermined exists only before InitializeWingui. TooOld and NotInstalled come from
        /// InitializeWingui, FallbackToWebguiForced from SetFallbackToWebgui, and
        /// MissingServiceParam only as the out value of CanBeOpenedInWinGui.
        /// </summary>
        public enum WinguiProblem
        {
            NotDetermined,
            Ok,
            FallbackToWebguiForced,
            TooOld,
            NotInstalled,
            MissingServiceParam
        }

        /// <summary>
        /// Three-valued cache state for IsWinguiInstalled, where -1 means not yet computed.
        /// </summary>
        private enum BoolTriState
        {
            False = 0,
            True = 1,
            Uninitialized = -1
        }
    }
}
