/*
 * Starts the external Wellavex process and runs a pair of named pipes to it: a command pipe for
 * requests and an event pipe for events coming back. InitPipes creates the event pipe once, can
 * clean up leftover server processes, and then launches the executable with the pipe name. Most
 * public methods use one pattern: check that the connected process supports a command, send it on
 * the command pipe, and report whether it was sent. Incoming events arrive on two handlers. The
 * answer handler fills in reply parameters and registers session listeners. The received handler
 * then sends each event to the listener stored for its session id, in a lazily created dictionary.
 */
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Trace = System.Diagnostics.Trace;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    /// <summary>
    /// Owns both pipe endpoints and the child process handle for one connection. The listener
    /// objects passed to the constructor decide how sessions, pipe state changes and dialog results
    /// reach the rest of the program.
    /// </summary>
    internal class PipeManager
    {
        /// <summary>
        /// Guards only the check-and-assign of _initPipesTask, so that concurrent InitPipes callers
        /// share a single initialization task.
        /// </summary>
        private object _initPipesLock = new object();
        /// <summary>
        /// Set once by the first InitPipes call and never cleared here, so every later call returns
        /// this same task, even after it has completed or faulted.
        /// </summary>
        private Task _initPipesTask;
        /// <summary>
        /// Set to true just before Shutdown sends its command and reset to false when
        /// initialization starts. While true, a "PipeBroken" event is treated as an expected
        /// consequence of shutdown and not logged as a crash.
        /// </summary>
        private bool _sendingShutdownCommand;
        /// <summary>
        /// Created in the constructor around the command pipe client. It is the source of both
        /// event callbacks, the pipe name and the protocol version.
        /// </summary>
        private readonly WellavexPipes.EventPipeServer _eventPipeServer; // never null
        /// <summary>
        /// Shutdown uses this field directly to check, write to and close the command pipe. The
        /// command methods reach their pipe through _eventPipeServer.CommandPipe instead.
        /// </summary>
        private readonly CommandPipeClient _commandPipeClient;
        /// <summary>
        /// Null until a start attempt succeeds. It also stays null when
        /// SystemUtil.StartProcessWithoutExceptions returns null after a failed start.
        /// </summary>
        private Process _wellavexProcess;
        // Handle to the SAP Logon Pad process
        // key = Used for debugging only: Regular session key or session id
        // value = session listener

        private Dictionary<string, ISessionListener> _dictSession2Listener;

        // The listener who will receive session listener objects for all created sessions
        private readonly INewSessionListener _newSessionListener;

        // Network event and exception listener, could be null
        private readonly IPipeListener _pipeListener;

        /// <summary>
        /// Receives the results of the connection-entry and shortcut-entry dialogs. A null value
        /// makes HandleGuiDialogEvents do nothing.
        /// </summary>
        private readonly IWellaVexLogonDialogListener _dialogListener;

        // Constructor for SyncAccess using standard process start (or attach)
        public PipeManager(INewSessionListener newSessionListener, IPipeListener pipeListener, IWellaVexLogonDialogListener dialogListener, WellavexUrl.Theme theme, double fontSize)
        {
            // Only the dialog and pipe listeners are checked for null later on.
            // _newSessionListener is called without a check whenever a "SessionCreated" event with
            // no session id, or a "NewBackendSessionReceived" event, is answered.
            _newSessionListener = newSessionListener;
            _pipeListener = pipeListener;
            _dialogListener = dialogListener;
            _commandPipeClient = new CommandPipeClient();
            // The event server is built with the command pipe client, so later command sends can
            // go through _eventPipeServer.CommandPipe.
            _eventPipeServer = new EventPipeServer(_commandPipeClient, theme, fontSize);
            // Both handlers are attached before any pipe exists, so no event can arrive before a
            // handler is in place.
            _eventPipeServer.EventReceivedHandler += msg => OnPipeEventReceived(msg);
            _eventPipeServer.EventAnsweredHandler += (IWellavexEvent msg, ref EncodedParameterMap encodedParamMap) => OnPipeEventAnswer(msg, ref encodedParamMap);
        }

        /// <summary>
        /// Kills every running process whose name matches the executable name and for which
        /// Parent() returns null. Any exception is logged and swallowed.
        /// </summary>
        private static void GarbageCollectOrphanedWellaVexServerExeProcesses(string strWellavexExe)
        {
            using (new Footprint())
            {
                try
                {
                    // GetProcessesByName expects a bare process name. For example, a value such as
                    // "C:\\x\\server.exe" becomes "server". An empty or unset result skips the
                    // scan entirely.
                    strWellavexExe = Path.GetFileNameWithoutExtension(strWellavexExe);
                    if (strWellavexExe.IsSet())
                    {
                        foreach (var p in Process.GetProcessesByName(strWellavexExe))
                        {
                            // A process whose parent still exists counts as in use and is left
                            // running. Only processes with no parent are killed.
                            var parent = p.Parent();
                            // sapguiserver.exe is supposed to have no parent
                            if (parent == null)
                            {
                                Log.Debug("Killing orphaned '", strWellavexExe, "', pid=", p.Id);
                                p.Kill();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The try block wraps the whole loop, so the first failure (for example, a
                    // process that exits or refuses Kill) ends the scan. Later matching processes
                    // are then left untouched.
                    Log.LogException(ex, "Failed to GC orphaned processes");
                }
            }
        }

        /// <summary>
        /// Reports only whether a process object is held. Unlike InitPipesInternal, it does not
        /// check HasExited.
        /// </summary>
        internal bool IsWellavexRunning
        {
            get { return _wellavexProcess != null; }
        }

        internal Process WellavexProcess
        {
            get { return _wellavexProcess; }
        }

        // Protocol version used by WellavexServer.exe
        internal int PipeProtocolVersion
        {
            // Comes straight from the event server. OnPipeEventAnswer compares it against 4 before
            // adding the "setForegroundWindow" reply parameter.
            get { return _eventPipeServer.PipeProtocolVersion; }
        }


        /// <summary>
        /// Safe to call from several threads. The first caller starts the work and every caller
        /// receives the same Task to await.
        /// </summary>
        public Task InitPipes(string strWellavexExe)
        {
            // Keep a handle till the pipes are up and running
            // Next request will wait until the pipes are up and running
            lock (_initPipesLock)
            {
                // create new task if none created yet
                if (_initPipesTask == null)
                {
                    // An async method runs synchronously up to its first await, and the first
                    // await in InitPipesInternal is the final Task.Run. So the process scan, pipe
                    // creation and process start all happen while this lock is held.
                    _initPipesTask = InitPipesInternal(strWellavexExe);
                }
            }

            // Returned outside the lock. Callers await the shared task, not a new initialization.
            return _initPipesTask;
        }

        // This method may take some time as it waits until the GUI is up and running
        // It does not have any syncronization issues as the syscall is always done as first step in the initialization of the BaseManager class
        private async Task InitPipesInternal(string strWellavexExe)
        {
            // Resets the shutdown flag so that a pipe break during a new session lifetime is
            // reported as unexpected again.
            _sendingShutdownCommand = false;

            // If the event pipe is already open, the orphan scan and pipe creation are both
            // skipped. The code then goes straight to the process check.
            if (!_eventPipeServer.IsPipeOpen())
            {
                // As at this point in the code none of the SAP objects are initialized by our code,
                // we can do GC here unconditionally (no one could depend on these processes)
                if (ConfigManager.Instance.ReadValue<bool>(ConfigEntry.EnableWellavexServerExeGc))
                {
                    // Runs before the pipe is created and the process is started. Killing
                    // parentless processes at this point cannot hit the process this instance is
                    // about to launch.
                    GarbageCollectOrphanedWellaVexServerExeProcesses(strWellavexExe);
                }
                _eventPipeServer.CreatePipe("event");
                // The event server starts waiting for client messages before the child process is
                // launched, so the first messages from the child can be received.
                _eventPipeServer.WaitForClientMessages(true);
            }

            // start the wellavex if it is not already started
            if (_wellavexProcess != null && !_wellavexProcess.HasExited)
            {
                // An existing, still-running child process is reused. The method returns without
                // sending a new start token and without waiting for initialization.
                return;
            }

            Log.Debug("Starting client ", strWellavexExe);
            int major;
            int minor;
            // The version reported by WellaVexUtil selects the command-line format. For example,
            // 7200/9 or 7300/0 take the token branch, while 7200/8 or 7100/20 pass only the pipe
            // name.
            WellaVexUtil.GetWellaVexVersion(out major, out minor);
            string cmdLine;
            if (major > 7200 || (major == 7200 && minor >= 9))
            {
                // A new GUID token is generated for each start. It is stored on the event server
                // as a SecureString and also written in clear text into the command line, together
                // with the quoted pipe name.
                _eventPipeServer.WellavexStartToken = Guid.NewGuid().ToString().AsSecureString();
                cmdLine = " -pipe \"" + _eventPipeServer.Name + "\" -token \"" + _eventPipeServer.WellavexStartToken.AsString() + "\"";
            }
            else
            {
                _eventPipeServer.WellavexStartToken = null;
                // Older versions get the bare pipe name as the whole argument string. The stored
                // token is cleared so that a token from an earlier start does not remain set.
                cmdLine = _eventPipeServer.Name;
            }
            // Does not throw. On failure it returns null and the method continues to the wait
            // below anyway.
            _wellavexProcess = SystemUtil.StartProcessWithoutExceptions(strWellavexExe, cmdLine);
            if (_wellavexProcess != null)
            {
                Log.Debug("Started client SUCCESSFULLY");
            }
            else
            {
                Log.Error("FAILED starting client");
            }

            // The blocking wait for the event server's initialization runs on a thread-pool
            // thread, so the caller awaiting the task does not block its own thread. Afterwards
            // the Initialized state is only logged, not returned or thrown, so callers cannot tell
            // from the task whether initialization finished.
            await Task.Run(() =>
            {
                _eventPipeServer.WaitUntilInitialized(60000);

                Log.Debug("=============================================");
                Log.Debug("Pipes initialized=", _eventPipeServer.Initialized);
                Log.Debug("=============================================");
            });
        }

        /// <summary>
        /// Sends a shutdown command with the given reason, then closes the command pipe, then the
        /// event pipe. The event pipe is closed even when the command pipe is already gone.
        /// </summary>
        public void Shutdown(string reason)
        {
            if (_commandPipeClient.IsPipeOpen()) // to avoid attempts to send after "PipeBroken"
            {
                using (new Footprint("Sending \"Shutdown\" command"))
                {
                    // Must be set before sending. The child's reaction to the command may break
                    // the pipe, and the event handler reads this flag to decide whether to log the
                    // crash message.
                    _sendingShutdownCommand = true;
                    var answer = new CommandAnswer();
                    var command = new ShutdownCommand(reason);
                    _commandPipeClient.SendMsg(command, ref answer);
                }
                using (new Footprint("Closing command pipe"))
                {
                    // Closed only inside the open-pipe branch, after the shutdown command has been
                    // sent.
                    _commandPipeClient.ClosePipe();
                }
            }
            using (new Footprint("Closing event pipe"))
            {
                _eventPipeServer.ClosePipe();
            }
        }

        // Used by all kind so managers on new sessions
        public void CreateSession(IWellaVexSessionParameters p)
        {
            // Builds connection settings from the session parameters and sends a create-session
            // command. The resulting session arrives later as a "SessionCreated" event.
            using (new Footprint("CreateSession: " + p.User))
            {
                var settings = new ConnectionSettings(p);
                // A missing system id only produces a log warning. The command is still built and
                // sent.
                if (!settings.GetSystemId().IsSet())
                {
                    Log.Debug("WARNING: connection cannot be reused due to missing system ID => set/get parameter cannot work");
                }
                // The command receives the command pipe as well as the settings and parameters, so
                // it can adapt to what the connected process supports.
                var command = new CreateSessionCommand(_eventPipeServer.CommandPipe, settings, p);
                var answer = new CommandAnswer();
                PerformanceMeasurement.LogToMeasurement(PerformanceMeasurement.MeasurementScenario.StartSessionAsync, "PipeManager: Send CreateSession command");
                PerformanceMeasurement.CreateInterimMeasurePoint(PerformanceMeasurement.MeasurementScenario.StartSessionAsync, "Time until command CreateSession is sent to SAP GUI");
                // The two performance calls just before this line mark the moment the command is
                // handed to the pipe. Nothing in the answer is read afterwards.
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
            }
        }

        /// <summary>
        /// Like the other bool command methods, returns false only when the connected process does
        /// not support the command. True means the command was sent; the contents of the
        /// CommandAnswer are never inspected.
        /// </summary>
        public bool SetParentForBackendSession(int index, IntPtr parentHandle)
        {
            if (!ParentForBackendSessionCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Start Transaction command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }
            using (new Footprint("SetParentForBackendSession: " + index.ToString()))
            {
                var command = new ParentForBackendSessionCommand(index, parentHandle);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends the ids of the session being hidden and the session being shown in a single
        /// command. Only the hidden id appears in the trace footprint.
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
                var command = new TabChangedCommand(sessionIdToHide, sessionIdToShow);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }
        
        /// <summary>
        /// The appearance, accessibility settings and user-activity interval are copied from the
        /// session parameters into the shortcut command, together with the parent window handle.
        /// </summary>
        public bool StartSapShortcut(string shortcutPath, IntPtr parentHandle, IWellaVexSessionParameters p)
        {
            if (!StartSapShortcutCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("StartSapShortcut command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }
            using (new Footprint("StartSapShortcut: " + shortcutPath))
            {
                var command = new StartSapShortcutCommand(_eventPipeServer.CommandPipe, shortcutPath, parentHandle, p.WellavexAppearance, p.AccSettings, p.userActivityNotifyInterval);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }


        /// <summary>
        /// Sends a command to create a connection entry. The result is not in the answer: it comes
        /// back later as a "ConnectionEntryCreated" event, which is routed to the dialog listener.
        /// </summary>
        public bool CreateConnectionEntry(WellavexEnvironment.CreateConnectionEntryParams p)
        {
            if (!CreateConnectionEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("CreateConnectionEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }
            using (new Footprint("CreateConnectionEntry"))
            {
                var command = new CreateConnectionEntryCommand(_eventPipeServer.CommandPipe, p);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends a command to modify a connection entry. The result comes back as a
        /// "ConnectionEntryModified" event and is handled by HandleGuiDialogEvents.
        /// </summary>
        public bool ModifyConnectionEntry(IntPtr hwndParentWindow, string language, string name, string uuid)
        {
            if (!ModifyConnectionEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("ModifyConnectionEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }
            using (new Footprint("ModifyConnectionEntry"))
            {
                var command = new ModifyConnectionEntryCommand(_eventPipeServer.CommandPipe, hwndParentWindow, language, name, uuid);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends a command to create a shortcut entry. The result comes back as a
        /// "ShortcutEntryCreated" event and is routed to the dialog listener.
        /// </summary>
        public bool CreateShortcutEntry(WellavexEnvironment.CreateShortcutEntryParams p)
        {
            if (!CreateShortcutEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("CreateShortcutEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }
            using (new Footprint("CreateShortcutEntry"))
            {
                var command = new CreateShortcutEntryCommand(_eventPipeServer.CommandPipe, p);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends a command to modify a shortcut entry. The result comes back as a
        /// "ShortcutEntryModified" event and is handled by HandleGuiDialogEvents.
        /// </summary>
        public bool ModifyShortcutEntry(IntPtr hwndParentWindow, string language, string name, string uuid)
        {
            if (!ModifyShortcutEntryCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("ModifyShortcutEntry command not supported by WELLAVEX - update to 7.40 PL 0");
                return false;
            }
            using (new Footprint("ModifyShortcutEntry"))
            {
                var command = new ModifyShortcutEntryCommand(_eventPipeServer.CommandPipe, hwndParentWindow, language, name, uuid);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends a command to open the recording dialog for one session. Unsupported versions get a
        /// log entry and a false return, and nothing is sent.
        /// </summary>
        public bool OpenScriptingRecordingDialog(string sessionId)
        {
            if (!OpenScriptingRecordingDialogCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("OpenRecordingDialogCommand command not supported by WELLAVEX - update to 7.70 PL 0");
                return false;
            }
            using (new Footprint("OpenScriptingRecordingDialog"))
            {
                var command = new OpenScriptingRecordingDialogCommand(sessionId);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends the requested insert mode for a session. Changes of that mode are also reported
        /// back through the "InsertModeChanged" event.
        /// </summary>
        public bool ChangeInsertMode(string sessionId, bool insert)
        {
            if (!ChangeInsertModeCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("ChangeInsertModeCommand command not supported by WELLAVEX - update to 8.00 PL 0");
                return false;
            }
            using (new Footprint("ChangeInsertMode"))
            {
                var command = new ChangeInsertModeCommand(sessionId, insert);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends the integration settings for a session. Clicks on the related button come back as
        /// "AIJouleBtnClick" events to the session listener.
        /// </summary>
        public bool AiJouleIntegration(string sessionId, WellaVexAiJouleIntegration wellaVexAiJouleIntegration)
        {
            if (!AiJouleIntegrationCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("ChangeInAiJouleIntegrationCommand command not supported by WELLAVEX - update to 8.10 PL 0");
                return false;
            }
            using (new Footprint("AiJouleIntegration"))
            {
                var command = new AiJouleIntegrationCommand(sessionId, wellaVexAiJouleIntegration);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used to trigger a GUI which should become visible and which 
        // does not have a session associated
        public void NewSession(string id, IWellaVexSessionParameters p)
        {
            // Builds the same connection settings as CreateSession, but the command carries a
            // caller-supplied id and only the accessibility settings from the parameters.
            using (new Footprint("NewSession: " + id))
            {
                var settings = new ConnectionSettings(p);
                if (!settings.GetSystemId().IsSet())
                {
                    Log.Debug("WARNING: connection cannot be reused due to missing system ID => set/get parameter cannot work");
                }
                var command = new NewSessionCommand(_eventPipeServer.CommandPipe, id, settings, p.AccSettings);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
            }
        }

        // Used by ComMainFrame
        public bool NavigateTo(string sessionId, WellavexUrl url)
        {
            // Both NavigateTo overloads depend on the same support check, so they succeed or fail
            // together against a given version.
            if (!StartTransactionCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Start Transaction command not supported by WELLAVEX - update to 7.10 PL 15");
                return false;
            }
            using (new Footprint("PipeManager.NavigateTo", WellavexSession.GetTraceId(sessionId), ", ", url))
            {
                // The URL overload passes the URL together with its decoded parameters.
                var command = new StartTransactionCommand(_eventPipeServer.CommandPipe, sessionId, url, url.DecodedParams);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainFrame
        public bool NavigateTo(string sessionId, string transaction)
        {
            if (!StartTransactionCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Start Transaction command not supported by WELLAVEX - update to 7.10 PL 15");
                return false;
            }
            using (new Footprint("PipeManager.NavigateTo", WellavexSession.GetTraceId(sessionId), ", ", transaction))
            {
                // The transaction-name overload has no extra parameters, so it passes an empty
                // string for them.
                var command = new StartTransactionCommand(_eventPipeServer.CommandPipe, sessionId, transaction, "");
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainframe
        public bool StopTransaction(string sessionId)
        {
            // Sends a stop-transaction command for the session. Unsupported versions get a log
            // entry and a false return, and nothing is sent.
            if (!StopTransactionCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Stop Transaction command not supported by WELLAVEX - update to 7.20 PL 17 or 7.30 PL 4");
                return false;
            }
            using (new Footprint("PipeManager.StopTransaction", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new StopTransactionCommand(_eventPipeServer.CommandPipe, sessionId);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainframe
        public void KeepAlive(string sessionId)
        {
            // Returns void, unlike the similar methods. When the command is unsupported, the call
            // quietly does nothing apart from the debug log.
            if (!KeepAliveCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Keep Alive command not supported by WELLAVEX.");
                return;
            }
            using (new Footprint("PipeManager.KeepAlive", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new KeepAliveCommand(_eventPipeServer.CommandPipe, sessionId);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
            }
        }

        //Used by ComScripting
        public bool GetScriptingEngine(string sessionId, out string rotName, out SecureString oneTimeKey)
        {
            // Both out values are set to null first, so the unsupported path returns false with
            // null outputs.
            rotName = null;
            oneTimeKey = null;
            if (!GetScriptingObjectCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("GetScriptingObject command not supported by current WELLAVEX - update to 7.30");
                return false;
            }
            using (new Footprint("PipeManager.GetScriptingEngine", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new GetScriptingObjectCommand(_eventPipeServer.CommandPipe, sessionId);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                answer.GetParameterValue("rotName", out rotName);
                String oneTimeKeyS;
                answer.GetParameterValue("oneTimeKey", out oneTimeKeyS);
                // The one-time key arrives as a plain string answer parameter and is handed to the
                // caller only as a SecureString.
                oneTimeKey = oneTimeKeyS.AsSecureString();
                return true;
            }
        }

        // Used by ComMainframe
        public bool SendOkCode(string sessionId, string okcode)
        {
            if (!StartOkCodeCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Start OKCode command not supported by WELLAVEX - update to 7.20 PL 9");
                return false;
            }
            // A null title is passed to Footprint here and in SendFkey. The trace then carries
            // only the session trace id and the ok-code or key codes.
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", okcode))
            {
                var command = new StartOkCodeCommand(_eventPipeServer.CommandPipe, sessionId, okcode);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Sends the key codes for the session as one array in a single command.
        /// </summary>
        public bool SendFkey(string sessionId, uint[] keycodes)
        {
            if (!SendFKeyCommand.IsSupported(_eventPipeServer.CommandPipe))
            {
                Log.Debug("Send FKey command not supported by WELLAVEX - update to 7.20 PL 10");
                return false;
            }
            using (new Footprint(null, WellavexSession.GetTraceId(sessionId), ", ", keycodes))
            {
                var command = new SendFKeyCommand(_eventPipeServer.CommandPipe, sessionId, keycodes);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainframe
        public void DestroySession(string sessionId)
        {
            // A null id is rejected before anything is sent. The listener for the session is not
            // removed here; that happens when the "SessionDestroyed" event arrives.
            if (sessionId == null)
            {
                throw new ArgumentNullException("SessionId");
            }
            using (new Footprint("DestroySession", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new DestroySessionCommand(sessionId);
                var answer = new CommandAnswer();
                // Sends the destroy command. As with the other void senders, the answer is not
                // examined.
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
            }
        }

        // Used by ComMainframe
        public void GetSessionInfos(string sessionId, out SessionInfos infos)
        {
            // Sends a query and reads nine named string parameters from the answer. The command is
            // not checked for support first.
            using (new Footprint("GetSessionInfos", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new GetSessionInfosCommand(sessionId);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                String transaction;
                answer.GetParameterValue("transaction", out transaction);
                String title;
                answer.GetParameterValue("title", out title);
                String status;
                answer.GetParameterValue("status", out status);
                String client;
                answer.GetParameterValue("client", out client);
                String systemMessage;
                answer.GetParameterValue("systemMessage", out systemMessage);
                String language;
                answer.GetParameterValue("language", out language);
                String systemID;
                answer.GetParameterValue("systemID", out systemID);
                String modeNumber;
                answer.GetParameterValue("modeNumber", out modeNumber);
                String user;
                answer.GetParameterValue("user", out user);
                // Transaction and title go through the SessionInfos constructor; the other seven
                // values are set as properties. Each value is whatever GetParameterValue returned
                // for that name.
                infos = new SessionInfos(transaction, title)
                {
                    Client = client,
                    Language = language,
                    ModeNumber = modeNumber,
                    Status = status,
                    SystemId = systemID,
                    SystemMessage = systemMessage,
                    User = user
                };
            }
        }

        // Used by ComMainframe
        public bool SubscribeToHotkeys(string sessionId, KeyDef[] keydefs)
        {
            // This group of support checks and command constructors takes the event server itself
            // rather than its CommandPipe. Sending still goes through CommandPipe.
            if (!SubscribeHotkeysCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("SubscribeToHotkeys command not supported by WELLAVEX - update to 7.20");
                return false;
            }
            using (new Footprint("SubscribeToHotkeys", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new SubscribeHotkeysCommand(_eventPipeServer, sessionId, keydefs);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainframe
        public bool OnMainframeActivated(string sessionId, bool restoreFocus)
        {
            // Activation and deactivation share MainframeDeActivatedCommand. Here the flag is
            // true, and the caller's restoreFocus value is passed on.
            if (!MainframeDeActivatedCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("OnMainframeActivated commands not supported by WELLAVEX - update to 7.20");
                return false;
            }
            using (new Footprint("OnMainframeActivated", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new MainframeDeActivatedCommand(_eventPipeServer, sessionId, true, restoreFocus);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComWellavexAppearanceSettings
        public bool NotifyAppearanceSettingsChanged()
        {
            // Sends no data of its own. It only tells the process that appearance settings
            // changed.
            if (!AppearanceSettingsChangedCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("AppearanceSettingsChanged command not supported by WELLAVEX - update to 7.60");
                return false;
            }
            using (new Footprint("AppearanceSettingsChanged"))
            {
                var command = new AppearanceSettingsChangedCommand(_eventPipeServer);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainframe
        public void OnMainframeDeactivated(string sessionId)
        {
            if (!MainframeDeActivatedCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("OnMainframeDeactivated commands not supported by WELLAVEX - update to 7.20");
                return;
            }
            using (new Footprint("OnMainframeDeactivated", WellavexSession.GetTraceId(sessionId)))
            {
                // Deactivation sends false for activation and false for restore-focus.
                var command = new MainframeDeActivatedCommand(_eventPipeServer, sessionId, false, false);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
            }
        }

        // Used by ComMainframe
        public bool OnMainframeSizeMove(string sessionId, bool enter)
        {
            // Tells the process that a main frame entered or left a size-move operation, as given
            // by the enter flag.
            if (!MainframeSizeMoveCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("OnMainframeSizeMove commands not supported by WELLAVEX - update to 7.40 PL4/5");
                return false;
            }
            using (new Footprint("OnMainframeSizeMove", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new MainframeSizeMoveCommand(_eventPipeServer, sessionId, enter);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        // Used by ComMainframe
        public bool SetFocus(string sessionId, FocusAction focusAction, bool groupMode, System.Windows.Rect currentScreenFocusRect)
        {
            // Sends the focus action, group mode and the current screen focus rectangle.
            if (!SetFocusCommand.IsSupported(_eventPipeServer))
            {
                Log.Debug("SetFocus command not supported by WELLAVEX - update to 7.20");
                return false;
            }
            using (new Footprint("SetFocus", WellavexSession.GetTraceId(sessionId)))
            {
                var command = new SetFocusCommand(_eventPipeServer, sessionId, focusAction, groupMode, currentScreenFocusRect);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
                return true;
            }
        }

        /// <summary>
        /// Returns void, so an unsupported version is visible only in the debug log.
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
                var command = new InitLsapiCommand(_eventPipeServer, version, features, type, loginUrl);
                var answer = new CommandAnswer();
                _eventPipeServer.CommandPipe.SendMsg(command, ref answer);
            }
        }

        // This method is called by a random thread
        // In this case this may be a thread doing .NETWbClient->Show()
        // However such a thread should do nothing in our code!
        private async void OnPipeEventReceived(IWellavexEvent msg)
        {
            // The method is async void, so an exception that escapes it could not be observed by
            // any caller. Everything, including the awaited dialog handling, is inside this try so
            // that failures are only logged.
            try
            {
                var eventName = msg.GetEventName();
                using (new Footprint("PipeManager.OnPipeEventReceived(\"" + eventName + "\")"))
                {
                    // Both a regular shutdown and a broken pipe close the pipes, notify the pipe
                    // listener and end processing here. Neither event reaches the session
                    // listeners.
                    if (eventName == "Shutdown" || eventName == "PipeBroken")
                    {
                        // shutdown + break received
                        String comment;
                        msg.GetValue("comment", out comment);
                        // A "PipeBroken" event that arrives while Shutdown is sending its command
                        // is expected and is not reported as a crash.
                        if (eventName == "PipeBroken" && !_sendingShutdownCommand)
                        {
                            Log.Error("\n" +
"##############################################################\n" +
"# This error is caused by a crashed sapguiserver.exe         #\n" +
"# Please send CSN to BC-FES-GUI.                             #\n" +
"##############################################################\n");
                        }
                        using (new Footprint("Received \"" + eventName + "\" event from Wellavex: " + comment))
                        {
                            // sapguiserver.exe closed the pipe
                            using (new Footprint("Closing event pipe"))
                            {
                                // The event pipe is closed before the command pipe. This is the
                                // reverse of the order used in Shutdown.
                                _eventPipeServer.ClosePipe();
                            }
                            using (new Footprint("Closing command pipe"))
                            {
                                _commandPipeClient.ClosePipe();
                            }
                            // The pipe listener is optional. Without it, the shutdown is only
                            // traced.
                            if (_pipeListener != null)
                            {
                                // Notify higher layer
                                using (new Footprint("Notifying listener"))
                                {
                                    _pipeListener.OnPipesShutdown(comment);
                                }
                            }
                        }
                        // Return here so that a closed connection is never looked up in the
                        // session dictionary.
                        return;
                    }
                    if (eventName == "UpAndRunning")
                    {
                        if (_pipeListener != null)
                        {
                            using (new Footprint("Notifying listener"))
                            {
                                int version;
                                // The protocol version and product version are read from the event
                                // and passed to the pipe listener.
                                msg.GetValue("version", out version);
                                int productVersion;
                                msg.GetValue("productVersion", out productVersion);
                                _pipeListener.OnPipeUpAndRunning(version, productVersion);
                            }
                        }
                    }

                    // This branch and the "UpAndRunning" branch do not return. After them, the
                    // event also goes through the session lookup below and is dropped there if no
                    // listener matches its id.
                    if (eventName == "ConnectionEntryCreated" || eventName == "ConnectionEntryModified" ||
                        eventName == "ShortcutEntryCreated" || eventName == "ShortcutEntryModified")
                    {
                        await HandleGuiDialogEvents(eventName, msg);
                    }

                    // here we receive session events
                    if (_dictSession2Listener == null)
                    {
                        // Before the first AddSessionListener call the dictionary is still null,
                        // so every session event is ignored.
                        Log.Debug("WARNING: Ignoring event ", eventName, " as there are no session listener registered");
                        return;
                        // we are not interested - probably we have not created any session
                    }
                    // Get the session listener
                    var sessionId = msg.SessionId ?? "";
                    // A null session id is looked up as the empty string, so an event without an
                    // id matches only a listener registered under "".
                    ISessionListener sl;
                    // A missing entry and a null entry are treated the same way: the event is
                    // dropped without logging.
                    if (!_dictSession2Listener.TryGetValue(sessionId, out sl) || sl == null)
                    {
                        return;
                        // we are definitly not interested - there is no listener
                    }
                    HRESULT.T hr;
                    // GetHR also fills hr when it returns false, and the switch below uses that
                    // value. A failed HRESULT is only logged here; it does not stop dispatch.
                    if (msg.GetHR(out hr) && HRESULT.FAILED(hr))
                    {
                        String sError;
                        msg.GetErrorDescription(out sError);
                        Log.Error("hr=", hr, " (", sError, ")");
                    }
                    // Each known event name maps to one listener method. Only "SessionCreated"
                    // branches on hr, and only "SessionDestroyed" changes the dictionary.
                    switch (eventName)
                    {
                        case "SessionCreated":
                            IntPtr hwndMainFrame;
                            msg.GetValue("hwndMainFrame", out hwndMainFrame);
                            // A created session must have an id. The answer handler assigns one
                            // when the event arrives without it.
                            Trace.Assert(sessionId.IsSet());
                            // The same event goes to either the success or the failure callback,
                            // depending on hr. Both receive the main frame handle.
                            if (HRESULT.SUCCEEDED(hr))
                            {
                                sl.OnEventSessionCreated(sessionId, msg, hwndMainFrame);
                            }
                            else
                            {
                                sl.OnEventSessionCreatedFailed(sessionId, msg, hwndMainFrame, hr);
                            }
                            break;
                        case "SessionDestroyed":
                            sl.OnEventSessionDestroyed(sessionId, hr);
                            // The listener is removed after it has been notified, so it still sees
                            // its own destroy event. Later events for this id are dropped.
                            RemoveSessionListener(sessionId);
                            break;
                        case "RequestEnded":
                            sl.OnEventRequestEnded(sessionId, msg);
                            break;
                        case "RequestStarted":
                            sl.OnEventRequestStarted(sessionId, msg);
                            break;
                        case "SubscribedHotkeyPressed":
                            sl.OnEventSubscribedHotkeyPressed(sessionId, msg);
                            break;
                        case "TabOut":
                            sl.OnEventTabOut(sessionId, msg);
                            break;
                        case "InvokeLSAPI":
                            // Sent before the call
                            sl.OnEventInvokeLSAPI(sessionId, msg);
                            break;
                        case "BackKeysEnded":
                            sl.OnEventBackKeysEnded(sessionId, msg);
                            break;
                        case "ModalDeActivated":
                            sl.OnEventModalDeActivated(sessionId, msg);
                            break;
                        case "FKeySent":
                            sl.OnEventFKeySent(sessionId, msg);
                            break;
                        case "NewBackendSessionReceived":
                            sl.OnEventNewBackendSessionReceived(sessionId, msg);
                            break;
                        case "SetForegroundWindow":
                            sl.OnEventSetForegroundWindow(sessionId, msg);
                            break;
                        case "UpdateSessionMessage":
                            sl.OnEventUpdateSessionMessage(sessionId, msg);
                            break;
                        case "ScriptingStateChanged":
                            sl.OnEventScriptingStateChanged(sessionId, msg);
                            break;
                        case "UserIsActive":
                            sl.OnEventNotifyUserActive(sessionId, msg);
                            break;
                        case "InsertModeChanged":
                            sl.OnEventInsertModeChanged(sessionId, msg);
                            break;
                        case "AIJouleBtnClick":
                            sl.OnEventAiJouleBtnClick(sessionId, msg);
                            break;
                        // Unknown names are logged as warnings and not thrown, so newer event
                        // types do not break older handlers.
                        default:
                            Log.Warn("Unknown event received and not handled: ", eventName);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything thrown during dispatch, including exceptions from listener
                // callbacks.
                Log.LogException(ex, "Avoided potential AsyncVoid crash");
            }
        }

        /// <summary>
        /// Passes the four dialog result events to the matching awaited method of the dialog
        /// listener. Any other name falls through the switch unhandled.
        /// </summary>
        private async Task HandleGuiDialogEvents(string eventName, IWellavexEvent msg)
        {
            // With no dialog listener, the events are ignored.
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

        // This method is called by the reading thread -> do not use GUI functions!
        private void OnPipeEventAnswer(IWellavexEvent msg, ref EncodedParameterMap encodedParamMap)
        {
            // Fills the ref parameter map that becomes the answer for an event. For
            // "SessionCreated" it can also create a session id and listener before the event is
            // dispatched.
            var eventName = msg.GetEventName();
            using (new Footprint("PipeManager.OnPipeEventAnswer(\"" + eventName + "\")"))
            {
                if (eventName == "SessionCreated")
                {
                    // Handle unblocking of CreateSessionCommand.Execute()
                    // See Also: CreateSessionCommand.NotifySessionCreated()

                    var hr = HRESULT.T.S_OK;
                    // If the event carries no "hr" value, hr stays S_OK and the session is treated
                    // as created.
                    int hrValue;
                    if (msg.GetValue("hr", out hrValue))
                    {
                        hr = (HRESULT.T)hrValue;
                    }
                    var setForegroundWindow = true;
                    // The answer map is created only when this branch needs to add parameters.
                    // Other branches may leave it null.
                    if (encodedParamMap == null)
                    {
                        encodedParamMap = new EncodedParameterMap();
                    }
                    // Sessions that the process created without an id get one here. Sessions
                    // started through CreateSession or NewSession already have an id and skip this
                    // block.
                    if (!msg.SessionId.IsSet())
                    {
                        // Wellavex process got "SessionCreated" event whithout a handle
                        // .Net UI threads must be created before the call otherwise we get
                        // gui update errors in the CsNUnit.Extensions tests
                        // (tried changing the threading mode in the test ctor, but the problem persists)
                        IntPtr hwnd;
                        msg.GetValue("hwndMainFrame", out hwnd);
                        ISessionListener sessionListener;
                        // The new-session listener supplies both the id and a listener. The id is
                        // written back into msg, so the later dispatch in OnPipeEventReceived
                        // finds the listener under it.
                        msg.SessionId = _newSessionListener.CreateNewSessionId(hwnd, out sessionListener);
                        if (sessionListener != null)
                        {
                            AddSessionListener(msg.SessionId, sessionListener);
                        }
                        // The new id is returned to the process in the answer under "ID".
                        encodedParamMap.Add("ID", msg.SessionId.EncodeForXml());

                        // Example: a top-level window with no parent leaves setForegroundWindow
                        // false, and the answer sends true. A child window sets it true, and the
                        // answer sends false. When the session already had an id, the flag stays
                        // true and false is sent.
                        setForegroundWindow = Native.GetParent(hwnd) != IntPtr.Zero;
                    }
                    // Since the window will probably receive the focus explicitly later on
                    // it does not have to receive focus now
                    // This solves problems with OLE radio buttons
                    if (HRESULT.SUCCEEDED(hr) && _eventPipeServer.PipeProtocolVersion >= 4)
                    {
                        // The parameter is added only on success and only when the protocol
                        // version is 4 or higher. Older peers get no "setForegroundWindow" entry
                        // at all.
                        encodedParamMap.Add("setForegroundWindow", (!setForegroundWindow).EncodeForXml());
                    }
                }
                else if (eventName == "NewBackendSessionReceived")
                {
                    // Backend session has nothing to do with the host session because
                    // in principle we can have LCMA if the connection settings are right
                    ISessionListener sessionListener;
                    // A waiting session id and listener are created and written back into the
                    // message. This is where OnPipeEventReceived looks the listener up when it
                    // dispatches "NewBackendSessionReceived".
                    msg.SessionId = _newSessionListener.CreateNewWaitingSessionId(out sessionListener);
                    if (sessionListener != null)
                    {
                        AddSessionListener(msg.SessionId, sessionListener);
                    }
                }
                else if (eventName == "InvokeLSAPI")
                {
                    // Handle unblocking
                    var sessionId = msg.SessionId ?? "";
                    ISessionListener sl;
                    // The same id normalization as in OnPipeEventReceived is used, so a null id is
                    // looked up as "".
                    if (_dictSession2Listener == null || !_dictSession2Listener.TryGetValue(sessionId, out sl))
                    {
                        return;
                        // we are definitly not interested - there is no listener
                    }
                    if (sl == null)
                    {
                        return;
                        // already closed by another message
                    }
                    // Such a listener knows how to handle an unblocking message
                    sl.OnEventInvokeLSAPI_Answer(msg, ref encodedParamMap);
                }
                else if (eventName == "Tested")
                {
                    // This branch echoes the received parameters back in the answer, so it always
                    // needs a map.
                    if (encodedParamMap == null)
                    {
                        encodedParamMap = new EncodedParameterMap();
                    }
                    // Message already done
                    int intParam;
                    msg.GetValue("intParam", out intParam);
                    // The int is widened to Int64 before encoding. For example, 5 is encoded as
                    // the 64-bit value 5.
                    encodedParamMap.Add("intParam", ((Int64)intParam).EncodeForXml());
                    bool boolParam;
                    msg.GetValue("boolParam", out boolParam);
                    encodedParamMap.Add("boolParam", boolParam.EncodeForXml());
                    IntPtr HWNDParam;
                    msg.GetValue("HWNDParam", out HWNDParam); // Not really sent with answer
                    encodedParamMap.Add("HWNDParam", HWNDParam.EncodeForXml());
                    // Add string / const char* parameters
                    var paramEnumerator = msg.GetParamEnumerator();
                    // All remaining parameters are copied into the answer. The three typed ones
                    // were already added above and are skipped so they are not added twice.
                    while (paramEnumerator.MoveNext())
                    {
                        var p = paramEnumerator.Current;
                        switch (p.Key)
                        {
                            case "intParam":
                            case "boolParam":
                            case "HWNDParam":
                                break; // Done already
                            default:
                                encodedParamMap.Add(p.Key, p.Value.EncodeForXml());
                                break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Creates the dictionary on first use. A null listener is ignored, so no null entry is
        /// ever added here.
        /// </summary>
        private void AddSessionListener(string sessionId, ISessionListener listener)
        {
            if (listener != null)
            {
                if (_dictSession2Listener == null)
                {
                    _dictSession2Listener = new Dictionary<string, ISessionListener>();
                }
                // A duplicate id is logged and asserted, and Add runs afterwards.
                if (_dictSession2Listener.ContainsKey(sessionId))
                {
                    Log.Debug("Warning: listener for session ", sessionId, " is already registered");
                    Trace.Assert(false);
                }
                _dictSession2Listener.Add(sessionId, listener);
                Log.Debug("REGISTERED listener for session ", sessionId);
            }
        }

        /// <summary>
        /// A null replacement is ignored and keeps the existing listener. Otherwise the old entry
        /// is removed first, so that AddSessionListener sees no duplicate.
        /// </summary>
        internal void ReplaceSessionListener(string sessionId, ISessionListener newListener)
        {
            if (newListener != null)
            {
                RemoveSessionListener(sessionId);
                AddSessionListener(sessionId, newListener);
            }
        }

        /// <summary>
        /// Removing an id that is not in the dictionary has no effect. Called from
        /// ReplaceSessionListener and after a "SessionDestroyed" event.
        /// </summary>
        internal void RemoveSessionListener(string sessionId)
        {
            _dictSession2Listener.Remove(sessionId);
        }
    }
}
