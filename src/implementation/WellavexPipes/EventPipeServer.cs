/*
 * Listens on the event pipe for messages from the frontend process and drives the start-up
 * handshake with it. When UpAndRunning arrives, it reads the command pipe name, the protocol and
 * product versions and a token, and copies the versions to the shared CommandPipeClient. It then
 * checks the token, opens the command pipe and sends an InitCommand; the outcome goes into _state
 * and is signalled on _eventInitialized for threads blocked in WaitUntilInitialized. Every
 * incoming event is answered through OnAnswerMessage, where subscribers may attach extra
 * parameters. A Shutdown event or a broken pipe closes the command pipe.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Threading;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class EventPipeServer : PipeServer, IProtocolInfo
    {
        /// <summary>
        /// These values are compared against the name attribute of incoming Event elements.
        /// PipeBroken never arrives over the pipe; it is used only for the synthetic event raised
        /// by OnPipeBroken.
        /// </summary>
        public const string EventShutdown = "Shutdown";
        internal const string EventUpAndRunning = "UpAndRunning";
        public const string EventSessionCreated = "SessionCreated";
        public const string EventSessionDestroyed = "SessionDestroyed";
        public const string EventRequestEnded = "RequestEnded";
        public const string EventRequestStarted = "RequestStarted";
        public const string EventSubscribedHotkeyPressed = "SubscribedHotkeyPressed";
        public const string EventTabOut = "TabOut";
        public const string EventTested = "Tested";
        public const string EventInvokeLSAPI = "InvokeLSAPI";
        public const string EventModalDeActivated = "ModalDeActivated";
        public const string EventFKeySent = "FKeySent";
        public const string EventNewBackendSessionReceived = "NewBackendSessionReceived";
        public const string EventConnectionEntryCreated = "ConnectionEntryCreated";
        public const string EventShortcutEntryCreated = "ShortcutEntryCreated";
        public const string EventConnectionEntryModified = "ConnectionEntryModified";
        public const string EventShortcutEntryModified = "ShortcutEntryModified";
        public const string EventSetForegroundWindow = "SetForegroundWindow";
        public const string EventUpdateSessionMessage = "UpdateSessionMessage";
        public const string EventScriptingStateChanged = "ScriptingStateChanged";
        public const string EventNotifyUserActive = "UserIsActive";
        public const string EventInsertModeChanged = "InsertModeChanged";
        public const string EventAiJouleBtnClick = "AIJouleBtnClick";
        public const string InternalEventPipeBroken = "PipeBroken";

        /// <summary>
        /// Tracks progress of pipe set-up and the handshake; only InitSucceeded makes Initialized
        /// return true.
        /// </summary>
        enum StateT
        {
            None,
            PipeCreated,
            ThreadListening,
            FinishedWaitingForMsg,
            UpAndRunningRcvd,
            OpenedCmdPipe,
            InitSucceeded,
            InitFailed
        };

        readonly CommandPipeClient _commandPipeClient;
        readonly api.WellavexUrl.Theme _theme;
        readonly double _fontSize;
        StateT _state;

        /// <summary>
        /// Starts unsignalled and is set at the end of any handshake that did not throw, whether
        /// init succeeded or failed.
        /// </summary>
        readonly ManualResetEvent _eventInitialized = new ManualResetEvent(false);

        /// <summary>
        /// Filled from the UpAndRunning event and 0 until then, so any version-gated IsSupported
        /// check made against this object earlier returns false.
        /// </summary>
        int _pipeProtocolVersion;
        int _pipeProductVersion;
        bool _isMultiMonitorDpiAware;

        public EventPipeServer(CommandPipeClient cmdPipe, api.WellavexUrl.Theme theme, double fontSize)
        {
            _commandPipeClient = cmdPipe;
            _theme = theme;
            _fontSize = fontSize;
        }

        /// <summary>
        /// Exposed through IProtocolInfo so that command classes can gate themselves on the
        /// versions the frontend reported.
        /// </summary>
        public int PipeProtocolVersion
        {
            get { return _pipeProtocolVersion; }
            set { _pipeProtocolVersion = value; }
        }

        public int PipeProductVersion
        {
            get { return _pipeProductVersion; }
            set { _pipeProductVersion = value; }
        }

        public override void CreatePipe(string strPrefix)
        {
            base.CreatePipe(strPrefix);
            _state = StateT.PipeCreated;
        }

        public override void WaitForClientMessages(bool bInNewThread)
        {
            base.WaitForClientMessages(bInNewThread);
            // Records whether listening continues on a separate thread or the blocking wait has
            // already returned.
            _state = bInNewThread ? StateT.ThreadListening : StateT.FinishedWaitingForMsg;
        }

        public void WaitUntilInitialized(int millisecondsTimeout)
        {
            // The result of the wait is discarded. After a timeout, callers learn the outcome only
            // from Initialized, which stays false unless init succeeded.
            _eventInitialized.WaitOne(millisecondsTimeout, false);
        }

        public bool Initialized
        {
            get { return _state == StateT.InitSucceeded; }
        }

        protected override NamedPipes.PipeMessage CreateNewMessage()
        {
            // Each incoming message is built as an Event, which is why the handlers below cast
            // without checking.
            return new Event();
        }

        // event handling infrastructure
        public event api.EventResceivedHandler EventReceivedHandler;
        private void FireEventReceived(api.IWellavexEvent msg)
        {
            EventReceivedHandler?.Invoke(msg);
        }

        public event api.EventAnsweredHandler EventAnsweredHandler;

        private void FireEventAnswered(api.IWellavexEvent msg, ref api.EncodedParameterMap encodedParamMap)
        {
            EventAnsweredHandler?.Invoke(msg, ref encodedParamMap);
        }

        NamedPipes.PipeAnswer GetDefaultAnswer(api.IWellavexEvent ievent)
        {
            return new EventAnswer(
                ievent.GetEventName(),
                api.HRESULT.T.S_OK,
                "event arrived"
                );
        }

        protected override NamedPipes.PipeAnswer OnAnswerMessage(NamedPipes.PipeMessage msgParam)
        {
            NamedPipes.PipeAnswer answer = null;

            Event ievent = (Event)msgParam;
            // Parsing fills in the event name and parameters used by the switch and by answer
            // subscribers.
            ievent.Parse();

            string sEventName = ievent.GetEventName();
            switch (sEventName)
            {
                // Shutdown closes the command pipe before subscribers are asked for an answer.
                case EventShutdown:
                    Log.Debug("Closing command pipe");
                    _commandPipeClient.ClosePipe();
                    break;
            }

            EncodedParameterMap encodedParamMap = null;

            // A subscriber that assigns the map through the ref parameter turns the reply into one
            // that carries its parameters. With several subscribers, each sees the map left by the
            // previous one.
            FireEventAnswered(ievent, ref encodedParamMap);

            if (encodedParamMap != null)
            {
                answer = new EventAnswer(
                    sEventName,
                    com.sap.nw.nwbc.wellavex_com.api.HRESULT.T.S_OK,
                    "answer contains extra parameter",
                    encodedParamMap
                    );
            }

            // Without extra parameters the reply is S_OK with the text "event arrived", so every
            // event gets an answer.
            if (answer == null)
            {
                // create default answer
                answer = GetDefaultAnswer(ievent);
            }

            Trace.Assert(answer != null || ievent.WasAnswered);

            return answer;
        }

        protected override void OnMessageReceived(NamedPipes.PipeMessage msgParam)
        {
            base.OnMessageReceived(msgParam);

            Event ievent = (Event)msgParam;
            string sEventName = ievent.GetEventName();

            switch (sEventName)
            {
                case EventUpAndRunning:
                    {
                        _state = StateT.UpAndRunningRcvd;

                        string strCommandPipeName;
                        ievent.GetParameterValue("CommandPipe", out strCommandPipeName);
                        ievent.GetParameterValue("version", out _pipeProtocolVersion);
                        ievent.GetParameterValue("productVersion", out _pipeProductVersion);

                        string token;
                        ievent.GetParameterValue("token", out token);
                        // The plain token is wrapped in a SecureString for the comparison in
                        // OnEventUpAndRunning; a missing token stays null.
                        SecureString tokenSecure = token != null ? token.AsSecureString() : null;

                        // The command client gets the same versions, so commands sent through it
                        // are checked against what the frontend reported.
                        _commandPipeClient.PipeProtocolVersion = _pipeProtocolVersion;
                        _commandPipeClient.PipeProductVersion = _pipeProductVersion;

                        // The flag is read only from peers at protocol 25 and product 770 or
                        // above. For others it keeps its default of false; for example, protocol
                        // 24 with product 800 skips the read.
                        if (_pipeProtocolVersion >= 25 /*PROTOCOL_V25*/ &&
                            _pipeProductVersion >= 770 /*MIN_VERSION_V25*/)
                        {
                            ievent.GetParameterValue("isMultiMonitorDpiAware", out _isMultiMonitorDpiAware);
                        }

                        // The handshake runs synchronously inside message handling. Subscribers
                        // therefore see UpAndRunning only after the init command has been
                        // answered, and not at all if the handshake throws.
                        OnEventUpAndRunning(strCommandPipeName, _pipeProtocolVersion, _pipeProductVersion, tokenSecure);
                        FireEventReceived(ievent);

                        Log<Ambits.WellaVex>.Verbose("sapguiserver.exe up and running, WellaVexVersion: " + WellavexEnvironment.WellaVexVersion);
                    }
                    break;

                // Tested events end here and are not forwarded to subscribers.
                case EventTested:
                    break;

                case EventShutdown:
                    {
                        Log.Debug("Closing command pipe");
                        _commandPipeClient.ClosePipe();
                        FireEventReceived(ievent);
                        break;
                    }

                default:
                    FireEventReceived(ievent);
                    break;
            }

            return;
        }

        /// <summary>
        /// Closes the command pipe and notifies subscribers with a PipeBroken event. Its comment
        /// parameter carries the Win32 code, so 2 gives "Win32ErrorCode= 2".
        /// </summary>
        protected override void OnPipeBroken(int win32ErrorCode)
        {
            base.OnPipeBroken(win32ErrorCode);
            _commandPipeClient.ClosePipe();
            CPipeBrokenEvent ievent = new CPipeBrokenEvent("Win32ErrorCode= " + win32ErrorCode.ToString());
            FireEventReceived(ievent);
        }

        public CommandPipeClient CommandPipe
        {
            get { return _commandPipeClient; }
        }

        /// <summary>
        /// When this is null, no token check is made and any peer that reports UpAndRunning is
        /// accepted.
        /// </summary>
        internal SecureString WellavexStartToken { get; set; }

        /// <summary>
        /// Because of the DEBUG condition, calls are compiled only into DEBUG builds. It sends a
        /// Test command over the command pipe and asserts that the answer echoes its values.
        /// </summary>
        [Conditional("DEBUG")]
        void DebugTestPipeCommunication()
        {
            using (new com.sap.nw.nwbc.util.trace.Footprint("send Test command"))
            {
                TestCommand testCommand = new TestCommand();
                CommandAnswer testAnswer = new CommandAnswer();
                _commandPipeClient.SendMsg(testCommand, ref testAnswer);
                testCommand.Verify(testAnswer);
            }
        }

        /// <summary>
        /// Runs on the thread that received UpAndRunning. Any exception leaves _state at
        /// UpAndRunningRcvd and _eventInitialized unset, so WaitUntilInitialized returns only on
        /// timeout.
        /// </summary>
        void OnEventUpAndRunning(string strCommandPipeName, int pipeProtocolVersion, int productVersion, SecureString tokenSentBack)
        {
            // Verify WELLAVEX instance
            if (WellavexStartToken != null)
            {
                // A mismatch throws before the command pipe is opened.
                if (WellavexStartToken.AsString() != tokenSentBack.AsString())
                {
                    throw new Exception("Handshake with WELLAVEX failed. Please verify your installation.");
                }
            }

            _commandPipeClient.OpenPipe(strCommandPipeName);
            _state = StateT.OpenedCmdPipe;
            Log.Debug("====> command pipe connected");

            string strLSAPIVersion = api.WellavexEnvironment.LSAPIVersion;
            string strLSAPIFeatures = api.WellavexEnvironment.LSAPIFeatures;
            api.WellavexEnvironment.WellavexAppearance wellavexAppearance = api.WellavexEnvironment.CurrentWellavexAppearance();

            api.WellavexEnvironment.INSTANCE.IsWellaVexDpiAware = _isMultiMonitorDpiAware;
            AccSettings accSettings = api.WellavexEnvironment.CurrentAccSettings();

            // Products below 730 receive Nova unless HCB was chosen. For example, product 720 with
            // any other theme sends Nova, while product 740 sends the configured theme.
            api.WellavexUrl.Theme theme = (productVersion < 730 &&
                _theme != api.WellavexUrl.Theme.HCB) ? api.WellavexUrl.Theme.Nova : _theme;

            // init frontend - should succeed every time, so init in main thread
            InitCommand initCommand = new InitCommand(CommandPipe,
                api.WellavexUrl.ThemeToString(theme), _fontSize, strLSAPIVersion, strLSAPIFeatures, wellavexAppearance, accSettings);

            CommandAnswer initAnswer = new CommandAnswer();
            _commandPipeClient.SendMsg(initCommand, ref initAnswer);

            HRESULT.T hr;

            // Success requires both an hr in the answer and a success code. Otherwise the failure
            // branch runs and logs whatever value GetHR wrote.
            if (initAnswer.GetHR(out hr) && HRESULT.SUCCEEDED(hr))
            {
                _state = StateT.InitSucceeded;
            }
            else
            {
                string strErrorDescription;
                initAnswer.GetErrorDescription(out strErrorDescription);
                Log.Error("InitCommmand failed hr=", hr, ", ", strErrorDescription);
                _state = StateT.InitFailed;
            }

            // Set on both success and failure, waking waiters, who then read Initialized.
            _eventInitialized.Set();
        }

        // this event class is used internally to forward messages about 
        // pipeError detection to the eventReceiver. We implement IWellavexEvent
        // to handle this transparently in the com-layer
        class CPipeBrokenEvent : IWellavexEvent
        {
            string _EventName;
            string _comment;

            public CPipeBrokenEvent(string comment)
            {
                _EventName = InternalEventPipeBroken;
                _comment = comment;
            }

            string IWellavexEvent.GetEventName() { return _EventName; }
            public string SessionId
            {
                get
                {
                    return null; /* Session ID not part of this internal event */
                }
                set
                {
                    throw new Exception("Set SessionID not supported");
                }
            }

            bool IWellavexEvent.GetValue(string strParamName, out string value)
            {
                if (strParamName == "comment")
                {
                    value = _comment;
                    return true;
                }
                value = null;
                return false;
            }

            bool IWellavexEvent.GetValue(string strParamName, out int value)
            {
                // Non-string lookups always fail, returning a fixed value together with false.
                value = -1;
                return false;
            }

            bool IWellavexEvent.GetValue(string strParamName, out uint value)
            {
                value = 0U;
                return false;
            }
            bool IWellavexEvent.GetValue(string strParamName, out bool value)
            {
                value = false;
                return false;
            }
            bool IWellavexEvent.GetValue(string strParamName, out System.IntPtr value)
            {
                value = System.IntPtr.Zero;
                return false;
            }

            bool IWellavexEvent.GetHR(out HRESULT.T value)
            {
                value = HRESULT.T.S_OK;
                return true;
            }

            bool IWellavexEvent.GetErrorDescription(out string value)
            {
                value = "";
                return true;
            }

            public System.Collections.Generic.Dictionary<string, string>.Enumerator GetParamEnumerator()
            {
                // Callers handling IWellavexEvent generically must not enumerate the parameters of
                // PipeBroken, because this throws.
                throw new Exception(@"The method or operation is not implemented.");
            }
        }
    }
}
