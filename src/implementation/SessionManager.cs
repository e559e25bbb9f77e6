/*
 * Manages the sessions of an external WELLAVEX process, which it reaches through a PipeManager. It
 * creates, reuses, caches, navigates and destroys those sessions and tracks each one in
 * SessionLists as starting, running, cached or waiting to be destroyed. The creating calls first
 * await InitPipes, which starts the process lazily. When every running session of a system is
 * busy, or a plus tab is pressed, a new backend session is spawned from an existing one. The
 * pending navigation for it is kept in _newSessionParameter until NeedToStartTransaction and
 * TryToNavigateInNewBackendSession use it. Pipe callbacks such as CreateNewSessionId,
 * OnSessionDestroyed and OnShutdown move sessions between the lists, and the one instance lives in
 * a static field that Create sets and shutdown clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    /// <summary>
    /// Single front end between the NWBC side and the pipe. Its session bookkeeping lives in
    /// _sessionLists, and the PipeManager it builds receives this object so the pipe can report new
    /// sessions back through the INewSessionListener callbacks.
    /// </summary>
    internal class SessionManager : INewSessionListener
    {
        /// <summary>
        /// Null until Create has run and null again after DoShutdown or OnShutdown, so callers must
        /// check it before use.
        /// </summary>
        public static SessionManager INSTANCE => _instance;
        private static SessionManager _instance;
        /// <summary>
        /// Holds at most one pending spawn request, so a second NewBackendSession overwrites the
        /// first. CreateSession clears it at its start, and NeedToStartTransaction or
        /// TryToNavigateInNewBackendSession clear it once it has been used or found stale.
        /// </summary>
        private NewBackendSessionParameter _newSessionParameter;
        private readonly PipeManager _pipeManager;
        /// <summary>
        /// Set by DestroyCachedSessions so that the destroy runs only once. While it is set,
        /// IsCachingNecessary refuses to cache anything until ResetCacheDestroyed clears it.
        /// </summary>
        private bool _cacheDestroyed;
        /// <summary>
        /// Hidden parent control for cached wrappers. It is static, so every instance shares it,
        /// and it is created on the first caching.
        /// </summary>
        private static WellavexWrapperCache _cacheContainerControl;
        /// <summary>
        /// Static counters, so fallback ids such as "BackendSession #0" and "BackendSession #1"
        /// keep counting up across instances and shutdowns.
        /// </summary>
        private static int _nBackendSessionCounter;
        private static int _nWaitingSessionCounter;

        /// <summary>
        /// Replaces the static instance with a fresh one. The new instance owns a new PipeManager
        /// built from these arguments.
        /// </summary>
        public static void Create(IWellavexSessionService sessionService, IPipeListener pipeListener, IWellaVexLogonDialogListener dialogListener, WellavexUrl.Theme theme, double fontSize, string strWellavexExe)
        {
            _instance = new SessionManager(sessionService, pipeListener, dialogListener, theme, fontSize, strWellavexExe);
        }

        private readonly SessionLists _sessionLists = new SessionLists();
        private readonly IWellavexSessionService _sessionService;
        private readonly string _strWellavexExe;

        private SessionManager(IWellavexSessionService sessionService, IPipeListener pipeListener, IWellaVexLogonDialogListener dialogListener, WellavexUrl.Theme theme, double fontSize, string strWellavexExe)
        {
            _sessionService = sessionService;
            _strWellavexExe = strWellavexExe;
            // The PipeManager gets this manager as the owner for its callbacks, together with the
            // listeners and the appearance settings it passes to the process.
            _pipeManager = new PipeManager(this, pipeListener, dialogListener, theme, fontSize);
        }

        internal bool IsWellavexRunning
        {
            get
            {
                // Reports false instead of throwing when no pipe manager exists.
                return _pipeManager != null && _pipeManager.IsWellavexRunning;
            }
        }

        internal Process WellavexProcess
        {
            get
            {
                return _pipeManager?.WellavexProcess;
            }
        }

        /// <summary>
        /// Chooses between three ways to get a session. It can spawn a new backend session from a
        /// running one (NewBackendSession), take over a compatible cached session, or ask the
        /// process to create a fresh session. The first path is tried only when all sessions of the
        /// system are busy or a plus tab was pressed, and it falls through to the other two when it
        /// cannot be used.
        /// </summary>
        public async System.Threading.Tasks.Task CreateSession(IWellaVexSessionParameters parameters, WellavexSession session, object tag)
        {
            using (new Footprint("SessionManager.CreateSession", session))
            {
                //Lazy start of WELLAVEX on first session creation (save start time)
                await _pipeManager.InitPipes(_strWellavexExe);
                // Cleared before deciding, so that a spawn request left from an earlier call
                // cannot match the session created by this one.
                _newSessionParameter = null;

                var url = parameters.Url;
                // False when the system has no running session at all, so a first session never
                // takes the spawn path for being busy.
                bool allSessionsBusy = AllSessionsBusyForSystem(url);
                bool xAppStateUsed = url.XappState.IsSet();
                bool bIsNewTabPlusPage = false; string okcode = "";
                // A NewTabParameters tag marks a plus-tab request. It brings an ok code to run
                // afterwards and the id of the current tab, which NewBackendSession prefers as the
                // source session.
                if (tag is NewTabParameters)
                {
                    //Plus tab page was pressed
                    var tabParams = tag as NewTabParameters;

                    bIsNewTabPlusPage = true;
                    okcode = tabParams.OkCodeToExecute;
                    parameters.SessionIdOfCurrentTab = tabParams.SessionIdOfCurrentTab;
                }

                //Decision tree if we try to create a new session via WELLAVEX commands or NWBC has to trigger a fallback due to old WELLAVEX Version
                if (allSessionsBusy || bIsNewTabPlusPage)
                {
                    // The flags are only logged here. The branch itself was chosen by busy state
                    // or plus tab, while the ok code and the xApp state are only carried along.
                    if (allSessionsBusy)
                        Log<Ambits.WellaVex>.Warn("All running WELLAVEX sessions are busy at the moment. We will fail to create a new session. Try to start fallback mechanism.... !!!!");

                    if (bIsNewTabPlusPage)
                        Log<Ambits.WellaVex>.Verbose("Plus tab page was pressed. Ask GUI to create a new backend session");

                    if (okcode.IsSet())
                        Log<Ambits.WellaVex>.Verbose("OK Code was used in non GUI tab. Ask GUI to create a new backend session and start ok code afterwards.");

                    if (xAppStateUsed)
                        Log<Ambits.WellaVex>.Verbose("xApp-State was used. Ask GUI to create a new backend session and start transaction with xAppState code afterwards.");

                    // Returns early only when the spawn command was sent. With a protocol below 14
                    // or no running session, creation continues with the cache or a fresh session.
                    if (NewBackendSession(parameters, session, okcode))
                    {
                        return;
                    }
                }

                // Looks for an idle cached session with the same host, client, user and
                // accessibility settings, which can be handed over without starting a new one.
                CachedWellavexSession cachedSession = _sessionLists.FindCompatibleCachedSession(url.Host, url.Client, parameters.User, parameters.AccSettings);
                // A cached session lives in a wrapper, so an external session is always a new one.
                if (cachedSession == null || parameters.ParentWindow == null)
                {
                    // An inplace session gets a new wrapper control, and the parameters then point
                    // at the wrapper. The process therefore embeds into the wrapper and not
                    // directly into the caller's control.
                    if (parameters.ParentWindow != null)
                    {
                        session.Wrapper = _sessionService.CreateWrapper(parameters.ParentWindow);
                        Log<Ambits.WellaVex>.Debug("Creating new inplace WELLAVEX session (parent ", parameters.ParentWindow.Handle.ToString("X"), " wrapper ", session.Wrapper.Handle.ToString("X"), ")");
                        parameters.ParentWindow = session.Wrapper;
                    }
                    else
                    {
                        Log<Ambits.WellaVex>.Debug("Creating new external WELLAVEX session");
                    }
                    // When a GUI connection can be reused and an xApp state is present, the
                    // session has to be spawned from an existing backend session. If that spawn
                    // fails, the session is created as usual.
                    parameters.ReuseGuiConnection = _sessionLists.IsReusePossible(url.SystemId, ref parameters);
                    // IsReusePossible receives the parameters by ref and may change them before
                    // they are sent. Only reuse combined with an xApp state tries the spawn path a
                    // second time.
                    if (parameters.ReuseGuiConnection && xAppStateUsed)
                    {
                        if (NewBackendSession(parameters, session, okcode))
                        {
                            return;
                        }
                    }
                    // Registered as starting before the create command goes out, so that the
                    // pipe's reply for the new session can find it.
                    _sessionLists.AddStartingSession(session);
                    _pipeManager.CreateSession(parameters);
                    return;
                }
                else
                {
                    // Takes over the cached session: its state is copied into the caller's session
                    // object and its wrapper is re-parented. Navigation then uses the id that
                    // session carries after the copy.
                    RemoveSessionFromCache(session, cachedSession, parameters.ParentWindow);
                    _pipeManager.NavigateTo(session.SessionId, url);
                }
            }
        }

        /// <summary>
        /// Connects a session to a waiting placeholder that CreateNewWaitingSessionId made earlier.
        /// The given session becomes a starting session, the placeholder is dropped, and the pipe
        /// is told the wrapper handle for the backend session at index.
        /// </summary>
        public bool SetParentForBackendSession(int index, string waitingSessionId, Control parentWindow, WellavexSession session)
        {
            using (new Footprint("SessionManager.SetParentForBackendSession", session))
            {

                if (parentWindow != null)
                {
                    session.Wrapper = _sessionService.CreateWrapper(parentWindow);
                    Log<Ambits.WellaVex>.Debug("Creating new inplace WELLAVEX session (parent ", parentWindow.Handle.ToString("X"), " wrapper ", session.Wrapper.Handle.ToString("X"), ")");
                    parentWindow = session.Wrapper;
                }
                else
                {
                    Log<Ambits.WellaVex>.Debug("Creating new external WELLAVEX session");
                }
                //update sessionid with already registered session and setparentwindow
                _sessionLists.AddStartingSession(session);
                // Removes the placeholder, so that only the real session stays listed for this
                // backend session.
                _sessionLists.RemoveSession(waitingSessionId);
                // An external session (null parent) yields false without any pipe call, even
                // though it was already added as starting.
                return parentWindow != null && _pipeManager.SetParentForBackendSession(index, parentWindow.Handle);
            }
        }

        public bool TabChanged(string sessionIdToHide, string sessionIdToShow)
        {
            return _pipeManager.TabChanged(sessionIdToHide, sessionIdToShow);
        }

        /// <summary>
        /// Same wrapper handling as SetParentForBackendSession, but the process opens a shortcut
        /// file into the new window. It returns false for an external session, which still stays
        /// listed as starting.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> StartSapShortcut(string shortcutPath, Control parentWindow, WellavexSession session, IWellaVexSessionParameters p)
        {
            await _pipeManager.InitPipes(_strWellavexExe);

            if (parentWindow != null)
            {
                session.Wrapper = _sessionService.CreateWrapper(parentWindow);
                Log<Ambits.WellaVex>.Debug("Creating new inplace WELLAVEX session (parent ", parentWindow.Handle.ToString("X"), " wrapper ", session.Wrapper.Handle.ToString("X"), ")");
                parentWindow = session.Wrapper;
            }
            else
            {
                Log<Ambits.WellaVex>.Debug("Creating new external WELLAVEX session");
            }

            _sessionLists.AddStartingSession(session);
            return parentWindow != null && _pipeManager.StartSapShortcut(shortcutPath, parentWindow.Handle, p);
        }

        /// <summary>
        /// Starts the pipes if needed and reports whether the process is running afterwards.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> InitPipes()
        {
            await _pipeManager.InitPipes(_strWellavexExe);
            return _pipeManager.IsWellavexRunning;
        }

        public async System.Threading.Tasks.Task<bool> CreateConnectionEntry(WellavexEnvironment.CreateConnectionEntryParams p)
        {
            await _pipeManager.InitPipes(_strWellavexExe);

            // A null parameter object or a zero window handle is refused and logged without any
            // call to the process.
            if (p != null && p.ParentWindowHwnd != IntPtr.Zero)
            {
                return _pipeManager.CreateConnectionEntry(p);
            }
            else
            {
                Log<Ambits.WellaVex>.Warn("CreateConnectionEntry: parentWindowHwnd is null or Zero");
                return false;
            }
        }

        public async System.Threading.Tasks.Task<bool> CreateShortcutEntry(WellavexEnvironment.CreateShortcutEntryParams p)
        {
            await _pipeManager.InitPipes(_strWellavexExe);

            if (p != null && p.ParentWindowHwnd != IntPtr.Zero)
            {
                return _pipeManager.CreateShortcutEntry(p);
            }
            else
            {
                Log<Ambits.WellaVex>.Warn("CreateShortcutEntry: parentWindowHwnd is null or Zero");
                return false;
            }
        }

        /// <summary>
        /// Refused with false when no owner window handle is given. Otherwise the process result is
        /// returned unchanged.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ModifyConnectionEntry(IntPtr parentWindowHwnd, string language, string name, string uuid)
        {
            await _pipeManager.InitPipes(_strWellavexExe);

            if (parentWindowHwnd != IntPtr.Zero)
            {
                return _pipeManager.ModifyConnectionEntry(parentWindowHwnd, language, name, uuid);
            }
            else
            {
                Log<Ambits.WellaVex>.Warn("ModifyConnectionEntry: parentWindowHwnd is null or Zero");
                return false;
            }
        }

        /// <summary>
        /// Same guard as ModifyConnectionEntry, applied to shortcut entries.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ModifyShortcutEntry(IntPtr parentWindowHwnd, string language, string name, string uuid)
        {
            await _pipeManager.InitPipes(_strWellavexExe);

            if (parentWindowHwnd != IntPtr.Zero)
            {
                return _pipeManager.ModifyShortcutEntry(parentWindowHwnd, language, name, uuid);
            }
            else
            {
                Log<Ambits.WellaVex>.Warn("ModifyShortcutEntry: parentWindowHwnd is null or Zero");
                return false;
            }
        }

        /// <summary>
        /// Spawns a new backend session inside the process from an already running one and records
        /// what has to happen once it exists. It needs pipe protocol 14 or higher and at least one
        /// running session. Otherwise it returns false and the caller creates a session the normal
        /// way.
        /// </summary>
        private bool NewBackendSession(IWellaVexSessionParameters p, WellavexSession session, string okcode)
        {
            if (_pipeManager.PipeProtocolVersion >= 14)
            {
                var runningSessions = _sessionLists.GetAllRunningSessions();
                if (runningSessions.Count > 0)
                {
                    // By default the first running session of the URL's system is the source, or
                    // the first running one when that system has none. The current tab's session
                    // is preferred when it is among the running ones.
                    var systemSessions = _sessionLists.GetAllRunningSessionsForSystem(p.Url);
                    // Example: running sessions are A on system X and B on system Y, and the URL
                    // is for Y. B is chosen, but if the current tab holds A, the loop below picks
                    // A even though it belongs to another system.
                    var oldSession = systemSessions.Count > 0 ? systemSessions[0] : runningSessions[0];
                    if (p.SessionIdOfCurrentTab.IsSet())
                    {
                        // The current tab's session is searched among all running sessions, not
                        // only those of the URL's system, and the first id match wins.
                        foreach (var wellavexSession in runningSessions)
                        {
                            if (wellavexSession.SessionId == p.SessionIdOfCurrentTab)
                            {
                                oldSession = wellavexSession;
                                Log<Ambits.WellaVex>.Verbose("Using the current selected session id (" + oldSession.SessionId + ") to create new backend session");
                                break;
                            }
                        }
                    }

                    //test, if parent window is set 
                    if (p.ParentWindow != null)
                    {
                        // Same inplace wrapper step as in CreateSession. An external session keeps
                        // a null parent.
                        session.Wrapper = _sessionService.CreateWrapper(p.ParentWindow);
                        Log<Ambits.WellaVex>.Debug("Creating new inplace WELLAVEX session (parent ", p.ParentWindow.Handle.ToString("X"), " wrapper ", session.Wrapper.Handle.ToString("X"), ")");
                        p.ParentWindow = session.Wrapper;
                    }

                    Log<Ambits.WellaVex>.Verbose("Sending new session command to WELLAVEX with existing session id (" + oldSession.SessionId + ")");
                    // Added before the command is sent, so that its SessionCreated finds it.
                    _sessionLists.AddStartingSession(session);
                    // The command names the source session, and the process creates the new
                    // session from it.
                    _pipeManager.NewSession(oldSession.SessionId, p);

                    // Stores the URL, session and ok code, so that NeedToStartTransaction and
                    // TryToNavigateInNewBackendSession can act when the new session reports
                    // itself.
                    _newSessionParameter = new NewBackendSessionParameter(p, session, okcode);
                    Log<Ambits.WellaVex>.Verbose("Waiting for SessionCreated event from WELLAVEX to navigate to transaction or start okcode. We are waiting for expected session Id: " + session.SessionId);

                    return true;
                }
            }
            // Reached both when the protocol is below 14 and when no session is running. In either
            // case the caller takes the normal creation path.
            Log<Ambits.WellaVex>.Verbose("Pipe protocol (" + _pipeManager.PipeProtocolVersion + ") insufficient to create new session with commands. Needed protocol version is 14 or higher");

            return false;
        }

        /// <summary>
        /// Both outputs stay null unless the session is running. For a starting or unknown session
        /// only a warning is logged, and the caller has to ask again later.
        /// </summary>
        public void GetScriptingEngine(string sessionId, out string rotName, out System.Security.SecureString oneTimeKey)
        {
            using (new Footprint("SessionManager.GetScriptingEngine", WellavexSession.GetTraceId(sessionId)))
            {
                rotName = null;
                oneTimeKey = null;

                // Only running sessions are asked, because the process can hand out the engine
                // only for a session it has already created.
                var session = _sessionLists.FindRunningSession(sessionId);
                if (session != null)
                {
                    _pipeManager.GetScriptingEngine(sessionId, out rotName, out oneTimeKey);
                }
                else
                {
                    session = _sessionLists.FindStartingSession(sessionId);
                    if (session == null)
                    {
                        Log<Ambits.WellaVex>.Warn("Session not found, maybe already destroyed or shutdown");
                    }
                    else
                    {
                        Log<Ambits.WellaVex>.Warn("Session is starting, call later again");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the navigation reached a running session. A starting session is marked
        /// to navigate once it exists, and false for an unknown id tells the caller to create a new
        /// session.
        /// </summary>
        public bool NavigateTo(string sessionId, WellavexUrl url)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", url))
            {
                // allow navigation in a starting session, which is currently not created => wait for session creation
                // otherwise the session will be destroyed, but allow also the navigation for a sessionDestroy session
                // that session is destroyed after huge time of no navigation
                // and that timer should not be aborted by this navigation
                var session = _sessionLists.FindRunningSession(sessionId);

                if (session != null)
                {
                    return _pipeManager.NavigateTo(sessionId, url);
                }

                session = _sessionLists.FindStartingSession(sessionId);
                if (session == null)
                {
                    Log<Ambits.WellaVex>.Debug("Session was already destroyed or shutdown and therefore reuse not possible => create a new session ");
                    return false;
                }

                // The result of marking decides the return value, so a starting session that
                // refuses the mark also makes the caller create a new one.
                return session.TryMarkForRestart(url);
            }
        }

        /// <summary>
        /// Forwarded directly to the pipe without a lookup in the session lists, as are the next
        /// three calls.
        /// </summary>
        public bool StopTransaction(string sessionId)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
            {
                return _pipeManager.StopTransaction(sessionId);
            }
        }

        public void KeepAlive(string sessionId)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
            {
                _pipeManager.KeepAlive(sessionId);
            }
        }

        public void OpenScriptingRecordingDialog(string sessionId)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
            {
                _pipeManager.OpenScriptingRecordingDialog(sessionId);
            }
        }

        public void ChangeInsertMode(string sessionId, bool insert)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
            {
                _pipeManager.ChangeInsertMode(sessionId, insert);
            }
        }

        /// <summary>
        /// The ok code is recorded in the running session before sending, even if the send then
        /// fails. An unknown id skips the recording but still sends.
        /// </summary>
        public bool SendOkCode(string sessionId, string okcode)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", okcode))
            {
                //save current okcode in session for sysinfo encoding later..
                var session = _sessionLists.FindRunningSession(sessionId);
                session?.ParseOkCode(okcode);

                return _pipeManager.SendOkCode(sessionId, okcode);
            }
        }

        public bool NotifyAppearanceSettingsChanged()
        {
            return _pipeManager.NotifyAppearanceSettingsChanged();
        }

        public bool SendAiJouleIntegration(string sessionId, WellaVexAiJouleIntegration wellaVexAiJouleIntegration)
        {
            return _pipeManager.AiJouleIntegration(sessionId, wellaVexAiJouleIntegration);
        }

        /// <summary>
        /// Broadcasts the bootstrap info to each active session, which then handles it on its own.
        /// Nothing is sent through the pipe directly here.
        /// </summary>
        public void JouleBootstrapInfoIsAvailable(WellaVexAiJouleIntegration wellaVexAiJouleIntegration)
        {
            // send the message to all active sessions.
            var sessions = _sessionLists.GetAllActiveSessions();
            foreach (var wellavexSession in sessions)
            {
                wellavexSession.JouleBootstrapInfoIsAvailable(wellaVexAiJouleIntegration);
            }
        }

        public bool SendFkey(string sessionId, uint[] keycodes)
        {
            return _pipeManager.SendFkey(sessionId, keycodes);
        }

        /// <summary>
        /// Only a running session in state SessionCreated is notified. Any other case is logged and
        /// dropped.
        /// </summary>
        public void OnMainframeActivated(string sessionId, bool restoreFocus)
        {
            var session  = _sessionLists.FindRunningSession(sessionId);

            // important: don't send to a session that is destroyed or not created yet! Otherwise we will create a new session with the session id!
            if (session != null && session.State == WellavexSession.StateT.SessionCreated)
            {
                _pipeManager.OnMainframeActivated(sessionId, restoreFocus);
            }
            else
            {
                Log<Ambits.WellaVex>.Debug("WARNING: skipping OnMainframeActivated for session that is not created yet (restoreFocus=", restoreFocus, ")");
            }
        }

        /// <summary>
        /// Same guard as OnMainframeActivated, for deactivation.
        /// </summary>
        public void OnMainframeDeactivated(string sessionId)
        {
            var session = _sessionLists.FindRunningSession(sessionId);
            if (session != null && session.State == WellavexSession.StateT.SessionCreated)
            {
                _pipeManager.OnMainframeDeactivated(sessionId);
            }
            else
            {
                Log<Ambits.WellaVex>.Debug("skipping OnMainframeDeactivated for a session that is destroyed or not created yet");
            }
        }

        /// <summary>
        /// Same guard as OnMainframeActivated, for entering and leaving a move or resize.
        /// </summary>
        public void OnMainframeSizeMove(string sessionId, bool enter)
        {
            var session = _sessionLists.FindRunningSession(sessionId);
            // important: don't send to a session that is destroyed or not created yet! Otherwise we will create a new session with the session id!
            if (session != null && session.State == WellavexSession.StateT.SessionCreated)
            {
                _pipeManager.OnMainframeSizeMove(sessionId, enter);
            }
            else
            {
                Log<Ambits.WellaVex>.Debug("WARNING: skipping OnMainframeSizeMove for session that is not created yet (enter=", enter, ")");
            }
        }

        /// <summary>
        /// Sends the key sequence that the log names as Shift-F3, F3 and F12 to a running session.
        /// The state becomes BackKeysSent only when the send succeeded, and an unknown id yields
        /// false.
        /// </summary>
        public bool SendBackKeys(string sessionId)
        {
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
            {
                var session = _sessionLists.FindRunningSession(sessionId);
                if (session != null)
                {
                    Log<Ambits.WellaVex>.Debug("Send {Shift-F3, F3, F12} to running WELLAVEX session " + session);
                    uint[] keycodes = { 15u, 3u, 12u };
                    if (SendFkey(sessionId, keycodes))
                    {
                        session.SetState(WellavexSession.StateT.BackKeysSent);
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A running session is marked Destroying and destroyed through the pipe. A starting
        /// session cannot be destroyed yet, because the process has not created it, so it moves to
        /// the to-destroy list and is handled when it appears. An unknown id changes nothing.
        /// </summary>
        public void DestroySession(string sessionId)
        {
            using (new Footprint("SessionManager.DestroySession", WellavexSession.GetTraceId(sessionId)))
            {
                var session = _sessionLists.FindRunningSession(sessionId);
                if (session != null)
                {
                    Log <Ambits.WellaVex>.Debug("Destroying running WELLAVEX session " + session);
                    session.SetState(WellavexSession.StateT.Destroying);
                    _pipeManager.DestroySession(sessionId);
                }
                else
                {
                    session = _sessionLists.FindAndRemoveStartingSession(sessionId);
                    if (session != null)
                    {
                        Log<Ambits.WellaVex>.Debug("Destroying starting WELLAVEX session " + session);
                        session.SetState(WellavexSession.StateT.StartingAndSoonDestroyed);
                        _sessionLists.AddSessionToDestroy(session);
                    }
                }

                //hide wrapper in order to prevent that WELLAVEX triggers AppDeactivated during WELLAVEX session creation/destruction! (after approx 45s)
                if (session != null && session.Wrapper != null)
                    _sessionService.HideWrapper(session.Wrapper, session.WrapperWndHandle);
            }
        }

        /// <summary>
        /// Destroys every cached session through the pipe, once only. After that,
        /// IsCachingNecessary refuses new caching until ResetCacheDestroyed runs.
        /// </summary>
        public void DestroyCachedSessions()
        {
            using (new Footprint("SessionManager.DestroyCachedSessions"))
            {
                if (!_cacheDestroyed)
                {
                    // Copied first, so the loop does not walk the live cached collection while
                    // destroy calls run.
                    List<WellavexSession> cachedSessions = new List<WellavexSession>(_sessionLists.GetCachedSessions());
                    foreach (var session in cachedSessions)
                    {
                        Log<Ambits.WellaVex>.Debug("Destroying cached WELLAVEX session " + session);
                        session.SetState(WellavexSession.StateT.Destroying);
                        _pipeManager.DestroySession(session.SessionId);
                    }
                    _cacheDestroyed = true;
                }
            }
        }

        /// <summary>
        /// Allows caching again after DestroyCachedSessions.
        /// </summary>
        public void ResetCacheDestroyed()
        {
            _cacheDestroyed = false;
        }

        /// <summary>
        /// Caching is needed only for the last compatible session of a host and client. With a
        /// count of 1 the session is the only one left and is cached, while with a count of 2
        /// another session still covers the system. It is never needed after the cache was
        /// destroyed.
        /// </summary>
        private bool IsCachingNecessary(IWellaVexSession session)
        {
            string systemId = session.CurrentHost;
            string client = session.CurrentClient;

            var countSameSystemIdSessions =  _sessionLists.CountCompatibleSessions(systemId, client, true);
            if (countSameSystemIdSessions <= 1 && !_cacheDestroyed)
                return true;

            return false;
        }

        /// <summary>
        /// Unknown ids yield false. Otherwise the overload below decides.
        /// </summary>
        public bool AddSessionToCacheIfNecessary(string sessionId)
        {
            var session = _sessionLists.FindRunningSession(sessionId);

            if (session == null)
                return false;

            return AddSessionToCacheIfNecessary(session);
        }

        /// <summary>
        /// Keeps a session alive in the hidden cache instead of closing it. A clone takes over the
        /// wrapper and the pipe listener, the original object becomes a zombie, and the clone
        /// navigates once to clear old messages. It returns false when there is no live wrapper or
        /// caching is not needed.
        /// </summary>
        public bool AddSessionToCacheIfNecessary(WellavexSession session)
        {
            if (session == null || session.WellavexWrapper == null || session.WellavexWrapper.IsDisposed) return false; // nothing to do..

            if (!IsCachingNecessary(session))
            {
                Log<Ambits.WellaVex>.Debug("Caching is not necessary:", session);
                return false;
            }

            using (new Footprint("AddSessionToCacheIfNecessary", WellavexSession.GetTraceId(session.SessionId)))
            {
                //check that session is idle/in start-transaction
                Trace.Assert(session.CurrentTransaction=="S000");

                var cachedSession = session.CloneForCaching();
                cachedSession.SetState(WellavexSession.StateT.Cached);

                // The hidden container is created on the first caching, and CreateControl gives it
                // a window handle so that wrappers can be re-parented into it.
                if (_cacheContainerControl == null)
                {
                    //Create a control which serves as parent for cached WELLAVEX wrappers
                    _cacheContainerControl = new WellavexWrapperCache();
                    _cacheContainerControl.CreateControl();
                }

                cachedSession.WellavexWrapper.Parent = _cacheContainerControl;

                // The original is removed under its real id before MarkAsZombie replaces that id.
                _sessionLists.RemoveSession(session.SessionId);
                MarkAsZombie(session, WellavexSession.StateT.ClonedForCaching);
                _sessionLists.AddCachedSession(cachedSession);

                // now set new session as listener to the pipe (changes the main window hwnd at listener side..)
                _pipeManager.ReplaceSessionListener(cachedSession.SessionId, cachedSession);

                Log<Ambits.WellaVex>.Debug("Try to navigate again to transaction " + cachedSession.CurrentTransaction + " in cached Session + " + cachedSession.SessionId + " to delete old session messages");
                _pipeManager.NavigateTo(cachedSession.SessionId, cachedSession.CurrentTransaction);
                return true;
            }
        }

        /// <summary>
        /// Reverses AddSessionToCacheIfNecessary. The cached state is copied into the caller's
        /// session, the wrapper moves into parentControl and is sized to it, the cached entry is
        /// dropped and zombified, and the session becomes running and receives the pipe events.
        /// </summary>
        private void RemoveSessionFromCache(WellavexSession session, CachedWellavexSession cachedSession, Control parentControl)
        {
            using (new Footprint("RemoveSessionFromCache", WellavexSession.GetTraceId(cachedSession.SessionId)))
            {
                //restore state..
                session.CloneFrom(cachedSession);
                session.SetState(WellavexSession.StateT.SessionCreated);

                //move control back to NWBC-GUI..
                session.WellavexWrapper.Parent = parentControl;

                // Sizes are compared first, so a wrapper that already fits is not resized.
                if (session.WellavexWrapper.Size != parentControl.Size)
                {
                    Log.Verbose("Cached Session has different control size -> need resize");
                    session.WellavexWrapper.Size = parentControl.Size;
                }
                else
                {
                    Log.Verbose("Cached Session has same control size -> don't need resize");
                }

                // Removed under its id before MarkAsZombie overwrites that id on the cached
                // object.
                _sessionLists.FindAndRemoveCachedSession(cachedSession.SessionId);
                MarkAsZombie(cachedSession, WellavexSession.StateT.None);
                _sessionLists.AddRunningSession(session);

                // now set new session as listener to the pipe (changes the main window hwnd at listener side..)
                _pipeManager.ReplaceSessionListener(session.SessionId, session);
            }
        }

        /// <summary>
        /// Puts a fixed marker in place of the id and resets the transaction data. Lookups by the
        /// real id then no longer find this stale object, and the id is free for the object that
        /// took over.
        /// </summary>
        private static void MarkAsZombie(WellavexSession session, WellavexSession.StateT newState)
        {
            session.SessionId = "<ZOMBIE>";
            session.SetState(newState);
            session.ResetCurrentTransactionEtc();
        }

        /// <summary>
        /// Disposes the wrapper and drops the session from the lists. OnSessionShutdown below only
        /// disposes the wrapper.
        /// </summary>
        public void OnSessionDestroyed(WellavexSession session)
        {
            if (session.Wrapper != null)
                _sessionService.DisposeWrapper(session.Wrapper);
            _sessionLists.RemoveSession(session.SessionId);
        }

        public void OnSessionShutdown(WellavexSession session)
        {
            if (session.Wrapper != null)
                _sessionService.DisposeWrapper(session.Wrapper);
        }

        /// <summary>
        /// Shutdown started from this side: the lists and the pipe are shut down, then the instance
        /// is cleared. OnShutdown does the same without touching the pipe.
        /// </summary>
        public void DoShutdown(string reason)
        {
            _sessionLists.DoShutdown(reason);
            _pipeManager.Shutdown(reason);
            _instance = null;
        }

        public void OnShutdown(string reason)
        {
            _sessionLists.OnShutdown(reason);
            _instance = null;
        }

        /// <summary>
        /// True only when the system has running sessions and each of them is busy. No sessions, or
        /// any idle one, gives false.
        /// </summary>
        public bool AllSessionsBusyForSystem(WellavexUrl url)
        {
            var runningSessionsForSystem = _sessionLists.GetAllRunningSessionsForSystem(url);
            //See also decision tree: SessionLists.AddStartingSession(...)

            if (runningSessionsForSystem.Count == 0) return false;

            foreach (var session in runningSessionsForSystem)
            {
                if (!session.GetSessionInfos().IsBusy) return false;
            }
            return true;
        }

        /// <summary>
        /// An unknown id counts as not busy.
        /// </summary>
        public bool IsSessionBusy(string sessionId)
        {
            var oldSession = _sessionLists.FindRunningSession(sessionId);
            if (oldSession != null && oldSession.GetSessionInfos().IsBusy)
                return true;

            return false;
        }

        /// <summary>
        /// True while the pending spawn request matches sessionId, and the request is then left for
        /// TryToNavigateInNewBackendSession. A request that does not match is dropped, so it cannot
        /// fire for a later session.
        /// </summary>
        public bool NeedToStartTransaction(string sessionId)
        {
            using (new Footprint())
            {
                if (_newSessionParameter != null)
                {
                    //Check if new created session is just missing a navigation or a okcode start?
                    if (_newSessionParameter.IsValid(sessionId))
                    {
                        //Try to navigate after a new backend session was created
                        Log<Ambits.WellaVex>.Verbose("Found a valid new session parameter. Seems that NWBC triggers a new session because of busy states and now wants to navigate to a certain transaction");
                        return true;
                    }

                    Log<Ambits.WellaVex>.Verbose("No valid NewSessionParameter for sessionId (" + sessionId + ") found");
                    _newSessionParameter = null;
                }
                return false;
            }
        }

        /// <summary>
        /// For the matching new session, an ok code takes precedence over the URL transaction.
        /// Navigation happens only when the URL has a transaction, and the request is cleared in
        /// every matching case.
        /// </summary>
        public void TryToNavigateInNewBackendSession(string sessionId)
        {
            using (new Footprint())
            {
                if (_newSessionParameter != null && _newSessionParameter.IsValid(sessionId))
                {
                    //Start ok code first..
                    if (_newSessionParameter.NeedToStartOkCode)
                    {
                        Log<Ambits.WellaVex>.Verbose("After creating new backend session by NewSession Command, we try to start okcode: " + _newSessionParameter.OkCode);
                        _pipeManager.SendOkCode(sessionId, _newSessionParameter.OkCode);
                    }
                    else
                    {
                        var url = _newSessionParameter.Parameter.Url;
                        if (url != null && url.Transaction.IsSet())
                        {
                            Log<Ambits.WellaVex>.Verbose("After creating new backend session by NewSession Command, we try to navigate to the following transaction: " + url.Transaction);
                            _pipeManager.NavigateTo( sessionId, url);
                        }
                    }
                    _newSessionParameter = null;
                }
            }
        }

        public void GetSessionInfos(string sessionId, out SessionInfos infos)
        {
            _pipeManager.GetSessionInfos(sessionId, out infos);
        }

        public void SubscribeToHotkeys(string id, KeyDef[] keydefs)
        {
            _pipeManager.SubscribeToHotkeys(id, keydefs);
        }

        public void RemoveSessionFromSessionList(string sessionId)
        {
            _pipeManager.RemoveSessionListener(sessionId);
        }

        public bool SetFocus(string id, FocusAction focusAction, bool groupMode, System.Windows.Rect currentScreenFocusRect)
        {
            return _pipeManager.SetFocus(id, focusAction, groupMode, currentScreenFocusRect);
        }

        public void InitLsapi(int version, string features, LsapiConnectionType type, string loginUrl)
        {
            _pipeManager.InitLsapi(version, features, (int)type, loginUrl);
        }

        public string GetUserForReusableSessions(string systemId, string client, string language)
        {
            return _sessionLists.GetUserForReusableSessions(systemId, client, language);
        }

        public int GetSessionCount(string systemId, string client, string user, string language, RfcDestinationDetails rfcDetails)
        {
            return _sessionLists.GetSessionCount(systemId, client, user, language, rfcDetails);
        }

        /// <summary>
        /// Called when the process reports a new main frame window. A session the backend already
        /// started there is taken out of the running list. The starting or to-destroy session
        /// waiting for that window, or else a new one, is registered as running and becomes the
        /// pipe listener, and its id is returned.
        /// </summary>
        public string CreateNewSessionId(IntPtr hWndMainFrame, out ISessionListener newListener)
        {
            using (new Footprint())
            {
                // The backend session found here is not kept. Its recorded pipe events are handed
                // to the waiting session below.
                var session = _sessionLists.FindAndRemoveRunningSession(hWndMainFrame);
                if (session != null)
                {
                    Log<Ambits.WellaVex>.Debug("Found already running WELLAVEX session, which was probably started earlier by backend" + session);
                    Log<Ambits.WellaVex>.Debug("==> Removed this backend session from running list to switch to the new session related to the internal GUI wrapper window");
                }

                // Starting sessions are searched before those already marked for destruction, and
                // the match is removed from its list.
                var oldSession = _sessionLists.FindAndRemoveStartingSession(hWndMainFrame) ??
                                 _sessionLists.FindAndRemoveSessionToDestroy(hWndMainFrame);
                if (oldSession != null)
                {
                    if (session != null)
                    {
                        //take the pipe-events from the session created by backend in "stopping state" to the session wrapped by gui
                        session.ActivateSessionEventRecording(false);
                        Log<Ambits.WellaVex>.Debug($"Take over {session.RecordedEvents.Count} pipe events from darkSession({session.SessionId}) to new running session({oldSession.SessionId})");
                        oldSession.RecordedEvents = session.RecordedEvents;
                    }
                }
                else
                {
                    WellavexSession newSession = null;
                    // The service may supply the session object; otherwise, or when it gives none,
                    // a fallback with the next counter id is created.
                    if (_sessionService != null)
                    {
                        newSession = _sessionService.GetNewSession(hWndMainFrame);
                    }

                    if (newSession == null)
                    {
                        var newSessionId = "BackendSession #" + _nBackendSessionCounter++;
                        newSession = new WellavexSession(newSessionId, WellavexEnvironment.CurrentAccSettings());
                    }
                    else if (!newSession.SessionId.IsSet())
                    {
                        // A service session without an id also gets a counter id. An id it already
                        // has is kept.
                        newSession.SessionId = "BackendSession #" + _nBackendSessionCounter++;
                    }

                    oldSession = newSession;
                    Log<Ambits.WellaVex>.Debug("Unknown WELLAVEX session started by backend or via /o" + newSession);
                }

                // Every path ends here, so the returned id always belongs to a running session.
                _sessionLists.AddRunningSession(oldSession);
                newListener = oldSession;

                return oldSession.SessionId;
            }
        }

        /// <summary>
        /// Creates a placeholder running session for a backend session that has no window yet,
        /// named with the next waiting counter. SetParentForBackendSession later replaces it by id.
        /// </summary>
        public string CreateNewWaitingSessionId(out ISessionListener newListener)
        {
            using (new Footprint())
            {
                WellavexSession newSession = null;
                var newSessionId = "WaitingSession #" + _nWaitingSessionCounter++;
                if (_sessionService != null)
                {
                    newSession = _sessionService.GetNewWaitingSession();
                    newSession.SessionId = newSessionId;
                }
                else
                {
                    newSession = new WellavexSession(newSessionId, WellavexEnvironment.CurrentAccSettings());
                }

                Log<Ambits.WellaVex>.Debug("WELLAVEX session started by backend or via /o => created a waiting session" + newSession);
                _sessionLists.AddRunningSession(newSession);
                newListener = newSession;

                return newSession.SessionId;
            }
        }

        /// <summary>
        /// Null for ids that are not running.
        /// </summary>
        public SessionId GetSessionIdFromList(string sessionId)
        {
            var session = _sessionLists.FindRunningSession(sessionId);
            return session?.SessionIdObject;
        }

        /// <summary>
        /// True only when all of these hold: the modal session is running, the starting session
        /// exists, at least six sessions are running, and isModal is set.
        /// </summary>
        public bool PossibleMaxSessionReachedState(string modalSessionId, string startingSessionId, bool isModal)
        {
            var runningSessionAvailable = _sessionLists.FindRunningSession(modalSessionId) != null;
            var startingSessionAvailable = _sessionLists.FindStartingSession(startingSessionId) != null;
            bool allSessionsAreOpen = _sessionLists.GetAllRunningSessions().Count >= 6;
            return runningSessionAvailable && startingSessionAvailable && allSessionsAreOpen && isModal;
        }

        /// <summary>
        /// Hidden window that parents cached wrappers while they have no visible parent.
        /// </summary>
        private class WellavexWrapperCache : UserControl
        {
            private const int CS_VREDRAW = 0x0001;
            private const int CS_HREDRAW = 0x0002;
            private const int WS_VISIBLE = 0x10000000;

            protected override CreateParams CreateParams
            {
                get
                {
                    // Starts from the base parameters and only changes the caption, the redraw
                    // class styles and visibility.
                    CreateParams createParams = base.CreateParams;
                    createParams.Caption = "WellavexCache";
                    createParams.ClassStyle |= CS_VREDRAW | CS_HREDRAW;
                    // WS_VISIBLE is removed, so the window is created hidden. CS_VREDRAW and
                    // CS_HREDRAW make it redraw whenever its size changes.
                    createParams.Style &= ~WS_VISIBLE;
                    return createParams;
                }
            }
        }
    }
}
