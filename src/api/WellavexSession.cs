/*
 * Models one session hosted through a WellavexWrapper as a state machine driven by
 * ISessionListener callbacks. A WellavexSession given a non-empty id starts in Starting, and
 * callbacks such as OnEventSessionCreated, OnEventRequestEnded, OnEventSessionDestroyed and
 * OnShutdown move its StateT and copy screen, user and logon data out of each IWellavexEvent into
 * fields. Along the way it calls back into SessionManager.INSTANCE to destroy, navigate, cache or
 * send button state. Some callbacks also append EventRecord entries to a concurrent queue while
 * recording is switched on. A ShowJouleButton change waits as pending until the session is created
 * and idle, and CachedWellavexSession clones take over the window handles and wrapper of the
 * session they are copied from.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;

using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.wellavex_com.implementation;
using System.Collections.Concurrent;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.exctractor;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// Bundles the parameters for opening a backend session with the WellavexSession they belong to
    /// and an optional okcode; NeedToStartOkCode reports whether an okcode was given.
    /// </summary>
    internal class NewBackendSessionParameter
    {
        public IWellaVexSessionParameters Parameter;
        public readonly WellavexSession Session;
        public String OkCode;

        public NewBackendSessionParameter(IWellaVexSessionParameters p, WellavexSession session, String okcode = null)
        {
            Parameter = p;
            Session = session;
            OkCode = okcode;
        }


        /// <summary>
        /// Session is readonly and set in the constructor, so the comparison always uses the same
        /// session object, though that object's id can still change through its SessionId setter.
        /// </summary>
        public bool IsValid(String newSessionId)
        {
            if (Session.SessionId == newSessionId)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the URL carried in Parameter, or null when it has none; Parameter itself is
        /// dereferenced, so it must be set.
        /// </summary>
        public WellavexUrl WellaVexUrl()
        {
            if (Parameter.Url != null)
            {
                return Parameter.Url;
            }

            return null;

        }

        /// <summary>
        /// Delegates to the IsSet extension on OkCode, so how a null or empty okcode is treated
        /// follows that extension.
        /// </summary>
        public bool NeedToStartOkCode { get { return OkCode.IsSet(); } }
    }

    /// <summary>
    /// Immutable description of one hotkey: a key code, modifier flags and a display text; arrays
    /// of these go to SessionManager through SubscribeToHotkeys.
    /// </summary>
    public struct KeyDef
    {
        public readonly uint KeyCode;
        public readonly Boolean AltPressed;
        public readonly Boolean CtrlPressed;
        public readonly Boolean ShiftPressed;
        public readonly String Description;

        public KeyDef(uint keyCode, Boolean altPressed, Boolean ctrlPressed, Boolean shiftPressed, String description)
        {
            Description = description;
            AltPressed = altPressed;
            ShiftPressed = shiftPressed;
            CtrlPressed = ctrlPressed;
            KeyCode = keyCode;
        }

    }





    public class WellavexSession : ISessionListener, IWellaVexSession
    {
        /// <summary>
        /// Lifecycle states. Within this class the constructor sets Starting and TryMarkForRestart
        /// sets RestartWhenCreated. The event callbacks set SessionCreated, SessionCreationFailed,
        /// Destroyed and Shutdown. StartingAndSoonDestroyed is only read here, in
        /// OnEventSessionCreated.
        /// </summary>
        public enum StateT
        {
            None,
            Starting,
            StartingAndSoonDestroyed,
            RestartWhenCreated,
            SessionCreated,
            WaitingForStarting,
            SessionCreationFailed,
            Shutdown,
            BackKeysSent,
            Destroying,
            Destroyed,
            Cached,
            ClonedForCaching
        }

        private com.sap.nw.nwbc.settings.AccSettings _appearanceAccSettings = null;

        /// <summary>
        /// False until the first OnEventRequestEnded; that first call forces the current
        /// ShowJouleButton state to be sent.
        /// </summary>
        private Boolean _firstRequestEndedHandled;
        private Boolean _recordSessionEvents = false;
        private StateT _previousState;
        private StateT _state = StateT.None;
        /// <summary>
        /// Written only by TryMarkForRestart and read by OnEventSessionCreated to navigate once
        /// creation completes.
        /// </summary>
        private WellavexUrl _restartUrl;
        private String _currentTitle;
        private String _currentTitlePrefix;
        private String _currentProgram;

        private String _currentTransaction; //current transaction the session is in
        private String _currentSystemId;
        private String _currentHost;
        private String _currentClient;
        private String _currentUser;
        private String _currentLanguage;
        /// <summary>
        /// -1 means no screen has been received yet; ResetCurrentTransactionEtc sets it to 0
        /// instead, while mode goes back to -1.
        /// </summary>
        private int _currentScreenNo = -1;
        private int _currentMode = -1;
        private Boolean _isModal;
        private Boolean _systemPopupIsActive;
        private int _autoLogOutTime;
        private int _autoLogOutTimeRemaining;

        private IntPtr _hwndModal;
        private bool _isLoginScreen;
        /// <summary>
        /// Static, so one flag is shared by every session instance; ChangeCloseGuiTabs on any of
        /// them changes CloseGuiTabs for all.
        /// </summary>
        protected static bool _closeGuiTabs = false;

        protected Boolean _enableSessionCaching;

        /// <summary>
        /// Tracks debugger attachment: ParseOkCode sets OkCodeStarted, a matching session message
        /// sets Attached, and the next request start returns it to None.
        /// </summary>
        private SessionDebuggerState _debuggerState = SessionDebuggerState.None;

        private String _sessionId;

        public com.sap.nw.nwbc.settings.AccSettings AppearanceAccSettings => _appearanceAccSettings;

        /// <summary>
        /// Guards state transitions in SetState and TryMarkForRestart; the other fields are written
        /// by the event callbacks without this lock.
        /// </summary>
        private object _sessionLock = new object();
        /// <summary>
        /// A concurrent queue lets callbacks enqueue records while another thread reads
        /// RecordedEvents; the setter can swap in a different queue.
        /// </summary>
        private ConcurrentQueue<EventRecord> _events = new ConcurrentQueue<EventRecord>();

        /// <summary>
        /// normal constructor
        /// </summary>
        public WellavexSession(String sessionId, com.sap.nw.nwbc.settings.AccSettings appearanceAccSettings)
        {
            _appearanceAccSettings = appearanceAccSettings;
            _sessionId = sessionId;

            // A null or empty id leaves the state at None, so TryMarkForRestart refuses such a
            // session.
            if (!String.IsNullOrEmpty(sessionId))
            {
                SetState(StateT.Starting);
            }
        }
        public ConcurrentQueue<EventRecord> RecordedEvents { get => _events; set => _events = value; }

        /// <summary>
        /// QueueSessionEventRecord checks this flag on every callback, so recording can be toggled
        /// at any time without other setup.
        /// </summary>
        protected internal void ActivateSessionEventRecording(Boolean active)
        {
            _recordSessionEvents = active;
        }

        /// <summary>
        /// Formats the id used in log lines; for example, session id "7" gives "[#7]".
        /// </summary>
        public static String GetTraceId(String sessionId)
        {
            return "[#" + sessionId + "]";
        }
        private String TraceId
        {
            get
            {
                return GetTraceId(_sessionId);
            }
        }
        public override String ToString()
        {
            return "{" + TraceId + ", State='" + State.ToString() + "'}";
        }

        /// <summary>
        /// Parses the session number out of the title prefix and defaults to 1. Example: with
        /// system id "ABC" and prefix "ABC(2)", the prefix contains "ABC(" and Remove(0, 4) leaves
        /// "2)". The text before ")" is "2", so the result is 2. Any exception while parsing, such
        /// as non-numeric text or unset fields, is logged and 1 is returned.
        /// </summary>
        public int SessionNumber
        {
            get
            {
                int sessionNmbr = 1;
                try
                {
                    var titlePrefix = _currentTitlePrefix;
                    if (titlePrefix.Contains(_currentSystemId + "("))
                    {
                        var temp = titlePrefix.Remove(0, _currentSystemId.Length + 1);
                        if (temp.Contains(")"))
                        {
                            var sessionNmbrstr = temp.Remove(temp.IndexOf(")", StringComparison.OrdinalIgnoreCase));
                            sessionNmbr = Convert.ToInt32(sessionNmbrstr);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Try to get wellavex session number from current Title prefix ( " + _currentTitlePrefix + " )");
                }
                return sessionNmbr;
            }
        }

        public void ChangeCloseGuiTabs(Boolean value)
        {
            _closeGuiTabs = value;
        }

        public StateT State
        {
            get
            {
                return _state;
            }
        }

        public StateT PreviousState
        {
            get
            {
                return _previousState;
            }
        }

        /// <summary>
        /// Records a transition under _sessionLock and does nothing when the state is unchanged, so
        /// PreviousState only moves on a real change. Example: going from Starting to
        /// RestartWhenCreated leaves PreviousState as Starting, and setting RestartWhenCreated a
        /// second time changes nothing.
        /// </summary>
        protected internal void SetState(StateT newState)
        {
            lock (_sessionLock)
            {
                if (_state == newState)
                {
                    return;
                }

                _previousState = _state;
                Log.Debug("Changed state from ", State, " to '", newState, "'");
                _state = newState;
            }
        }

        /// <summary>
        /// Succeeds only while the session is still Starting. In that case it stores the URL and
        /// switches to RestartWhenCreated, so OnEventSessionCreated navigates there once creation
        /// completes. In any other state it returns false and the URL is not kept. SetState takes
        /// the same lock again, which C# lock statements allow on the thread that already holds it.
        /// </summary>
        internal Boolean TryMarkForRestart(WellavexUrl url)
        {
            Boolean res;
            lock (_sessionLock)
            {
                if (State == StateT.Starting)
                {
                    _restartUrl = url;
                    SetState(StateT.RestartWhenCreated);
                    res = true;
                }
                else
                {
                    res = false;
                }
            }
            Log.Debug("Marking WELLAVEX session " + TraceId + " for restart with " + url);
            return res;
        }

        public Boolean IsModal
        {
            get
            {
                return _isModal;
            }
        }
        public Boolean SystemPopupIsActive
        {
            get
            {
                return _systemPopupIsActive;
            }
        }

        // Determines if the session is in the middle of a LL request
        public Boolean IsBusy
        {
            // Queries SessionManager on every read instead of caching, so the value reflects the
            // manager's current view of this session id.
            get
            {
                SessionInfos info;
                SessionManager.INSTANCE.GetSessionInfos(_sessionId, out info);
                return info.IsBusy;
            }
        }

        public Boolean IsCreated
        {
            get
            {
                return State == StateT.SessionCreated;
            }
        }

        public int AutoLogOutTime
        {
            get
            {
                return _autoLogOutTime;
            }
        }

        public int AutoLogOutTimeRemaining
        {
            get
            {
                return _autoLogOutTimeRemaining;
            }
        }

        /// <summary>
        /// Restores the remaining auto-logout time to the full value last received in
        /// OnEventRequestEnded or OnEventNotifyUserActive.
        /// </summary>
        public void ResetLogoutTimeRemaining()
        {
            _autoLogOutTimeRemaining = _autoLogOutTime;
        }
        public bool CloseGuiTabs => _closeGuiTabs;
        public Boolean EnableSessionCaching => _enableSessionCaching;

        public bool IsModalVisible { get; set; }
        public TriStateMode? ShowJouleButton { get; set; }
        /// <summary>
        /// Button state waiting to be sent because the session was not yet created or was busy;
        /// reset to null whenever a value is actually sent.
        /// </summary>
        private TriStateMode? _pendingJouleButtonState;

        public IntPtr HwndModal => _hwndModal;

        public int CurrentMode => _currentMode;

        public string CurrentClient => _currentClient;

        public string CurrentUser => _currentUser;

        public string CurrentLanguage => _currentLanguage;

        public string CurrentHost => _currentHost;

        public string CurrentProgram => _currentProgram;

        public string CurrentSystemID => _currentSystemId;

        public String CurrentTitle => _currentTitle;

        public String CurrentTitlePrefix => _currentTitlePrefix;

        public String CurrentTransaction => _currentTransaction;

        public int CurrentScreenNo => _currentScreenNo;

        public SessionMessage CurrentSessionMessage => _sessionMessage;

        public Boolean IsLoginScreen => _isLoginScreen;
        public SessionDebuggerState DebuggerState => _debuggerState;

        public IntPtr WrapperWndHandle => _wrapperWndHandle;
        public IntPtr MainFrameWindowHandle => _hWndMainFrame;
        public String SessionId { get => _sessionId; set => _sessionId = value; }
        public com.sap.nw.nwbc.model.runtime.SessionId SessionIdObject { get; set; }
        public WellavexWrapper WellavexWrapper => _wrapper;

        protected void SubscribeToHotkeys(KeyDef[] keydefs)
        {
            SessionManager.INSTANCE.SubscribeToHotkeys(_sessionId, keydefs);
        }

        public SessionInfos GetSessionInfos()
        {
            SessionInfos info;
            SessionManager.INSTANCE.GetSessionInfos(_sessionId, out info);
            return info;
        }

        /// <summary>
        /// Delegates to the IsSet extension on the session id.
        /// </summary>
        public Boolean IsAlive()
        {
            return _sessionId.IsSet();
        }

        IntPtr _hWndMainFrame;
        WellavexWrapper _wrapper;

        public WellavexWrapper Wrapper
        {
            get
            {
                return _wrapper;
            }
            // Keeps the wrapper's Handle next to it so WrapperWndHandle can be read without
            // touching the wrapper; assigning null resets the handle to IntPtr.Zero.
            set
            {
                _wrapper = value;
                if (_wrapper != null)
                    _wrapperWndHandle = _wrapper.Handle;
                else
                    _wrapperWndHandle = IntPtr.Zero;
            }
        }

        IntPtr _wrapperWndHandle;

        public virtual Boolean HasRecordedLsapiComand()
        {
            return false;
        }

        private SessionMessage _sessionMessage = null;

        /// <summary>
        /// A session marked StartingAndSoonDestroyed is destroyed at once and returns without ever
        /// reaching SessionCreated. One marked RestartWhenCreated first navigates to the stored
        /// restart URL. Otherwise, and also after that navigation, the state becomes SessionCreated
        /// and the main frame is brought to the foreground, where a failure is only logged. Then
        /// any pending button state is sent, which works only because SessionCreated was set just
        /// before.
        /// </summary>
        public virtual void OnEventSessionCreated(String sessionId, IWellavexEvent msg, IntPtr hWndMainFrame)
        {
            Trace.Assert(sessionId == SessionId);
            _hWndMainFrame = hWndMainFrame;

            Log.Debug("*********************************************************");
            if (State == StateT.StartingAndSoonDestroyed)
            {
                Log.Debug("Going to destroy marked session: " + this);
                SessionManager.INSTANCE.DestroySession(sessionId);
                return;
            }
            else if (State == StateT.RestartWhenCreated)
            {
                Log.Debug("Going to restart transaction in session: " + this);
                SessionManager.INSTANCE.NavigateTo(sessionId, _restartUrl);
            }
            SetState(StateT.SessionCreated);

            Log.Debug("OnEventSessionCreated: " + this);
            if (!Native.SetForegroundWindow(_hWndMainFrame))
            {
                var lastFocusWindow = Native.GetForegroundWindow();
                Log.Debug("WARNING: SetForegroundWindow returned false topping WELLAVEX window; " + lastFocusWindow);
            }

            Log.Debug("*********************************************************");



            SessionManager.INSTANCE.ResetCacheDestroyed();
            TrySendAiJouleIntegration();
            QueueSessionEventRecord(nameof(OnEventSessionCreated), false, sessionId, msg, hWndMainFrame);
        }

        /// <summary>
        /// SessionCreated must be called with an error:
        /// </summary>
        public virtual void OnEventSessionCreatedFailed(String sessionId, IWellavexEvent msg, IntPtr hWndMainFrame,
            HRESULT.T hr)
        {
            // Marks creation as failed and reports the session through the same OnSessionDestroyed
            // manager callback that a normal destroy uses; the window handles and wrapper are left
            // as they are.
            Log.Error("Event SessionCreated " + this + " contained error code: " + hr);
            Trace.Assert(sessionId == SessionId);
            SetState(StateT.SessionCreationFailed);
            SessionManager.INSTANCE.OnSessionDestroyed(this);
            QueueSessionEventRecord(nameof(OnEventSessionCreatedFailed), false, sessionId, msg, hWndMainFrame, hr);
        }

        /// <summary>
        /// Copies the screen context from the event into fields after each request. The title is
        /// taken only when no modal is open, so a modal popup leaves the last main-screen title in
        /// place, while the title prefix is always updated. The remaining auto-logout time is reset
        /// to the full AutoLogoutTime on every request end. The first call forces the current
        /// ShowJouleButton state to be sent; later calls only send a pending one.
        /// </summary>
        public virtual void OnEventRequestEnded(String sessionId, IWellavexEvent msg)
        {
            msg.GetValue("isLoginScreen", out _isLoginScreen);
            msg.GetValue("isModal", out _isModal);
            msg.GetValue("hwndModal", out _hwndModal);
            if (!_isModal)
                msg.GetValue("title", out _currentTitle);
            msg.GetValue("transaction", out _currentTransaction);
            msg.GetValue("program", out _currentProgram);
            msg.GetValue("screenNo", out _currentScreenNo);
            msg.GetValue("systemID", out _currentSystemId);
            msg.GetValue("host", out _currentHost);
            msg.GetValue("client", out _currentClient);
            msg.GetValue("mode", out _currentMode);
            msg.GetValue("user", out _currentUser);
            msg.GetValue("language", out _currentLanguage);
            msg.GetValue("titlePrefix", out _currentTitlePrefix);
            msg.GetValue("systemPopupIsActive", out _systemPopupIsActive);
            msg.GetValue("AutoLogoutTime", out _autoLogOutTime);
            _autoLogOutTimeRemaining = _autoLogOutTime;
            Log.Debug("Session " + this + ": Request Ended in transaction " + CurrentTransaction + " (\"" + CurrentTitle +
                      "\")");
            TrySendAiJouleIntegration(!_firstRequestEndedHandled);
            _firstRequestEndedHandled = true;
            QueueSessionEventRecord(nameof(OnEventRequestEnded), false, sessionId, msg);
        }

        /// <summary>
        /// Only Attached is reset; OkCodeStarted survives a request start so the following session
        /// message can still confirm attachment.
        /// </summary>
        public virtual void OnEventRequestStarted(String sessionId, IWellavexEvent msg)
        {
            if (_debuggerState == SessionDebuggerState.Attached)
            {
                _debuggerState = SessionDebuggerState.None;
                Log<Ambits.WellaVex>.Verbose("Resetting debugger state to None as a new request was started");
            }

            QueueSessionEventRecord(nameof(OnEventRequestStarted), false, sessionId, msg);
        }

        /// <summary>
        /// These pass-through callbacks hand the event to QueueSessionEventRecord with isNeeded
        /// false, so in this class they are never recorded and have no other effect; subclasses may
        /// override them.
        /// </summary>
        public virtual void OnEventSubscribedHotkeyPressed(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventSubscribedHotkeyPressed), false, sessionId, msg);
        }

        public virtual void OnEventTabOut(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventTabOut), false, sessionId, msg);
        }

        public virtual void OnEventBackKeysEnded(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventBackKeysEnded), false, sessionId, msg);
        }

        public virtual void OnEventModalDeActivated(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventModalDeActivated), false, sessionId, msg);
        }

        public virtual void OnEventFKeySent(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventFKeySent), false, sessionId, msg);
        }

        public  virtual void OnEventNewBackendSessionReceived(string sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventNewBackendSessionReceived), false, sessionId, msg);
        }

        public  virtual void OnEventSetForegroundWindow(string sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventSetForegroundWindow), false, sessionId, msg);
        }

        /// <summary>
        /// Builds a fresh SessionMessage from the event's fields and casts the numeric MessageType
        /// to SessionMessageType without a range check.
        /// </summary>
        public virtual void OnEventUpdateSessionMessage(String sessionId, IWellavexEvent msg)
        {
            var sessionMessage = new SessionMessage();


            msg.GetValue("id", out sessionMessage.SessionId);
            msg.GetValue("Message", out sessionMessage.Message);
            int messageType;
            msg.GetValue("MessageType", out messageType);
            sessionMessage.MessageType = (SessionMessageType)messageType;
            msg.GetValue("MessageId", out sessionMessage.MessageId);
            msg.GetValue("MessageNumber", out sessionMessage.MessageNumber);
            msg.GetValue("MessageAsPopup", out sessionMessage.MessageAsPopup);
            msg.GetValue("MessageParameter0", out sessionMessage.MsgParam0);
            msg.GetValue("MessageParameter1", out sessionMessage.MsgParam1);
            msg.GetValue("MessageParameter2", out sessionMessage.MsgParam2);
            msg.GetValue("MessageParameter3", out sessionMessage.MsgParam3);
            msg.GetValue("MessageParameter4", out sessionMessage.MsgParam4);
            msg.GetValue("MessageParameter5", out sessionMessage.MsgParam5);
            msg.GetValue("MessageParameter6", out sessionMessage.MsgParam6);
            msg.GetValue("MessageParameter7", out sessionMessage.MsgParam7);

            // Attachment is confirmed only when an okcode seen by ParseOkCode is followed by a
            // Success message whose MessageId contains "SY" in any case; for example, state
            // OkCodeStarted with MessageId "sy" gives Attached.
            if (_debuggerState == SessionDebuggerState.OkCodeStarted &&
                sessionMessage.MessageType == SessionMessageType.Success &&
                sessionMessage.MessageId.Contains("SY", StringComparison.InvariantCultureIgnoreCase))
            {
                _debuggerState = SessionDebuggerState.Attached;
                Log<Ambits.WellaVex>.Verbose(
                    "Changed debugger state to Attached based on the detected technical session message parameters");
            }

            // Replaces the previous message; CurrentSessionMessage exposes only the latest one.
            _sessionMessage = sessionMessage;

            // The explicit object[] binds directly as the params array, so the record holds two
            // parameters, sessionId and msg, and not one nested array.
            QueueSessionEventRecord(nameof(OnEventUpdateSessionMessage), true,
                                   new object[] { sessionId, msg });
        }

        public virtual void OnEventScriptingStateChanged(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventScriptingStateChanged), true, sessionId, msg);
        }

        /// <summary>
        /// Reads the remaining and the server auto-logout time. When the extended flag is set, the
        /// remaining time is reset to the full time; for example, server time 1800 and remaining
        /// 600 give remaining 1800.
        /// </summary>
        public virtual void OnEventNotifyUserActive(String sessionId, IWellavexEvent msg)
        {
            msg.GetValue("AutoLogoutTimeRemaining", out _autoLogOutTimeRemaining);
            msg.GetValue("AutoLogoutTimeServer", out _autoLogOutTime);
            Boolean extended;
            msg.GetValue("AutoLogoutTimeExteded", out extended);
            if (extended)
            {
                _autoLogOutTimeRemaining = _autoLogOutTime;
            }
            QueueSessionEventRecord(nameof(OnEventNotifyUserActive), false, sessionId, msg);
        }

        public virtual void OnEventInsertModeChanged(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventInsertModeChanged), true, sessionId, msg);
        }
        public virtual void OnEventAiJouleBtnClick(string sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventAiJouleBtnClick), true, sessionId, msg);
        }

        /// <summary>
        /// Returns whatever SessionManager decides about caching this session.
        /// </summary>
        protected Boolean AddSessionToCacheIfNecessary()
        {
            return SessionManager.INSTANCE.AddSessionToCacheIfNecessary(this);
        }

        /// <summary>
        /// Only a successful HRESULT moves the state to Destroyed; on failure the error is logged
        /// and the state stays as it was. In both cases SessionManager is notified and the wrapper
        /// is dropped through the Wrapper setter, which also zeroes WrapperWndHandle.
        /// </summary>
        public virtual void OnEventSessionDestroyed(String sessionId, HRESULT.T hr)
        {
            Trace.Assert(sessionId == SessionId);
            Log.Debug("*********************************************************");
            if (HRESULT.SUCCEEDED(hr))
            {
                SetState(StateT.Destroyed);
                Log.Debug("OnEventSessionDestroyed: " + this);
            }
            else
            {
                Log.Error("Event SessionDestroyed " + this + " contained error code: " + hr);
            }

            SessionManager.INSTANCE.OnSessionDestroyed(this);
            Log.Debug("*********************************************************");

            Wrapper = null;
            QueueSessionEventRecord(nameof(OnEventSessionDestroyed), false, sessionId, hr);
        }

        /// <summary>
        /// Sets Shutdown, notifies SessionManager and drops the wrapper the same way
        /// OnEventSessionDestroyed does; the reason only goes into the event record.
        /// </summary>
        public virtual void OnShutdown(string sessionId, string reason)
        {
            SetState(StateT.Shutdown);
            SessionManager.INSTANCE.OnSessionShutdown(this);
            Log.Debug("* Session " + this + " was shutdown");
            Wrapper = null;
            QueueSessionEventRecord(nameof(OnShutdown), false, sessionId, reason);
        }

        public virtual void OnEventInvokeLSAPI(String sessionId, IWellavexEvent msg)
        {
            QueueSessionEventRecord(nameof(OnEventInvokeLSAPI), true, sessionId, msg);
        }
        /// <summary>
        /// Recorded under the name OnEventInvokeLSAPI with isNeeded false, so
        /// QueueSessionEventRecord never enqueues it.
        /// </summary>
        public virtual void OnEventInvokeLSAPI_Answer(IWellavexEvent @event, ref EncodedParameterMap map)
        {
            QueueSessionEventRecord(nameof(OnEventInvokeLSAPI), false, @event, map);
        }


        /// <summary>
        /// Clears the per-screen context: the screen number becomes 0 and the mode -1. The title
        /// prefix, popup flag and auto-logout values are kept.
        /// </summary>
        public void ResetCurrentTransactionEtc()
        {
            _currentTitle = null;
            _currentScreenNo = 0;
            _currentProgram = null;
            _currentTransaction = null;
            _currentSystemId = null;
            _currentHost = null;
            _currentClient = null;
            _currentUser = null;
            _currentLanguage = null;
            _currentMode = -1;
            _isModal = false;
            _hwndModal = IntPtr.Zero;
            _isLoginScreen = false;
        }

        /// <summary>
        /// Creates a CachedWellavexSession for the same id and moves this session's data into it.
        /// The state is not copied, so the clone keeps the state its constructor set, which is
        /// Starting for a non-empty id. This session loses its frame handle and wrapper to the
        /// clone.
        /// </summary>
        internal CachedWellavexSession CloneForCaching()
        {
            var clone = new CachedWellavexSession(_sessionId);
            CloneFrom(clone, this);
            return clone;
        }

        /// <summary>
        /// Copies the screen context, the caching flag, the frame handle and the wrapper from
        /// source to target. It then clears the handle and wrapper on the source, so they move
        /// instead of being shared by both objects. State, debugger state, session message, event
        /// queue and auto-logout values are not copied.
        /// </summary>
        private static void CloneFrom(WellavexSession target, WellavexSession source)
        {
            target._sessionId = source._sessionId;
            target._currentTitle = source._currentTitle;
            target._currentTitlePrefix = source._currentTitlePrefix;
            target._currentScreenNo = source._currentScreenNo;
            target._currentProgram = source._currentProgram;
            target._currentTransaction = source._currentTransaction;
            target._currentSystemId = source._currentSystemId;
            target._currentHost = source._currentHost;
            target._currentClient = source._currentClient;
            target._currentUser = source._currentUser;
            target._currentLanguage = source._currentLanguage;
            target._currentMode = source._currentMode;
            target._isModal = source._isModal;
            target._hwndModal = source._hwndModal;
            target._isLoginScreen = source._isLoginScreen;
            target._enableSessionCaching = source._enableSessionCaching;
            target._hWndMainFrame = source._hWndMainFrame;
            target._wrapper = source._wrapper;
            target._wrapperWndHandle = source._wrapperWndHandle;
            source._hWndMainFrame = IntPtr.Zero;
            source._wrapper = null;
            source._wrapperWndHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Takes over the cached model's data, including its wrapper and frame handle, and leaves
        /// the model without them.
        /// </summary>
        internal void CloneFrom(CachedWellavexSession model)
        {
            CloneFrom(this, model);
        }

        /// <summary>
        /// Compares after ToLower, so "/H" matches too; any other okcode leaves the debugger state
        /// unchanged.
        /// </summary>
        internal void ParseOkCode(string okcode)
        {
            if (okcode.ToLower() == "/h")
            {
                _debuggerState = SessionDebuggerState.OkCodeStarted;
                Log<Ambits.WellaVex>.Verbose("Detected a debugger okcode command, changed debugger state to OkCode started. Waiting for the next request ended with session message params.");
            }
        }

        /// <summary>
        /// Enqueues a record only when recording is active and the caller marks the event as
        /// needed; every other call returns without effect. The logged count is the parameter
        /// count, or 0 when the array is null.
        /// </summary>
        private void QueueSessionEventRecord(String eventName, Boolean isNeeded, params object[] parameters)
        {
            if (_recordSessionEvents && isNeeded)
            {
                var eventRecord = new EventRecord(eventName, parameters);
                _events.Enqueue(eventRecord);
                var countParameters = eventRecord.Parameters != null ? eventRecord.Parameters.Length.ToString() : "0";
                Log<Ambits.WellaVex>.Verbose("Record event for dark session (" + _sessionId + "): " + eventRecord.EventName + " with parameters " + countParameters);
            }
        }

        /// <summary>
        /// Normalises the requested state so anything other than On becomes Off, and returns early
        /// when ShowJouleButton already holds that value. It sends immediately only when the
        /// session is created and not busy; otherwise the value waits in _pendingJouleButtonState
        /// for TrySendAiJouleIntegration. ShowJouleButton itself is not changed here.
        /// </summary>
        internal void JouleBootstrapInfoIsAvailable(WellaVexAiJouleIntegration wellaVexAiJouleIntegration)
        {
            if (wellaVexAiJouleIntegration == null)
                return;

            var state = wellaVexAiJouleIntegration.ShowJouleButton == TriStateMode.On ? TriStateMode.On : TriStateMode.Off;
            if (ShowJouleButton == state)
                return;

            if (State == StateT.SessionCreated && !IsBusy)
            {
                Log<Ambits.WellaVex>.Verbose($"Send Joule Button state change to {state} for session {SessionId}");
                SessionManager.INSTANCE.SendAiJouleIntegration(SessionId, wellaVexAiJouleIntegration);
                _pendingJouleButtonState = null;
            }
            else
            {
                Log<Ambits.WellaVex>.Verbose($"Queue pending Joule Button state change because session is busy or not yet created");
                _pendingJouleButtonState = state;
            }
        }

        /// <summary>
        /// Sends nothing before SessionCreated, and a pending state always wins. Without one,
        /// forceOnFirstRoundtrip sends the current ShowJouleButton: pending null, force true and
        /// ShowJouleButton On sends On, while ShowJouleButton null sends nothing. After any send
        /// the pending value is cleared.
        /// </summary>
        private void TrySendAiJouleIntegration(bool forceOnFirstRoundtrip = false)
        {
            if (State != StateT.SessionCreated)
                return;

            TriStateMode? state = _pendingJouleButtonState ?? (forceOnFirstRoundtrip ? ShowJouleButton : null);
            if (state != null)
            {
                Log<Ambits.WellaVex>.Verbose($"Send Joule Button state {state.Value} for session {SessionId}");
                SessionManager.INSTANCE.SendAiJouleIntegration(SessionId, new WellaVexAiJouleIntegration(){ShowJouleButton = state.Value});
                _pendingJouleButtonState = null;
            }
        }
    }

    /// <summary>
    /// Cache copy of a session; its constructor reads the current AccSettings by invoking
    /// WellavexEnvironment.CurrentAccSettings.
    /// </summary>
    internal class CachedWellavexSession : WellavexSession
    {
        public CachedWellavexSession(String sessionId) : base(sessionId, WellavexEnvironment.CurrentAccSettings.Invoke()) { }
    }

    /// <summary>
    /// Plain holder for one session message; OnEventUpdateSessionMessage fills it field by field
    /// through the parameterless constructor.
    /// </summary>
    public class SessionMessage
    {
        public string SessionId;
        public string Message;
        public SessionMessageType MessageType;
        public string MessageId;
        public string MessageNumber;
        public Boolean MessageAsPopup;
        public string MsgParam0;
        public string MsgParam1;
        public string MsgParam2;
        public string MsgParam3;
        public string MsgParam4;
        public string MsgParam5;
        public string MsgParam6;
        public string MsgParam7;
        public SessionMessage()
        {

        }
        /// <summary>
        /// The integer messageType is cast to SessionMessageType unchecked, and the eight message
        /// parameters stay null.
        /// </summary>
        public SessionMessage(string sessionId, string message, Int32 messageType, string messageId, string messageNo)
        {
            SessionId = sessionId;
            Message = message;
            MessageType = (SessionMessageType)messageType;
            MessageId = messageId;
            MessageNumber = messageNo;
        }
    }

    /// <summary>
    /// Immutable record of one callback: its name, the raw parameters and the UTC time at which the
    /// record was built.
    /// </summary>
    public class EventRecord
    {
        public  String EventName { get; }
        public object[] Parameters { get; }
        public DateTime Timestamp { get; }

        public EventRecord(String eventName, params object[] parameters)
        {
            EventName = eventName;
            Parameters = parameters;
            Timestamp = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Carries an okcode fixed at construction and a settable session id of the current tab; the
    /// parameterless constructor leaves both null.
    /// </summary>
    public class NewTabParameters
    {
        private string _okCodeToExecute;
        private string _sessionIdOfCurrentTab;

        public NewTabParameters()
        {
        }

        public NewTabParameters(string okCodeToExecute)
        {
            _okCodeToExecute = okCodeToExecute;
        }

        public string OkCodeToExecute { get => _okCodeToExecute; }
        public string SessionIdOfCurrentTab { get => _sessionIdOfCurrentTab; set => _sessionIdOfCurrentTab = value; }
    }
}
