using System;
using System.Security;
using System.Windows;
using System.Windows.Forms;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	/// <summary>
	/// Singleton session manager of the WELLAVEX COM service.
	///
	/// Owns the WellaVex main process (via its child PipeManager) and the lists of starting,
	/// running and cached sessions hosted in that process.
	///
	/// Lifetime: the PipeManager is created in the constructor, but the WellaVex process itself
	/// is not started until the first session creation.
	/// </summary>
	class SessionManager : INewSessionListener
	{
		/// <summary>
		/// Container control that hosts the WELLAVEX sessions (backend sessions) which have no transaction activated.
		/// Therefore they can be reused by all kind of available tabs
		/// </summary>
		private class WellavexWrapperCache: UserControl
		{
			/// <summary>
			/// avoid destroying of the WELLAVEX ContainerControl at startup
			/// </summary>
			/// <returns></returns>
			protected override CreateParams CreateParams
			{
				get
				{
					var result = base.CreateParams;
					// Caption only labels the hidden cache window so it can be told apart from
					// other host controls.
					result.Caption = "WellavexCache";
					// The two class-style bits are OR-ed into the window class style; their
					// meaning comes from the Win32 class-style constants and is not restated here.
					result.ClassStyle |= 0x00000002 | 0x00000001;
					// Clears one window-style bit from the base style; unchecked is needed because
					// the complement of the constant does not fit a positive int literal
					// conversion.
					result.Style &= unchecked(~(int)0x10000000);
					return result;
				}
			}
		}

		/// <summary>
		/// Set by Create and cleared by DoShutdown and OnShutdown, so callers of INSTANCE must
		/// expect null after a shutdown.
		/// </summary>
		private static SessionManager _instance;
		/// <summary>
		/// Holds at most one pending new-backend-session request; a second request overwrites the
		/// first, and it is cleared whenever CreateSession starts.
		/// </summary>
		private NewBackendSessionParameter _newSessionParameter;
		private readonly PipeManager _pipeManager;
		/// <summary>
		/// Once true, IsCachingNecessary always answers false until ResetCacheDestroyed clears it,
		/// so no session is cached in between.
		/// </summary>
		private bool _cacheDestroyed;
		/// <summary>
		/// Static and created lazily on first caching, so all SessionManager instances share one
		/// hidden parent for cached wrappers and it survives DoShutdown.
		/// </summary>
		private static WellavexWrapperCache _cacheContainerControl;

		/// <summary>
		/// Static counters keep ids unique across instances; they are incremented without locking,
		/// so callers are expected to come from one thread.
		/// </summary>
		private static int _nBackendSessionCounter;
		private static int _nWaitingSessionCounter;

		private readonly IWellavexSessionService _sessionService;

		/// <summary>
		/// Full path to the WELLAVEX executable (wellavex.exe), handed in at creation and used
		/// to start WELLAVEX.
		/// </summary>
		private readonly string _strWellavexExe;

		/// <summary>
		/// The current session manager instance, or null if none was created or it was shut down
		/// </summary>
		public static SessionManager INSTANCE
		{
			get { return _instance; }
		}

		/// <summary>
		/// Creates and initialises the session manager instance. The WellaVex main process itself
		/// is started lazily on the first session creation.
		/// </summary>
		/// <param name="sessionService"></param>
		/// <param name="pipeListener"></param>
		/// <param name="dialogListener"></param>
		/// <param name="theme"></param>
		/// <param name="fontSize"></param>
		/// <param name="strWellavexExe">Full path to wellavex.exe</param>
		public static void Create(IWellavexSessionService sessionService, IPipeListener pipeListener, IWellaVexLogonDialogListener dialogListener, WellavexUrl.Theme theme, double fontSize, string strWellavexExe)
		{
			_instance = new SessionManager(sessionService, pipeListener, dialogListener, theme, fontSize, strWellavexExe);
		}

		private readonly SessionLists _sessionLists = new SessionLists();

		/// <summary>
		/// Private constructor - build an instance via Create(). The WELLAVEX process itself is
		/// deferred to the first session creation.
		/// </summary>
		private SessionManager(IWellavexSessionService sessionService, IPipeListener pipeListener, IWellaVexLogonDialogListener dialogListener, WellavexUrl.Theme theme, double fontSize, string strWellavexExe)
		{
			_sessionService = sessionService;
			_strWellavexExe = strWellavexExe;
			// The pipe manager receives this instance as its new-session listener, so callbacks
			// may arrive before any session is created.
			_pipeManager = new PipeManager(this, pipeListener, dialogListener, theme, fontSize);
		}

		#region implementation of ISessionManager

		/// <summary>
		/// Enqueue a request to create the session and sets up information for further
		/// communication about this session
		/// </summary>
		/// <param name="parameter"></param>
		/// <param name="session"></param>
		/// <param name="tag"></param>
		public void CreateSession(WellavexEnvironment.CreateSessionParameter parameter, WellavexSession session, object tag)
		{
			using (new Footprint("SessionManager.CreateSession", session))
			{
				// Start the WellaVex main process on demand
				_pipeManager.InitPipes(_strWellavexExe);

				// Clears any stale request so NeedToStartTransaction only matches the request made
				// by this call.
				_newSessionParameter = null;

				bool allBusy = AllSessionsBusy();
				bool newGuiTab = IsNewGuiTab(tag);
				// Non-short-circuit OR; both flags are already computed so the logging below can
				// report either reason.
				if (allBusy | newGuiTab)
				{
					if (allBusy)
						Log<Ambits.WellaVex>.Warn("All running WELLAVEX sessions are busy at the moment. We will fail to create a new session. Try to start fallback mechanism.... !!!!");
					if (newGuiTab)
						Log<Ambits.WellaVex>.Verbose("Plus tab page was pressed. Ask GUI to create a new backend session");

					// Only on success is the session tracked as starting and the method left; on
					// failure the normal cached/new path below still runs.
					if (NewBackendSession(parameter, session))
					{
						_sessionLists.AddStartingSession(session);
						return;
					}
				}

				// try to find a matching cached session for this system + client
				var url = parameter.Url;
				// A cached session is reused only for the same host and client; null means a fresh
				// session must be requested from the GUI.
				var cachedSession = _sessionLists.FindCompatibleCachedSession(url.Host, url.Client);
				// A cached session lives in a wrapper, so an external session is always a new one.
				if (cachedSession == null || parameter.ParentWindow == null)
				{
					if (parameter.ParentWindow != null)
					{
						session.Wrapper = _sessionService.CreateWrapper(parameter.ParentWindow);
						Log<Ambits.WellaVex>.Debug("Creating new inplace WELLAVEX session (parent ", parameter.ParentWindow.Handle.ToString("X"), " wrapper ", session.Wrapper.Handle.ToString("X"), ")");
						// From here on the parameter points at the wrapper, so the GUI embeds into
						// the wrapper and not into the caller's control.
						parameter.ParentWindow = session.Wrapper;
					}
					else
					{
						Log<Ambits.WellaVex>.Debug("Creating new external WELLAVEX session");
					}

					// Added before the pipe call so that CreateNewSessionId can find and move it
					// when the GUI reports the new main frame.
					_sessionLists.AddStartingSession(session);

					// Passed by ref, so IsReusePossible may also change other fields of the
					// parameter before it is sent.
					parameter.ReuseGuiConnection = _sessionLists.IsReusePossible(url.SystemId, ref parameter);

					_pipeManager.CreateSession(parameter);
				}
				else
				{
					// The session takes over the cached session's id inside
					// RemoveSessionFromCache, which is why NavigateTo below uses
					// session.SessionId.
					RemoveSessionFromCache(session, cachedSession, parameter.ParentWindow);
					_pipeManager.NavigateTo(session.SessionId, url);
				}
			}
		}


		/// <summary>
		/// Check if the action behind the tag is a new GUI tab action
		/// </summary>
		/// <param name="tag"></param>
		/// <returns>boolean</returns>
		private bool IsNewGuiTab(object tag)
		{
			var tagString = tag as string;
			// Matches only the exact string "NewTab"; any non-string tag, null or empty string is
			// not a new-tab request.
			if (!string.IsNullOrEmpty(tagString) && tagString == "NewTab")
				return true;
			return false;
		}


		/// <summary>
		/// Sets parent windows for a new backend session
		/// </summary>
		/// <param name="index"></param>
		/// <param name="waitingSessionId"></param>
		/// <param name="parentWindow"></param>
		/// <param name="session"></param>
		/// <returns></returns>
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

				// Order matters: the real session is tracked as starting before the waiting
				// placeholder is dropped, so the id is never absent from both lists.
				_sessionLists.AddStartingSession(session);
				_sessionLists.RemoveSession(waitingSessionId);

				// Without a parent window no pipe call is made and the session stays in the
				// starting list.
				if (parentWindow != null)
				{
					return _pipeManager.SetParentForBackendSession(index, parentWindow.Handle);
				}

				return false;
			}

		}

		/// <summary>
		/// React on changed Tab (activate new active WELLAVEX frame)
		/// </summary>
		/// <param name="sessionIdToHide"></param>
		/// <param name="sessionIdToShow"></param>
		/// <returns>true, if no error occurred</returns>
		public bool TabChanged(string sessionIdToHide, string sessionIdToShow)
		{
			return _pipeManager.TabChanged(sessionIdToHide, sessionIdToShow);
		}

		/// <summary>
		/// Start a transaction in a (new) inplace wellavex session
		/// </summary>
		/// <param name="shortcutPath"></param>
		/// <param name="parentWindow"></param>
		/// <param name="session"></param>
		/// <returns></returns>
		public bool StartSapShortcut(string shortcutPath, Control parentWindow, WellavexSession session)
		{
			_pipeManager.InitPipes(_strWellavexExe);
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

			// An external session (no parent) is still added to the starting list but always
			// reports false.
			return (parentWindow != null && _pipeManager.StartSapShortcut(shortcutPath, parentWindow.Handle));
		}

		/// <summary>
		/// Starts the WellaVex main process now, ahead of the first session creation.
		/// Returns whether WellaVex is now running.
		/// </summary>
		public bool InitPipes()
		{
			_pipeManager.InitPipes(_strWellavexExe);
			return _pipeManager.IsWellavexRunning;
		}

		/// <summary>
		/// Creates a new Connection entry in the SAP Logon Pad on the SAP GUI main frame.
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public bool CreateConnectionEntry(WellavexEnvironment.CreateConnectionEntryParams p)
		{
			_pipeManager.InitPipes(_strWellavexExe);
			// A null parameter or a zero handle is rejected after the GUI has already been started
			// by InitPipes.
			if (p != null && p.ParentWindowHwnd != IntPtr.Zero)
			{
				return _pipeManager.CreateConnectionEntry(p);
			}

			Log<Ambits.WellaVex>.Warn("CreateConnectionEntry: parentWindowHwnd is null or Zero");
			return false;
		}

		/// <summary>
		/// Create a new Favoriten link in the SAP Logon Pad on the SAP GUI main frame
		/// from type teTransaction.
		/// </summary>
		/// <param name="p"></param>
		/// <returns>boolean</returns>
		public bool CreateShortcutEntry(WellavexEnvironment.CreateShortcutEntryParams p)
		{
			_pipeManager.InitPipes(_strWellavexExe);
			if (p != null && p.ParentWindowHwnd != IntPtr.Zero)
			{
				return _pipeManager.CreateShortcutEntry(p);
			}

			Log<Ambits.WellaVex>.Warn("CreateShortcutEntry: parentWindowHwnd is null or Zero");
			return false;
		}

		/// <summary>
		/// Modify a Connection entry in the SAP Logon Pad on the SAP GUI main frame
		/// from type teTransaction with the information from the given entry param.
		/// </summary>
		/// <param name="parentWindowHwnd"></param>
		/// <param name="language"></param>
		/// <param name="name"></param>
		/// <param name="uuid"></param>
		/// <returns>boolean</returns>
		public bool ModifyConnectionEntry(IntPtr parentWindowHwnd, string language, string name, string uuid)
		{
			_pipeManager.InitPipes(_strWellavexExe);
			if (parentWindowHwnd != IntPtr.Zero)
			{
				return _pipeManager.ModifyConnectionEntry(parentWindowHwnd, language, name, uuid);
			}

			Log<Ambits.WellaVex>.Warn("ModifyConnectionEntry: parentWindowHwnd is null or Zero");
			return false;
		}

		/// <summary>
		/// Modify a Favorite link in the SAP Logon Pad on the SAP GUI main frame
		/// from type teTransaction with the information from the given entry param.
		/// </summary>
		/// <param name="parentWindowHwnd"></param>
		/// <param name="language"></param>
		/// <param name="name"></param>
		/// <param name="uuid"></param>
		/// <returns>boolean</returns>
		public bool ModifyShortcutEntry(IntPtr parentWindowHwnd, string language, string name, string uuid)
		{
			_pipeManager.InitPipes(_strWellavexExe);
			if (parentWindowHwnd != IntPtr.Zero)
			{
				return _pipeManager.ModifyShortcutEntry(parentWindowHwnd, language, name, uuid);
			}

			Log<Ambits.WellaVex>.Warn("ModifyShortcutEntry: parentWindowHwnd is null or Zero");
			return false;
		}

		/// <summary>
		/// Tries to create a new WELLAVEX backend session
		/// </summary>
		/// <returns>True, if the creation of the WELLAVEX session is indeterminated </returns>
		private bool NewBackendSession(WellavexEnvironment.CreateSessionParameter parameter, WellavexSession session)
		{
			// The new-session command needs pipe protocol 14 or higher; older GUIs, or no running
			// session, make the caller fall back to the normal creation path.
			if (_pipeManager.PipeProtocolVersion >= 14)
			{
				var allSessions = _sessionLists.GetAllRunningSessions();
				if (allSessions.Count > 0)
				{
					// Use the first running session and ask WELLAVEX to create a new main window and a new session
					var existingSession = allSessions[0];

					if (parameter.ParentWindow != null)
					{
						session.Wrapper = _sessionService.CreateWrapper(parameter.ParentWindow);
						Log<Ambits.WellaVex>.Debug("Creating new inplace WELLAVEX session (parent ", parameter.ParentWindow.Handle.ToString("X"), " wrapper ", session.Wrapper.Handle.ToString("X"), ")");
						parameter.ParentWindow = session.Wrapper;
					}

					Log<Ambits.WellaVex>.Verbose("Sending new session command to WELLAVEX with existing session id (" + existingSession.SessionId + ")");
					_pipeManager.NewSession(existingSession.SessionId, parameter);

					// Stored after the command is sent; NeedToStartTransaction and
					// TryToNavigateInNewBackendSession read it when the GUI reports the new
					// session.
					_newSessionParameter = new NewBackendSessionParameter(parameter, session);
					Log<Ambits.WellaVex>.Verbose("Waiting for SessionCreated event from WELLAVEX to navigate to transaction. We are waiting for expected session Id: " + session.SessionId);

					// True means the request was sent, not that the session exists; completion
					// arrives later through the pipe callbacks.
					return true;
				}
			}

			Log<Ambits.WellaVex>.Verbose("Pipe protocol (" + _pipeManager.PipeProtocolVersion + ") insufficient to create new session with commands. Needed protocol version is 14 or higher");
			return false;
		}


		/// <summary>
		/// Gets the scripting engine
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="rotName"></param>
		/// <param name="oneTimeKey"></param>
		public void GetScriptingEngine(string sessionId, out string rotName, out SecureString oneTimeKey)
		{
			using (new Footprint("SessionManager.GetScriptingEngine", WellavexSession.GetTraceId(sessionId)))
			{
				// Outputs stay null when the session is only starting or unknown, so callers must
				// check for null and retry later.
				rotName = null;
				oneTimeKey = null;

				// WELLAVEX session is already running
				WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
				if (mSession != null)
				{
					_pipeManager.GetScriptingEngine(sessionId, out rotName, out oneTimeKey);
					return;
				}

				// WELLAVEX session is not running yet, but already starting?
				mSession = _sessionLists.FindStartingSession(sessionId);
				if (mSession == null)
				{
					Log<Ambits.WellaVex>.Warn("Session not found, maybe already destroyed or shutdown");
					return;
				}

				Log<Ambits.WellaVex>.Warn("Session is starting, call later again");
			}
		}

		/// <summary>
		/// True if the WellaVex process of this instance is running.
		/// </summary>
		internal bool IsWellavexRunning { get { return _pipeManager != null && _pipeManager.IsWellavexRunning; } }

		/// <summary>
		/// The OS process of this instance's WellaVex, or null when there is no pipe manager.
		/// </summary>
		internal System.Diagnostics.Process WellavexProcess { get { return _pipeManager == null ? null : _pipeManager.WellavexProcess; } }

		/// <summary>
		/// Sends start_transaction command to WELLAVEX for an existing session
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="url"></param>
		/// <returns></returns>
		public bool NavigateTo(string sessionId, WellavexUrl url)
		{
			using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", url))
			{
				WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
				if (mSession != null)
				{
					return _pipeManager.NavigateTo(sessionId, url);
				}

				mSession = _sessionLists.FindStartingSession(sessionId);
				if (mSession == null)
				{
					Log<Ambits.WellaVex>.Debug("Session was already destroyed or shutdown and therefore reuse not possible => create a new session ");
					return false;
				}


				// A starting session cannot receive a navigate yet; the url is remembered for when
				// it has been created, and the result says whether that was accepted.
				return mSession.TryMarkForRestart(url);
			}
		}

		/// <summary>
		/// Sends acTransactionStop command to WELLAVEX
		/// </summary>
		/// <param name="sessionId"></param>
		/// <returns></returns>
		public bool StopTransaction(string sessionId)
		{
			using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
			{
				return _pipeManager.StopTransaction(sessionId);
			}
		}

		/// <summary>
		/// Sends acKeepAlive command to WELLAVEX
		/// </summary>
		/// <param name="sessionId"></param>
		public void KeepAlive(string sessionId)
		{
			using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
			{
				_pipeManager.KeepAlive(sessionId);
			}
		}

		/// <summary>
		/// Open Recording dialog
		/// </summary>
		/// <param name="sessionId"></param>
		public void OpenScriptingRecordingDialog(string sessionId)
		{
			using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
			{
				_pipeManager.OpenScriptingRecordingDialog(sessionId);
			}
		}

		/// <summary>
		/// Sends a simple OK code to WELLAVEX for an existing session
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="okcode"></param>
		/// <returns></returns>
		public bool SendOkCode(string sessionId, string okcode)
		{
			using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", okcode))
			{
				return _pipeManager.SendOkCode(sessionId, okcode);
			}
		}

		/// <summary>
		/// Appearance (theme / font size) of this WELLAVEX instance changed -> propagate to the
		/// running process.
		/// </summary>
		public bool NotifyAppearanceSettingsChanged()
		{
			return _pipeManager.NotifyAppearanceSettingsChanged();
		}

		/// <summary>
		/// Sends fkey command to WELLAVEX to be handled in SapgGui as a
		/// BucMessageType.MESSAGE_HOTKEY message
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="keycodes"></param>
		/// <returns></returns>
		public bool SendFkey(string sessionId, uint[] keycodes)
		{
			return _pipeManager.SendFkey(sessionId, keycodes);
		}

		/// <summary>
		/// notify WellaVex about OnMainframeActivated event
		/// and restore focus if needed
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="restoreFocus"></param>
		public void OnMainframeActivated(string sessionId, bool restoreFocus)
		{
			WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
			// Focus and frame events go only to sessions in state SessionCreated; starting, cached
			// or destroying sessions are skipped.
			if (mSession != null && mSession.State == WellavexSession.StateT.SessionCreated)
			{
				_pipeManager.OnMainframeActivated(sessionId, restoreFocus);
			}
			else
			{
				Log<Ambits.WellaVex>.Debug("WARNING: skipping OnMainframeActivated for session that is not created yet (restoreFocus=", restoreFocus, ")");
			}

		}

		/// <summary>
		/// notify WellaVex about OnMainframeDeactivated event
		/// </summary>
		/// <param name="sessionId"></param>
		public void OnMainframeDeactivated(string sessionId)
		{
			WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
			if (mSession != null && mSession.State == WellavexSession.StateT.SessionCreated)
			{
				_pipeManager.OnMainframeDeactivated(sessionId);
			}
			else
			{
				Log<Ambits.WellaVex>.Debug("skipping OnMainframeDeactivated for a session that is destroyed or not created yet");
			}
		}

		/// <summary>
		///	notify WellaVex about OnMainframeSizeMove event
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="enter"></param>
		public void OnMainframeSizeMove(string sessionId, bool enter)
		{
			WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
			if (mSession != null && mSession.State == WellavexSession.StateT.SessionCreated)
			{
				_pipeManager.OnMainframeSizeMove(sessionId, enter);
			}
			else
			{
				Log<Ambits.WellaVex>.Debug("WARNING: skipping OnMainframeSizeMove for session that is not created yet (enter=", enter, ")");
			}
		}

		/// <summary>
		/// send fkeys to running session to be sure to quit all transactions
		/// and return to the last start page
		/// </summary>
		/// <param name="sessionId"></param>
		/// <returns></returns>
		public bool SendBackKeys(string sessionId)
		{
			using (new Footprint(null, WellavexSession.GetTraceId(sessionId)))
			{
				WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
				if (mSession != null)
				{
					Log<Ambits.WellaVex>.Debug("Send {Shift-F3, F3, F12} to running WELLAVEX session " + mSession);

					// Shift-F3, F3, F12 as function-key numbers; Shift-F3 is sent as 15 (F3 plus
					// 12).
					uint[] keycodes = new uint[] { 15u, 3u, 12u };
					if (SendFkey(sessionId, keycodes))
					{
						// The state is changed only when the keys were delivered, so a failed send
						// leaves the session as it was.
						mSession.SetState(WellavexSession.StateT.BackKeysSent);
						return true;
					}
				}

				return false;
			}
		}


		/// <summary>
		/// Destroys a running WELLAVEX session in background
		/// </summary>
		/// <param name="sessionId"></param>
		public void DestroySession(string sessionId)
		{
			using (new Footprint("SessionManager.DestroySession", WellavexSession.GetTraceId(sessionId)))
			{
				WellavexSession mSession = _sessionLists.FindRunningSession(sessionId);
				if (mSession != null)
				{
					Log<Ambits.WellaVex>.Debug("Destroying running WELLAVEX session " + mSession);
					// State is set before the pipe call so that callbacks arriving during
					// destruction see Destroying.
					mSession.SetState(WellavexSession.StateT.Destroying);
					_pipeManager.DestroySession(sessionId);
				}
				else
				{
					// A starting session cannot be destroyed over the pipe yet; it is parked in
					// the to-destroy list, and CreateNewSessionId later picks it up from there
					// when its main frame appears.
					mSession = _sessionLists.FindAndRemoveStartingSession(sessionId);
					if (mSession != null)
					{
						Log<Ambits.WellaVex>.Debug("Destroying starting WELLAVEX session " + mSession);
						mSession.SetState(WellavexSession.StateT.StartingAndSoonDestroyed);
						_sessionLists.AddSessionToDestroy(mSession);
					}
				}
				// The wrapper is hidden in both cases; it is disposed only later in
				// OnSessionDestroyed or OnSessionShutdown.
				if (mSession != null && mSession.Wrapper != null)
				{
					_sessionService.HideWrapper(mSession.Wrapper, mSession.WrapperWndHandle);
				}
			}
		}


		/// <summary>
		/// Destroy all cache sessions
		/// </summary>
		/// <remarks>mainly a patch</remarks>
		public void DestroyCachedSessions()
		{
			using (new Footprint("SessionManager.DestroyCachedSessions"))
			{
				// Runs once until ResetCacheDestroyed; repeated calls do nothing.
				if (!_cacheDestroyed)
				{
					var list = _sessionLists.GetCachedSessions();

					// Sessions stay in the cached list here; they are only marked Destroying and
					// the GUI is asked to close them.
					foreach (WellavexSession mSession in list)
					{
						Log<Ambits.WellaVex>.Debug("Destroying cached WELLAVEX session " + mSession);
						mSession.SetState(WellavexSession.StateT.Destroying);
						_pipeManager.DestroySession(mSession.SessionId);
					}
					_cacheDestroyed = true;
				}
			}
		}

		/// <summary>
		/// patch: reset all cache destroyed behaviour (see method above)
		/// </summary>
		public void ResetCacheDestroyed()
		{
			_cacheDestroyed = false;
		}


		// ----------- ----------- Caching ----------- -----------

		/// <summary>
		/// Decides whether it is necessary to cache a session.
		///
		/// The needed cache state is determined by the number of compatible sessions in the session lists.
		/// A session is compatible, if it has the same host and client.
		/// This way it could be reused.
		///
		/// If there are local multiple compatible sessions, a cache is not necessary.
		/// If there is at most one compatible session, a cache is necessary.
		/// If the cache was destroyed, a cache is not necessary
		///
		/// </summary>
		/// <param name="session"></param>
		/// <returns>true, if caching is necessary</returns>
		private bool IsCachingNecessary(IWellaVexSession session)
		{
			var host = session.CurrentHost;
			var client = session.CurrentClient;

			var count = _sessionLists.CountCompatibleSessions(host, client, true);

			// Example: with one compatible session for the same host and client the count is 1, so
			// caching is needed; with two or more one of them can already be reused.
			return (count <= 1 && !_cacheDestroyed);
		}

		/// <summary>
		/// Adds a session by sessionId to cache, if necessary
		/// </summary>
		/// <param name="sessionId"></param>
		/// <return>true, if caching was necessary</return>
		public bool AddSessionToCacheIfNecessary(string sessionId)
		{
			var session = _sessionLists.FindRunningSession(sessionId);
			return (session != null && AddSessionToCacheIfNecessary(session));
		}

		/// <summary>
		/// Adds a session to cache, if necessary
		/// </summary>
		/// <param name="session"></param>
		/// <return>true, if caching was necessary</return>
		public bool AddSessionToCacheIfNecessary(WellavexSession session)
		{
			// A wrapper that is missing or disposed cannot be moved under the cache container, so
			// such sessions are never cached.
			if (session == null || session.WellavexWrapper == null || session.WellavexWrapper.IsDisposed)
				return false;

			if (!IsCachingNecessary(session))
			{
				Log<Ambits.WellaVex>.Debug("Caching is not necessary:", session);
				return false;
			}

			using (new Footprint("AddSessionToCacheIfNecessary", WellavexSession.GetTraceId(session.SessionId)))
			{
				// Only sessions back on the start transaction S000 are expected here.
				System.Diagnostics.Trace.Assert(session.CurrentTransaction == "S000");

				// The cache holds a clone; the original object stays with its tab and is turned
				// into a zombie below, so both never share an id.
				var copy = session.CloneForCaching();

				copy.SetState(WellavexSession.StateT.Cached);

				if (_cacheContainerControl == null)
				{
					_cacheContainerControl = new WellavexWrapperCache();
					// Forces the window handle to exist before any wrapper is parented to it.
					_cacheContainerControl.CreateControl();
				}

				copy.WellavexWrapper.Parent = _cacheContainerControl;

				// Removal from the running list must precede MarkAsZombie, which overwrites the
				// session id used as the lookup key.
				_sessionLists.RemoveSession(session.SessionId);
				MarkAsZombie(session, WellavexSession.StateT.ClonedForCaching);

				_sessionLists.AddCachedSession(copy);
				// Pipe callbacks for this id now go to the cached copy instead of the zombie.
				_pipeManager.ReplaceSessionListener(copy.SessionId, copy);

				Log<Ambits.WellaVex>.Debug("Try to navigate again to transaction " + copy.CurrentTransaction + " in cached Session + " + copy.SessionId + " to delete old session messages");
				// Navigating to the same transaction again clears old session messages before the
				// copy is reused.
				_pipeManager.NavigateTo(copy.SessionId, copy.CurrentTransaction);

				return true;
			}
		}


		/// <summary>
		/// Removes a session from cache
		/// </summary>
		/// <param name="session"></param>
		/// <param name="cachedSession"></param>
		/// <param name="parentControl"></param>
		private void RemoveSessionFromCache(WellavexSession session, CachedWellavexSession cachedSession, Control parentControl)
		{
			using (new Footprint("RemoveSessionFromCache", WellavexSession.GetTraceId(cachedSession.SessionId)))
			{
				// The tab's session takes over id, wrapper and state from the cached copy, which
				// is then discarded.
				session.CloneFrom(cachedSession);
				session.SetState(WellavexSession.StateT.SessionCreated);
				// Assumes a non-null parent; the caller restores a cached session only into a
				// parent window.
				session.WellavexWrapper.Parent = parentControl;

				if (session.WellavexWrapper.Size != parentControl.Size)
				{
					// apply the parent's size to the session window, if the sizes are different (adapt the session size to the size of the parent)
					Log.Verbose("Cached Session has different control size -> need resize");
					session.WellavexWrapper.Size = parentControl.Size;
				}
				else
				{
					Log.Verbose("Cached Session has same control size -> don't need resize");
				}

				// Removed by id before MarkAsZombie replaces that id with the zombie marker.
				_sessionLists.FindAndRemoveCachedSession(cachedSession.SessionId);
				MarkAsZombie(cachedSession, WellavexSession.StateT.None);

				_sessionLists.AddRunningSession(session);

				// hand the pipe-listener reference from the cached stand-in to the real session
				_pipeManager.ReplaceSessionListener(session.SessionId, session);
			}
		}

		/// <summary>
		/// Mark a session as a Zombie, which must not be used any more
		/// </summary>
		/// <param name="session"></param>
		/// <param name="newState"></param>
		private static void MarkAsZombie(WellavexSession session, WellavexSession.StateT newState)
		{
			// All zombies share this id, so lookups by a real id never find them.
			session.SessionId = "<ZOMBIE>";
			session.SetState(newState);
			session.ResetCurrentTransactionEtc();
		}

		#endregion

		/// <summary>
		/// callback that should be called from the session message receiving thread
		/// when the GUI wants to destroy a session
		/// </summary>
		/// <param name="session"></param>
		public void OnSessionDestroyed(WellavexSession session)
		{
			if (session.Wrapper != null)
			{
				_sessionService.DisposeWrapper(session.Wrapper);
			}
			// Wrappers are disposed before the session leaves the lists; OnSessionShutdown
			// disposes only, since the lists are reset as a whole on shutdown.
			_sessionLists.RemoveSession(session.SessionId);
		}

		public void OnSessionShutdown(WellavexSession session)
		{
			if (session.Wrapper != null)
			{
				_sessionService.DisposeWrapper(session.Wrapper);
			}
		}

		/// <summary>
		/// shutdown COM service. Also closes all WELLAVEX sessions.
		/// </summary>
		/// <param name="reason"></param>
		public void DoShutdown(string reason)
		{
			// Session lists are shut down before the pipe, so no session is left listed when the
			// process goes away.
			_sessionLists.DoShutdown(reason);
			_pipeManager.Shutdown(reason);

			// Drop the static singleton reference
			_instance = null;
		}

		/// <summary>
		/// Callback for PipeManager to shutdown memory-sided instance of SessionManager
		/// if WellaVex terminates unexpectedly
		/// </summary>
		/// <param name="reason"></param>
		public void OnShutdown(string reason)
		{
			_sessionLists.OnShutdown(reason);
			_instance = null;
		}

		/// <summary>
		/// Returns true if all running WELLAVEX backend sessions are busy
		/// </summary>
		/// <returns></returns>
		public bool AllSessionsBusy()
		{
			var list = _sessionLists.GetAllRunningSessions();

			// With no running session nothing is busy, so an empty list never triggers the
			// new-backend-session path.
			if (list.Count == 0)
				return false;

			foreach (WellavexSession session in list)
			{
				if (!session.GetSessionInfos().IsBusy)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Checks if the session is busy
		/// </summary>
		/// <param name="sessionId"></param>
		/// <returns>true if it is busy</returns>
		public bool IsSessionBusy(string sessionId)
		{
			var session = _sessionLists.FindRunningSession(sessionId);
			// Assumes a running session with this id; an unknown id gives a null reference.
			return (session.GetSessionInfos().IsBusy);
		}

		/// <summary>
		/// Returns true if it is necessary to start a new tcode in this session id
		/// </summary>
		/// <param name="sessionId"></param>
		/// <returns></returns>
		public bool NeedToStartTransaction(string sessionId)
		{
			using (new Footprint())
			{
				if (_newSessionParameter != null)
				{
					if (_newSessionParameter.IsValid(sessionId))
					{
						Log<Ambits.WellaVex>.Verbose("Found a valid new session parameter. Seems that NWBC triggers a new session because of busy states and now wants to navigate to a certain transaction");
						return true;
					}

					Log<Ambits.WellaVex>.Verbose("No valid NewSessionParameter for sessionId (" + sessionId + ") found");
					// A mismatched id drops the pending request, so only the first reported
					// session can consume it.
					_newSessionParameter = null;
				}

				return false;
			}
		}

		/// <summary>
		/// Try to start a new transaction in a search new backend session
		/// </summary>
		/// <param name="sessionId"></param>
		public void TryToNavigateInNewBackendSession(string sessionId)
		{
			using (new Footprint())
			{
				if (_newSessionParameter != null && _newSessionParameter.IsValid(sessionId))
				{
					var url = _newSessionParameter.Parameter.Url;
					// The stored request is consumed even when it has no transaction, so it is
					// never applied twice.
					if (url != null && url.Transaction.IsSet())
					{
						Log<Ambits.WellaVex>.Verbose("After creating new backend session by NewSession Command, we try to navigate to the following transaction: " + url.Transaction);
						_pipeManager.NavigateTo(sessionId, url);
					}

					_newSessionParameter = null;
				}
			}
		}

		/// <summary>
		/// query infos about the new backend session
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="infos"></param>
		public void GetSessionInfos(string sessionId, out SessionInfos infos)
		{
			_pipeManager.GetSessionInfos(sessionId, out infos);
		}

		/// <summary>
		/// Sends subscription for all key combinations to WELLAVEX as fkeys
		/// </summary>
		/// <param name="id"></param>
		/// <param name="keydefs"></param>
		public void SubscribeToHotkeys(string id, KeyDef[] keydefs)
		{
			_pipeManager.SubscribeToHotkeys(id, keydefs);
		}

		/// <summary>
		/// Remove the session from the session list in COM implementation
		/// </summary>
		/// <param name="sessionId"></param>
		public void RemoveSessionFromSessionList(string sessionId)
		{
			_pipeManager.RemoveSessionListener(sessionId);
		}

		/// <summary>
		/// Set a focus in the SAP application
		/// </summary>
		/// <param name="id"></param>
		/// <param name="focusAction"></param>
		/// <param name="groupMode"></param>
		/// <param name="currentScreenFocusRect"></param>
		/// <returns></returns>
		public bool SetFocus(string id, FocusAction focusAction, bool groupMode, Rect currentScreenFocusRect)
		{
			return _pipeManager.SetFocus(id, focusAction, groupMode, currentScreenFocusRect);
		}


		/// <summary>
		/// Init LSAPI
		/// <param name="version"></param>
		/// <param name="features"></param>
		/// <param name="type"></param>
		/// <param name="loginUrl"></param>
		///</summary>
		public void InitLsapi(int version, string features, LsapiConnectionType type, string loginUrl)
		{
			_pipeManager.InitLsapi(version, features, (int)type, loginUrl);
		}

		/// <summary>
		/// When existing sessions are available, the user is returned.
		/// This is only necessary for transactions called by LaunchPad.
		/// </summary>
		/// <param name="systemId"></param>
		/// <param name="client"></param>
		/// <param name="language"></param>
		/// <returns></returns>
		public string GetUserForReusableSessions(string systemId, string client, string language)
		{
			return (_sessionLists.GetUserForReusableSessions(systemId, client, language));
		}

		/// <summary>
		/// Returns the number of reusable sessions
		/// </summary>
		/// <param name="systemId"></param>
		/// <param name="client"></param>
		/// <param name="user"></param>
		/// <param name="language"></param>
		/// <param name="rfcDetails"></param>
		/// <returns></returns>
		public int GetSessionCount(string systemId, string client, string user, string language, RfcDestinationDetails rfcDetails)
		{
			return (_sessionLists.GetSessionCount(systemId, client, user, language, rfcDetails));
		}

		#region implementation of INewSessionListener (called by COM callback methods)

		public string CreateNewSessionId(IntPtr hWndMainFrame, out ISessionListener newListener)
		{
			using (new Footprint())
			{
				// The main-frame handle matches the session to a starting one first, then to one
				// parked for destruction, which is then treated as running.
				var mSession = _sessionLists.FindAndRemoveStartingSession(hWndMainFrame) ?? _sessionLists.FindAndRemoveSessionToDestroy(hWndMainFrame);

				// No known request matches, so the GUI opened this session by itself and it is
				// tracked as running until DestroySession.
				if (mSession == null)
				{
					// this message was not passed to StartSession but otherwise
					// requested via "SAP GUI opened session" => track new session as running session until it is destroyed explicitly via DestroySession
					WellavexSession mNewSession = null;

					if (_sessionService != null) // null in stand-alone junit tests
					{
						mNewSession = _sessionService.GetNewSession(hWndMainFrame);
					}

					if (mNewSession == null)
					{
						// id from session manager's private counter
						var strBackendSessionId = "BackendSession #" + _nBackendSessionCounter++;
						// Example: the third unknown session gets the id "BackendSession #2",
						// since the counter starts at 0 and is incremented after use.
						mNewSession = new WellavexSession(strBackendSessionId, WellavexEnvironment.CurrentAccSettings());
					}
					else if (!mNewSession.SessionId.IsSet())
					{
						// the session from the session service has no id yet
						mNewSession.SessionId = "BackendSession #" + _nBackendSessionCounter++;
					}

					mSession = mNewSession;

					Log<Ambits.WellaVex>.Debug("Unknown WELLAVEX session started by backend or via /o" + mNewSession);
				}

				// Every path ends here, so each reported main frame yields exactly one
				// running-session entry and id.
				_sessionLists.AddRunningSession(mSession);

				// adapt the out parameter - it gets the real session as new listener
				newListener = mSession;

				return mSession.SessionId;
			}
		}

		public string CreateNewWaitingSessionId(out ISessionListener newListener)
		{
			using (new Footprint())
			{
				WellavexSession mSession = null;

				// id from session manager's private counter
				var strWaitingSessionId = "WaitingSession #" + _nWaitingSessionCounter++;

				if (_sessionService != null)
				{
					// The service is expected to return a session object; its id is always
					// replaced by the local waiting id.
					mSession = _sessionService.GetNewWaitingSession();
					mSession.SessionId = strWaitingSessionId;
				}
				else
				{
					mSession = new WellavexSession(strWaitingSessionId, WellavexEnvironment.CurrentAccSettings());
				}

				Log<Ambits.WellaVex>.Debug("WELLAVEX session started by backend or via /o => created a waiting session" + mSession);

				// Waiting sessions count as running until SetParentForBackendSession removes them
				// by id.
				_sessionLists.AddRunningSession(mSession);

				// adapt the out parameter - it gets the real session as new listener
				newListener = mSession;

				return mSession.SessionId;
			}
		}

		public SessionId GetSessionIdFromList(string sessionId)
		{
			var session = _sessionLists.FindRunningSession(sessionId);
			return session != null ? session.SessionIdObject : null;
		}
		#endregion

	}
}
