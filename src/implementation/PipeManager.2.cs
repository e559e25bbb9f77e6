using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.GuiParameterProxy;
using com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    /// <summary>
    /// The Pipe manager handles two pipes, which form an m:n relation:
    /// 
    /// 1) All events always are sent to the 'Event Pipe'. There is one event pipe per GUI client (WellavexProcess),
    ///    which is handled by a particular pipe listener
    /// 2) The 'Command Pipe' is only used to issue a command by the pipe manager ( one pipe for all GUI clients)
    /// 
    /// So if 'n' sap GUI clients have been started, n:1 session listeners exist, but only one command pipe,
    /// which is used to issue commands to all of these GUI clients
    /// </summary>
    internal class PipeManager
    {
        /// <summary>
        /// Set just before the Shutdown command is sent and cleared again in InitPipes. While it is
        /// true, a "PipeBroken" event counts as an expected result of the shutdown, and the crash
        /// banner is not logged.
        /// </summary>
        private bool _sendingShutdownCommand;

        /// <summary>
        /// The pipe used to receive any Events from Wellavex
        /// </summary>
		private readonly WellavexPipes.EventPipeServer _eventPipeServer;

        /// <summary>
        /// The pipe ued to send commands to Saapgui
        /// </summary>
		private readonly WellavexPipes.CommandPipeClient _commandPipeClient;

		private Process _wellavexProcess;
		
		/// <summary>
		/// The wellaVexServer's Session wrapper objects. Type: Dictionary( SessionId (string), SessionListenerImpl)
		/// </summary>
		private Dictionary<String, ISessionListener> _dictSession2Listener;

		private readonly INewSessionListener _newSessionListener;

	    private readonly IPipeListener _pipeListener;

	    private readonly IWellaVexLogonDialogListener _dialogListener;

        public PipeManager(INewSessionListener newSessionListener, IPipeListener pipeListener,
            IWellaVexLogonDialogListener dialogListener, WellavexUrl.Theme theme, double fontSize)
		{
			_newSessionListener = newSessionListener;
		    _pipeListener = pipeListener;
		    _dialogListener = dialogListener;

            // initialize Pipes
            _commandPipeClient = new CommandPipeClient();
			_eventPipeServer = new EventPipeServer(_commandPipeClient, theme, fontSize);

            // Both handlers are attached in the constructor, before InitPipes creates the pipe, so
            // no event or answer can arrive while they are still unset.
            _eventPipeServer.EventReceivedHandler += delegate(IWellavexEvent msg) { OnPipeEventReceived(msg); };
            _eventPipeServer.EventAnsweredHandler += delegate(IWellavexEvent msg,
                                                              ref EncodedParameterMap encodedParamMap
                                                              ) { OnPipeEventAnswer(msg, ref encodedParamMap); };
        }

        /// <summary>
        /// Garbage collect orphaned processes with the same executable name and enable trace triggering
        /// for them (only necessary because triggering only works if all Wellavex processes are configured
        /// identically)
        /// </summary>
        /// <param name="strWellavexExe">wellavex_server process executable name</param>
        private static void GarbageCollectOrphanedWellaVexServerExeProcesses(string strWellavexExe)
		{
			using (new Footprint())
			{
				// A single try covers the whole loop. The first exception, for example from Kill
				// on a process that has already exited, is logged and ends the scan for the
				// remaining processes.
				try
				{
					// GetProcessesByName expects the bare process name, so the path and ".exe" are
					// stripped first. An empty result skips the scan entirely.
					strWellavexExe = Path.GetFileNameWithoutExtension(strWellavexExe);
					if (strWellavexExe.IsSet())
					{
						foreach (var process in Process.GetProcessesByName(strWellavexExe))
						{
							// Processes whose parent is already terminated are orphaned processes
							var parentProcess = process.Parent();
							// A null parent means the starting process has terminated. Only such
							// processes are killed; clients whose parent is still running are left
							// alone.
							if (null == parentProcess)
							{
								Log.Debug($"Killing orphaned '{strWellavexExe}', pid={process.Id}");
								process.Kill();
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.LogException(ex, "Failed to GC orphaned processes");
				}
			}
		}

        internal bool IsWellavexRunning
		{
			// True as soon as a Process object exists, even if that process has since exited;
			// InitPipes checks HasExited separately.
			get { return _wellavexProcess != null; }
		}

		/// <summary>
		/// Access to the WellavexProcess object to get the PID or to monitor process termination.
		/// </summary>
		internal Process WellavexProcess
		{
			get { return _wellavexProcess; }
		}

		/// <summary>
		/// Return the protocol version of the pipe, i.e. the version of the interface between
		/// SAP GUI and NWBC. The value of the version is incremented each time an incompatible
		/// change of the interface has been applied. 
		/// </summary>
		internal int PipeProtocolVersion
		{
			get { return _eventPipeServer.PipeProtocolVersion; }
		}

        /// <summary>
		/// Open 'Event Pipe' and 'Command Pipe' and starts the GUI client, if it is not running yet
		/// </summary>
		public void InitPipes(string strWellavexExe)
		{
            // The flag is reset on every init, so a PipeBroken after a restart is again reported
            // as a crash.
            _sendingShutdownCommand = false;

			// The orphan cleanup and pipe creation happen only when the event pipe is not yet
			// open. The cleanup runs before the new client is started, and a freshly started
			// client has a live parent, so it would not count as orphaned.
			if (!_eventPipeServer.IsPipeOpen())
			{
				// GC orphaned processes with the same executable name and wait until their termination
				if (ConfigManager.Instance.ReadValue<bool>(ConfigEntry.AutomaticOrphanedExeGarbageCollectorEnabled))
				{
                    GarbageCollectOrphanedWellaVexServerExeProcesses(strWellavexExe);
				}

                _eventPipeServer.CreatePipe("event");

                // start message subscription to receive events
                _eventPipeServer.WaitForClientMessages(true);
            }

            // A client that has exited is started again, reusing the already open event pipe.
            if ((_wellavexProcess == null) || (_wellavexProcess.HasExited))
            {
                Log.Debug("Starting client " + strWellavexExe);

                RuntimeUtil.GetWellaVexVersion(out int compVersion, out int compLevel);

                var args = "";
                // The token-based command line is used when compVersion is above 7200, or is 7200
                // with compLevel 9 or higher. For example, 7200 with level 9 uses "-pipe/-token",
                // while 7200 with level 8 passes only the pipe name.
                if ((compVersion > 7200) || (compVersion == 7200 && compLevel >= 9))
                {
                    // The fresh GUID token is stored on the event pipe server before the process
                    // starts, so it is already in place when the started client connects with it.
                    _eventPipeServer.WellavexStartToken = Guid.NewGuid().ToString().AsSecureString();
                    args = $" -pipe \"{_eventPipeServer.Name}\" -token \"{_eventPipeServer.WellavexStartToken.AsString()}\"";
                }
                else
                {
                    // For older clients the token is cleared, so a token from an earlier start
                    // cannot remain set.
                    _eventPipeServer.WellavexStartToken = null;
                    args = $"{_eventPipeServer.Name}";
                }

                // The start helper returns null rather than throwing, so a failed start leaves
                // _wellavexProcess null and IsWellavexRunning false.
                _wellavexProcess = SystemUtil.StartProcessWithoutExceptions(strWellavexExe, new[] { args });

                if (_wellavexProcess != null)
                {
                    Log.Debug("Started client SUCCESSFULLY");
                }
                else
                {
                    Log.Error("FAILED starting client");
                }

                // Make sure connections where successfully established (or, if the startup fails, that we are notified)
                _eventPipeServer.WaitUntilInitialized(60000);

                Log.Debug("=============================================");
                Log.Debug("Pipes initialized=" + _eventPipeServer.Initialized);
                Log.Debug("=============================================");
            }
        }

        /// <summary>
        /// Close pipes and stop wellavex process
        /// </summary>
        public void Shutdown(string reason)
        {
            // The Shutdown command is only sent over an open command pipe. The event pipe is
            // closed below in either case.
            if (_commandPipeClient.IsPipeOpen())
            {
                using (new Footprint("Sending \"Shutdown\" command"))
                {
                    // This is set before SendMsg because the GUI server may break the pipe while
                    // answering, which raises "PipeBroken".
                    _sendingShutdownCommand = true;

                    var answer = new CommandAnswer();
                    var c = new ShutdownCommand(reason);

                    _commandPipeClient.SendMsg(c, ref answer);
                }

                using (new Footprint("Closing command pipe"))
                {
                    // The command pipe is closed only in the same branch where the Shutdown
                    // command was sent.
                    _commandPipeClient.ClosePipe();
                }
            }

            // Event pipe is closed on disconnect
            using (new Footprint("Closing event pipe"))
            {
                // This runs even when the command pipe was already closed.
                _eventPipeServer.ClosePipe();
            }
        }

        ////////////////////////////////////////////////////
        // WELLAVEX command wrappers

        /// <summary>
        /// Issue 'CreateSession' command (asynchronous action).
        /// 
        /// The SAP GUI Server starts a new SAP GUI session and reports its session ID to the SAP GUI Client through the event pipe by sending a NewBackendSessionReceived event.
        /// The SAP GUI client then sends a SetParentForBackendSession command to attach the top users's session window to the given parent.
        /// 
        /// Events: NewBackendSessionReceived, SessionCreated, LogonFinished
        /// </summary>
        public void CreateSession(WellavexEnvironment.CreateSessionParameter p)
        {
            using (new Footprint("CreateSession: " + p.User))
            {
                var connSettings = new ConnectionSettings(p.Url, p.Language, p.Client,
                                                        p.ParentWindow?.Handle ?? IntPtr.Zero,
                                                        p.SaplogonSystemDescriptionUuid, p.SaplogonSystemDescriptionName,
                                                        p.rfcDetails, p.SncSsoMode, p.ReuseGuiConnection,
                                                        p.guiParam, p.isGuiConnection);
                // A missing system ID does not stop the command; it is only logged.
                if (!connSettings.GetSystemId().IsSet())
                {
                    Log.Debug("WARNING: connection cannot be reused due to missing system ID => set/get parameter cannot work");
                }

                var c = new CreateSessionCommand(_eventPipeServer.CommandPipe,
                                               connSettings,
                                               p.User, p.Password, p.PasswordEncrypted,
                                               p.LogonTicket, p.LogonTicketType, p.WellavexAppearance, p.LogonMode,
                                               p.AccSettings, p.userActivityNotifyInterval);

                var answer = new CommandAnswer();

                PerformanceMeasurement.LogToMeasurement(PerformanceMeasurement.MeasurementScenario.LogonSap, 
                      "PipeManager: Send CreateSession command");

                PerformanceMeasurement.CreateInterimMeasurePoint(PerformanceMeasurement.MeasurementScenario.LogonSap, 
                      "Time until command CreateSession is sent to SAP GUI");
                // The command is sent once the two measure points are recorded, so the interim
                // measurement ends at the send.
                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);

            }
        }

        /// <summary>
        /// Attach the top users's session window with handle hwnd to the window with handle parentHandle
        /// (synchronous action).
        /// 
        /// Events: none
        /// </summary>
        public bool SetParentForBackendSession(int index, IntPtr parentHandle)
        {
            // Each wrapper returns false without sending anything when the peer lacks the command,
            // and true after sending. The contents of the answer are not inspected.
            if (!ParentForBackendSessionCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Start Transaction command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("SetParentForBackendSession: " + index))
            {
                var c = new ParentForBackendSessionCommand(index, parentHandle);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Notify a tab change
        /// </summary>
        public bool TabChanged(string sessionIdToHide, string sessionIdToShow)
        {
            if (!TabChangedCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Tab changed command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("TabChanged: " + sessionIdToHide))
            {
                var c = new TabChangedCommand(sessionIdToHide, sessionIdToShow);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Start Wellavex Shortcut
        /// </summary>
        public bool StartSapShortcut(string shortcutPath, IntPtr parentHandle)
        {
            if (!StartSapShortcutCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("StartSapShortcut command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("StartSapShortcut: " + shortcutPath))
            {
                var c = new StartSapShortcutCommand(shortcutPath, parentHandle);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        public bool CreateConnectionEntry(WellavexEnvironment.CreateConnectionEntryParams p)
        {
            if (!CreateConnectionEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("CreateConnectionEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("CreateConnectionEntry"))
            {
                var c = new CreateConnectionEntryCommand(_eventPipeServer.CommandPipe, p);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        public bool ModifyConnectionEntry(IntPtr hwndParentWindow, string language, string name, string uuid)
        {
            if (!ModifyConnectionEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("ModifyConnectionEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("ModifyConnectionEntry"))
            {
                var c = new ModifyConnectionEntryCommand(_eventPipeServer.CommandPipe, hwndParentWindow, language,
                    name, uuid);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        public bool CreateShortcutEntry(WellavexEnvironment.CreateShortcutEntryParams p)
        {
            if (!CreateShortcutEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("CreateShortcutEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("CreateShortcutEntry"))
            {
                var c = new CreateShortcutEntryCommand(_eventPipeServer.CommandPipe, p);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        public bool ModifyShortcutEntry(IntPtr hwndParentWindow, string language, string name, string uuid)
        {
            if (!ModifyShortcutEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("ModifyShortcutEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }

            using (new Footprint("ModifyShortcutEntry"))
            {
                var c = new ModifyShortcutEntryCommand(_eventPipeServer.CommandPipe, hwndParentWindow, language, name,
                    uuid);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }
        
        public bool OpenScriptingRecordingDialog(string sessionId)
        {
            if (!OpenScriptingRecordingDialogCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("OpenRecordingDialogCommand command not supported by WELLAVEX - update to 7.70 PL 0");
                return false;
            }

            using (new Footprint("OpenScriptingRecordingDialog"))
            {
                var c = new OpenScriptingRecordingDialogCommand(sessionId);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }
        
        /// <summary>
		/// Switch to new session
		/// </summary>
        public void NewSession(string id, WellavexEnvironment.CreateSessionParameter p)
        {
            using (new Footprint("NewSession: " + id))
            {
                var connSettings = new ConnectionSettings(p.Url, p.Language , p.Client,
                                                        p.ParentWindow?.Handle ?? IntPtr.Zero,
                                                        p.SaplogonSystemDescriptionUuid, p.SaplogonSystemDescriptionName,
                                                        p.rfcDetails,p.SncSsoMode, p.ReuseGuiConnection,
                                                        p.guiParam, p.isGuiConnection);
                if (!connSettings.GetSystemId().IsSet())
                {
                    Log.Debug("WARNING: connection cannot be reused due to missing system ID => set/get parameter cannot work");
                }

                // Unlike CreateSession, no user or logon data is sent here, only the connection
                // settings and accessibility settings.
                var c = new NewSessionCommand(_eventPipeServer.CommandPipe, id , connSettings, p.AccSettings);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
            }
        }

        /// <summary>
        /// start transaction
        /// </summary>
        public bool NavigateTo(string sessionId, WellavexUrl url)
        {
			if (!StartTransactionCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("Start Transaction command not supported by WELLAVEX - update to 7.10 PL 15");
				return false;
			}
            using (new Footprint("PipeManager.NavigateTo", WellavexSession.GetTraceId(sessionId), ", ", url))
            {
                var c = new StartTransactionCommand(_eventPipeServer.CommandPipe, sessionId, 
                    url.Transaction, url.DecodedParams);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        /// <summary>
		/// start transaction for supporting   outdated Wellavex 7.10 clients!!
		/// </summary>
		public bool NavigateTo(string sessionId, string transaction)
		{
			if (!StartTransactionCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("Start Transaction command not supported by WELLAVEX - update to 7.10 PL 15");
				return false;
			}

			using (new Footprint("PipeManager.NavigateTo", WellavexSession.GetTraceId(sessionId), ", ", transaction))
			{
				// Sends the transaction with an empty parameter string.
				var c = new StartTransactionCommand(_eventPipeServer.CommandPipe, sessionId, transaction, "");

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// Stop transaction
		/// </summary>
		public bool StopTransaction(string sessionId)
		{
			if (!StopTransactionCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("Stop Transaction command not supported by WELLAVEX - update to 7.20 PL 17 or 7.30 PL 4");
				return false;
			}

			using (new Footprint("PipeManager.StopTransaction", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new StopTransactionCommand(_eventPipeServer.CommandPipe, sessionId);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// keep alive
		/// </summary>
		public void KeepAlive(string sessionId)
		{
			if (!KeepAliveCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("Keep Alive command not supported by WELLAVEX.");
				return;
			}

			using (new Footprint("PipeManager.KeepAlive", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new KeepAliveCommand(_eventPipeServer.CommandPipe, sessionId);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
			}
		}
		/// <param name="rotName">Running Object Table item name of the script engine</param>
		/// <param name="oneTimeKey">One time key, has to be used before first method invocation</param>        
		public bool GetScriptingEngine(string sessionId, out string rotName, out SecureString oneTimeKey)
		{
			// The out values are null whenever the command is unsupported.
			rotName = null;
			oneTimeKey = null;

			if (!GetScriptingObjectCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("GetScriptingObject command not supported by current WELLAVEX - update to 7.30");
				return false;
			}

			using (new Footprint("PipeManager.GetScriptingEngine", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new GetScriptingObjectCommand(_eventPipeServer.CommandPipe, sessionId);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);

				answer.GetParameterValue("rotName", out rotName);

				string securedKey;
				answer.GetParameterValue("oneTimeKey", out securedKey);
				// The one-time key from the answer is wrapped into a SecureString before it is
				// returned.
				oneTimeKey = securedKey.AsSecureString();

				return true;
			}
		}

		/// <summary>
		/// send okcode
		/// </summary>
		public bool SendOkCode(string sessionId, string okcode)
		{
			if (!StartOkCodeCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("Start OKCode command not supported by WELLAVEX - update to 7.20 PL 9");
				return false;
			}

			using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", okcode))
			{
				var c = new StartOkCodeCommand(_eventPipeServer.CommandPipe, sessionId, okcode);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// send fkey
		/// </summary>
		public bool SendFkey(string sessionId, UInt32[] keycodes)
		{
			if (!SendFKeyCommand.IsSupported(_eventPipeServer.CommandPipe))
			{
				Log.Debug("Send FKey command not supported by WELLAVEX - update to 7.20 PL 10");
				return false;
			}

			using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", keycodes))
			{
				var c = new SendFKeyCommand(_eventPipeServer.CommandPipe, sessionId, keycodes);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// Destroy session
		/// </summary>
		public void DestroySession(string sessionId)
		{
			// There is no IsSupported check here; a null ID is rejected before anything is sent.
			if (sessionId == null)
			{
				throw new ArgumentNullException("SessionId");
			}

			using (new Footprint("DestroySession", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new DestroySessionCommand(sessionId);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
			}
        }

		/// <summary>
		/// GetSessionInfos
		/// </summary>
		public void GetSessionInfos(string sessionId, out SessionInfos infos)
		{
			using (new Footprint("GetSessionInfos", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new GetSessionInfosCommand(sessionId);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);

				// The answer's values are read one by one. Each one becomes a field of
				// SessionInfos.
				string transaction;
				answer.GetParameterValue("transaction", out transaction);
				string title;
				answer.GetParameterValue("title", out title);
				string status;
				answer.GetParameterValue("status", out status);
				string client;
				answer.GetParameterValue("client", out client);
				string systemMessage;
				answer.GetParameterValue("systemMessage", out systemMessage);
				string language;
				answer.GetParameterValue("language", out language);
				string systemId;
				answer.GetParameterValue("systemID", out systemId);
				string modeNumber;
				answer.GetParameterValue("modeNumber", out modeNumber);
				string user;
				answer.GetParameterValue("user", out user);

				infos = new SessionInfos(transaction, title)
						{
							Client = client,
							Language = language,
							ModeNumber = modeNumber,
							Status = status,
							SystemId = systemId,
							SystemMessage = systemMessage,
							User = user
						};
			}
		}

		/// <summary>
		/// subscribe to hotkeys
		/// 	sessionId	Session ID or null for application-wide
		/// 	keydefs		Array of key definitions, may be empty to remove existing subscriptions
		/// </summary>
		public bool SubscribeToHotkeys(string sessionId, KeyDef[] keydefs)
		{
			// Support is checked against the event pipe server itself rather than its CommandPipe,
			// as in the focus and mainframe commands below.
			if (!SubscribeHotkeysCommand.IsSupported(_eventPipeServer))
			{
				Log.Debug("SubscribeToHotkeys command not supported by WELLAVEX - update to 7.20");
				return false;
			}

			using (new Footprint("SubscribeToHotkeys", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new SubscribeHotkeysCommand(_eventPipeServer, sessionId, keydefs);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// Notify that the application has been activated / the session should be restored.
		/// </summary>
		public bool OnMainframeActivated(string sessionId, bool restoreFocus)
		{
			if (!MainframeDeActivatedCommand.IsSupported(_eventPipeServer))
			{
				Log.Debug("OnMainframeActivated commands not supported by WELLAVEX - update to 7.20");
				return false;
			}

			using (new Footprint("OnMainframeActivated", WellavexSession.GetTraceId(sessionId)))
			{
				// true marks activation. OnMainframeDeactivated sends the same command with false
				// and no focus restore.
				var c = new MainframeDeActivatedCommand(_eventPipeServer, sessionId, true, restoreFocus);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}
		
		/// <summary>
		/// Notify that the appearance settings have been changed and applied to 
		/// this instance of SAP GUI 7.60 upwards
		/// </summary>
		public bool NotifyAppearanceSettingsChanged()
		{
			if (!AppearanceSettingsChangedCommand.IsSupported(_eventPipeServer))
			{
				Log.Debug("AppearanceSettingsChanged command not supported by WELLAVEX - update to 7.60");
				return false;
			}

			using (new Footprint("AppearanceSettingsChanged"))
			{
				var c = new AppearanceSettingsChangedCommand(_eventPipeServer);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// Notify that the appliction has been deactivated / the session has been hidden.
		/// </summary>
		public void OnMainframeDeactivated(string sessionId)
		{
			if (!MainframeDeActivatedCommand.IsSupported(_eventPipeServer))
			{
				Log.Debug("OnMainframeDeactivated commands not supported by WELLAVEX - update to 7.20");
				return;
			}

			using (new Footprint("OnMainframeDeactivated", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new MainframeDeActivatedCommand(_eventPipeServer, sessionId, false, false);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
			}
		}

        /// <summary>
        /// Notify that the GUI mainframe is moved. NWBC is forwarding this to SAP GUI if the GUI mainframe window is not handled by NWBC.
        /// </summary>
        public bool OnMainframeSizeMove(string sessionId, bool enter)
        {
            if (!MainframeSizeMoveCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("OnMainframeSizeMove commands not supported by WELLAVEX - update to 7.40 PL4/5");
                return false;
            }

            using (new Footprint("OnMainframeSizeMove", WellavexSession.GetTraceId(sessionId)))
            {
                var c = new MainframeSizeMoveCommand(_eventPipeServer, sessionId, enter);

                var answer = new CommandAnswer();

                _eventPipeServer.CommandPipe.SendMsg(c, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Notify WellavexServer of new focus action.
        /// </summary>
        public bool SetFocus(string sessionId, FocusAction focusAction, bool groupMode, System.Windows.Rect currentScreenFocusRect)
		{
			if (!SetFocusCommand.IsSupported(_eventPipeServer))
			{
				Log.Debug("SetFocus command not supported by WELLAVEX - update to 7.20");
				return false;
			}

			using (new Footprint("SetFocus", WellavexSession.GetTraceId(sessionId)))
			{
				var c = new SetFocusCommand(_eventPipeServer, sessionId, focusAction, groupMode, currentScreenFocusRect);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
				return true;
			}
		}

		/// <summary>
		/// Pass capabilities to LSAPI session
		/// </summary>
		public void InitLsapi(int version, string features, int type, string loginUrl)
		{
			if (!InitLsapiCommand.IsSupported(_eventPipeServer))
			{
				Log.Debug("InitLSAPI command not supported by WELLAVEX - update to 7.50 PL3");
				return;
			}

			using (new Footprint("InitLSAPI"))
			{
				var c = new InitLsapiCommand(_eventPipeServer, version, features, type, loginUrl);

				var answer = new CommandAnswer();

				_eventPipeServer.CommandPipe.SendMsg(c, ref answer);
			}
		}

		/// <summary>
		/// Pipe event callback
		/// </summary>
		private async void OnPipeEventReceived(IWellavexEvent msg)
		{
			var eventName = msg.GetEventName();
			using (new Footprint("PipeManager.OnPipeEventReceived(\"" + eventName + "\")"))
			{
				// Both "Shutdown" and "PipeBroken" close both pipes and then notify the pipe
				// listener. Afterwards the event is never dispatched to a session listener.
				if ((eventName == "Shutdown") || (eventName == "PipeBroken"))
				{
					string comment;
					msg.GetValue("comment", out comment);

					// If the pipe connection is lost, this could point to a trap/dump in sapguiserver.exe
					if ((eventName == "PipeBroken") && !_sendingShutdownCommand)
					{
						Log.Error("\n" +
							"##############################################################\n" +
							"# This error is caused by a crashed sapguiserver.exe         #\n" +
							"# Please send CSN to BC-FES-GUI.                             #\n" +
							"##############################################################\n");
					}

					using (new Footprint("Received \"" + eventName + "\" event from Wellavex: " + comment))
					{
						using (new Footprint("Closing event pipe"))
						{
							// The closing order mirrors Shutdown: the event pipe first, then the
							// command pipe. The listener is told only after both are closed.
							_eventPipeServer?.ClosePipe();
						}

						using (new Footprint("Closing command pipe"))
						{
							_commandPipeClient?.ClosePipe();
						}

						// notify Listener
						if (_pipeListener != null)
						{
							using (new Footprint("Notifying listener"))
							{
								_pipeListener.OnPipesShutdown(comment);
							}
						}
					}
					return;
				}
				else if ((eventName == "UpAndRunning") && (_pipeListener != null))
				{
					using (new Footprint("Notifying listener"))
					{
						int version;
						msg.GetValue("version", out version);
						int productVersion;
						msg.GetValue("productVersion", out productVersion);
						_pipeListener.OnPipeUpAndRunning(version, productVersion);
					}
				}

				// Dialog events are awaited here and then also fall through to the session lookup.
				// Because this method is async void, the caller does not wait for it.
				if ((eventName == "ConnectionEntryCreated") || (eventName == "ConnectionEntryModified") ||
				    (eventName == "ShortcutEntryCreated") || (eventName == "ShortcutEntryModified"))
				{
					await HandleGuiDialogEvents(eventName, msg);
				}

				// find the session Listener for a particular session
				if (_dictSession2Listener == null)
				{
					// Events that arrive before any session listener has been registered are
					// dropped here.
					Log.Debug("WARNING: Ignoring event ", eventName,
						" as there are no session listener registered");
					return;
				}

				// An event without a session ID is looked up under the empty string. It is
				// silently dropped when no listener is registered for that key.
				var sessionId = msg.SessionId ?? "";
				if (!_dictSession2Listener.TryGetValue(sessionId, out var listener) || (listener == null))
				{
					// A listener that is present but null is treated the same as a missing one.
					return;
				}

				// Error handling: If some unknown error appears in the sap gui server, the
				// transmitted event has an hr value and the error description is in the payload.
                if (msg.GetHR(out var hresult) && HRESULT.FAILED(hresult))
				{
					string errorDescription;
					// The failure is only logged; the event is still dispatched below.
					msg.GetErrorDescription(out errorDescription);
					Log.Error("hr=" + hresult + " (" + errorDescription + ")");
				}

				// DISPATCH pipe events to specific Session Listeners
				switch (eventName)
				{
					case "SessionCreated":
						IntPtr handle;
						// The handle is read before the hresult check, so the failure callback
						// also gets it.
						msg.GetValue("hwndMainFrame", out handle);
						// A SessionCreated event is expected to carry an ID, because
						// OnPipeEventAnswer assigns one to new sessions.
						Trace.Assert(sessionId.IsSet());
						// A failed hresult routes the event to the failure callback, which also
						// receives the main frame handle.
						if (HRESULT.SUCCEEDED(hresult))
                        {
                            listener.OnEventSessionCreated(sessionId, msg, handle);
                        }
						else
                        { 
                            listener.OnEventSessionCreatedFailed(sessionId, msg, handle, hresult);
                        }
						break;

					case "SessionDestroyed":
                        // The listener is notified before it is removed, so it can still react to
                        // the destruction.
                        listener.OnEventSessionDestroyed(sessionId, hresult);
                        RemoveSessionListener(sessionId);                       
						break;

					case "RequestEnded":
						listener.OnEventRequestEnded(sessionId, msg);
						break;

					case "RequestStarted":
						listener.OnEventRequestStarted(sessionId, msg);
						break;

					case "SubscribedHotkeyPressed":
						listener.OnEventSubscribedHotkeyPressed(sessionId, msg);
						break;

					case "TabOut":
						listener.OnEventTabOut(sessionId, msg);
						break;

					case "InvokeLSAPI":
						listener.OnEventInvokeLSAPI(sessionId, msg);
						break;

					case "ModalDeActivated":
						listener.OnEventModalDeActivated(sessionId, msg);
						break;

					case "FKeySent":
						listener.OnEventFKeySent(sessionId, msg);
						break;

					case "NewBackendSessionReceived":
						listener.OnEventNewBackendSessionReceived(sessionId, msg);
						break;

					case "SetForegroundWindow":
						listener.OnEventSetForegroundWindow(sessionId, msg);
						break;

					case "UpdateSessionMessage":
						listener.OnEventUpdateSessionMessage(sessionId, msg);
						break;

					case "ScriptingStateChanged":
						listener.OnEventScriptingStateChanged(sessionId, msg);
						break;

					case "UserIsActive":
						listener.OnEventNotifyUserActive(sessionId, msg);
						break;

					// Unknown event names are logged as warnings and otherwise ignored.
					default:
						Log.Warn("Unknown event received and not handled: " + eventName);
						break;
				}
			}
		}

        /// <summary>
        /// Does nothing when no dialog listener is set. Event names outside the four handled cases
        /// are ignored.
        /// </summary>
        private async Task HandleGuiDialogEvents(string eventName, IWellavexEvent msg)
        {
            // notify Listener
            if (_dialogListener != null)
            {
                using (new Footprint("Notifying listener"))
                {
                    switch (eventName)
                    {
                        case "ConnectionEntryCreated":
                            await _dialogListener.OnConnectionEntryCreated(msg);
                            break;

                        case "ConnectionEntryModified":
                            await _dialogListener.OnConnectionEntryModified(msg);
                            break;

                        case "ShortcutEntryCreated":
                            await _dialogListener.OnShortcutEntryCreated(msg);
                            break;

                        case "ShortcutEntryModified":
                            await _dialogListener.OnShortcutEntryModified(msg);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// OnPipeEventAnswer
        /// 
        /// This event signifies an call to IWellavexEvent::SendAnswer of the pipe event msg, which has been
        /// created by the wellavex server. SendAnswer is ignored during write exceptions (pipe broken). The
        /// caller will check this and notify a shutdown before
        /// </summary>
        private void OnPipeEventAnswer(IWellavexEvent msg, ref EncodedParameterMap encodedParamMap)
		{
			var eventName = msg.GetEventName();
			using (new Footprint("PipeManager.OnPipeEventAnswer(\"" + eventName + "\")"))
			{
				// Event names not listed here produce no answer content.
				switch (eventName)
				{
					case "SessionCreated":
						{
							// sessionId is either passed as input (reconnect) or has to be generated
							var hr = HRESULT.T.S_OK;
							// The raw hr arrives as a signed int. Casting it through uint keeps
							// the bit pattern, so a negative value such as -1 becomes 0xFFFFFFFF
							// rather than failing a range conversion. If "hr" is missing, S_OK is
							// assumed.
							if (msg.GetValue("hr", out int hrRaw))
							{
								// HRESULT.SUCCEEDED below then tests the sign bit of this value.
								hr = (HRESULT.T)((uint)hrRaw);
							}

							// A reconnect, where the ID is already set, always keeps foreground
							// behaviour.
							var bringSessionToForeground = true;
							if (encodedParamMap == null)
							{
								// The map is created here; without this neither the ID nor the
								// foreground flag could be sent back.
								encodedParamMap = new EncodedParameterMap();
							}
							// An empty session ID means a new session rather than a reconnect. The
							// ID is generated here and returned to the GUI server in the answer
							// under "ID".
							if (!msg.SessionId.IsSet())
							{
								msg.GetValue("hwndMainFrame", out IntPtr hWnd);
								// CreateNewSessionId may hand back a null listener, in which case
								// nothing is registered.
								msg.SessionId = _newSessionListener.CreateNewSessionId(hWnd, out var listener);
								if (listener != null)
								{
									// The listener is registered before the answer is sent, so the
									// following SessionCreated event finds it.
									AddSessionListener(msg.SessionId, listener);
								}
								// The generated ID goes into the answer map, which is created
								// above if the event had none.
								encodedParamMap.Add("ID", msg.SessionId.EncodeForXml());

								// Don't bring the new session to the foreground, because it's not the currently active session
								// which was known to NWBC when it's window was created.
								bringSessionToForeground = (Native.GetParent(hWnd) != IntPtr.Zero);
							}

							// The flag is only sent to peers with pipe protocol version 4 or
							// higher. It is the inverse of bringSessionToForeground: true is sent
							// when the session should not be brought forward.
							if (HRESULT.SUCCEEDED(hr) && (_eventPipeServer.PipeProtocolVersion >= 4))
							{
								// EncodeForXml turns the inverted flag into the answer parameter.
								encodedParamMap.Add("setForegroundWindow", (!bringSessionToForeground).EncodeForXml());
							}
						}
						break;

					case "InvokeLSAPI":
						{
							// sessionId is passed as input
							var sessionId = msg.SessionId ?? "";
							// Only an existing, non-null listener may fill the answer map for
							// "InvokeLSAPI".
							if ((_dictSession2Listener != null) && _dictSession2Listener.TryGetValue(sessionId, out var listener) && (listener != null))
							{
								listener.OnEventInvokeLSAPI_Answer(msg, ref encodedParamMap);
							}
						}
						break;

					case "NewBackendSessionReceived":
						// The waiting session ID is assigned to the message in the answer path,
						// and its listener is registered here. Later events carrying this ID then
						// find a listener in _dictSession2Listener.
						msg.SessionId = _newSessionListener.CreateNewWaitingSessionId(out var newListener);
						if (newListener != null)
						{
							// Only a non-null listener is registered.
							AddSessionListener(msg.SessionId, newListener);
						}
						break;

					// Echo handler. The three typed parameters are encoded with their own types
					// first, with intParam widened to long. Every other parameter is then copied
					// unchanged. The three keys are skipped in the loop so they are not added
					// twice.
					case "Tested":
						{
							if (encodedParamMap == null)
							{
								encodedParamMap = new EncodedParameterMap();
							}

							int intParam;
							msg.GetValue("intParam", out intParam);
							// Widening to long before encoding keeps the value's sign.
							encodedParamMap.Add("intParam", ((long)intParam).EncodeForXml());

							bool boolParam;
							msg.GetValue("boolParam", out boolParam);
							encodedParamMap.Add("boolParam", boolParam.EncodeForXml());

							IntPtr hwndParam;
							msg.GetValue("HWNDParam", out hwndParam);
							encodedParamMap.Add("HWNDParam", hwndParam.EncodeForXml());

							// Every remaining parameter of the event is copied into the answer.
							var paramEnumerator = msg.GetParamEnumerator();
							while (paramEnumerator.MoveNext())
							{
								var key = paramEnumerator.Current.Key;

								if ((key != "intParam") && (key != "boolParam") && (key != "HWNDParam"))
								{
									encodedParamMap.Add(key, paramEnumerator.Current.Value.EncodeForXml());
								}
							}
						}
						break;
				}
			}
		}

		private void AddSessionListener(string sessionId, ISessionListener listener)
		{
            // A null listener is ignored. The dictionary is created lazily on the first
            // registration.
            if (listener != null)
            {
                if (_dictSession2Listener == null)
                {
                    _dictSession2Listener = new Dictionary<String, ISessionListener>();
                }

                // A duplicate ID triggers the assert. The Add below then throws an
                // ArgumentException, so the first listener stays registered.
                if (_dictSession2Listener.ContainsKey(sessionId))
                {
                    Log.Debug("Warning: listener for session ", sessionId, " is already registered");
                    // The assert fires before Add so the duplicate shows up in debug builds.
                    Trace.Assert(false);
                }

                _dictSession2Listener.Add(sessionId, listener);
                Log.Debug("REGISTERED listener for session ", sessionId);
            }
		}

        /// <summary>
        /// Exchange session listener for one backend session
        /// </summary>
        internal void ReplaceSessionListener(string sessionId, ISessionListener newListener)
        {
            // Replacing keeps the same session ID, so events keep reaching the session without a
            // gap in the key.
            if (newListener != null)
            {                
                // A null newListener leaves the existing listener in place. Otherwise the old
                // entry is removed first so the Add cannot hit a duplicate key.
                RemoveSessionListener(sessionId);
                AddSessionListener(sessionId, newListener);
            }
        }

        /// <summary>
        /// Remove Session listener 
        /// </summary>
        internal void RemoveSessionListener(string sessionId)
        {
		    // Removing an unknown ID, or removing before any registration, does nothing.
		    _dictSession2Listener?.Remove(sessionId);
        }
    }
}
