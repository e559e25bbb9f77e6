using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Authentication;
using System.Windows.Forms;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// ISessionListener
    /// A listener for all interesting session events.
    /// </summary>
    public interface ISessionListener
    {
        /// <summary>
        /// Do we need all events that are recorded by the listener.
        /// </summary>
        /// <returns>True iff we need recording and provide it as RecordedEvents with the event handler args.</returns>
        Boolean HasRecordedLsapiComand();

        /// <summary>
        /// The session id is the one handed out through INewSessionListener when the session was
        /// requested.
        /// </summary>
        void OnEventSessionCreated(String sessionId, IWellavexEvent msg, IntPtr hWndMainFrame);
        void OnEventSessionCreatedFailed(String id, IWellavexEvent msg, IntPtr frame, HRESULT.T hr);
        void OnEventSessionDestroyed(String sessionId, HRESULT.T hr);

        void OnEventRequestEnded(String sessionId, IWellavexEvent msg);        // register EEventRequestEnded.Event
        void OnEventRequestStarted(String sessionId, IWellavexEvent msg);        // register EEventRequestStarted.Event

        void OnEventSubscribedHotkeyPressed(String sessionId, IWellavexEvent msg); // register EEventSubscribedHotkeyPressed.Event
        void OnEventTabOut(String sessionId, IWellavexEvent msg); // register EEventTabOut.Event

        void OnEventBackKeysEnded(String sessionId, IWellavexEvent msg); // register EEventBackKeysEnded.Event

        void OnShutdown(String sessionId, String reason);           // register EOther.GuiShutdown
        void OnEventInvokeLSAPI(String sessionId, IWellavexEvent msg);  // register EOther.InvokeLSAPI
        void OnEventModalDeActivated(String sessionId, IWellavexEvent msg); // handles modal window state change
        void OnEventFKeySent(String sessionId, IWellavexEvent msg); // proceed function key logging if debug mode is enabled
        void OnEventNewBackendSessionReceived(String sessionId, IWellavexEvent msg);
        void OnEventSetForegroundWindow(String sessionId, IWellavexEvent msg);
        void OnEventUpdateSessionMessage(String sessionId, IWellavexEvent msg);
        void OnEventScriptingStateChanged(String sessionId, IWellavexEvent msg);
        void OnEventNotifyUserActive(String sessionId, IWellavexEvent msg);
        void OnEventInsertModeChanged(String sessionId, IWellavexEvent msg);
        void OnEventAiJouleBtnClick(String sessionId, IWellavexEvent msg);

        /// <summary>
        /// The map is passed by reference and carries the reply to an LSAPI invocation back to the
        /// caller.
        /// </summary>
        void OnEventInvokeLSAPI_Answer(IWellavexEvent @event, ref EncodedParameterMap map);
    }

    public enum WellaVexLogonMode
    {
        /// <summary>
        /// Selects which start screen the logon uses: favorites, a connection entry, or the
        /// default.
        /// </summary>
        Favorites,
        Connection,
        Default
    }

    /// <summary>
    /// IWellaVexSessionParameters
    /// A wrapper for all the misc. session parameters.
    /// </summary>
    public interface IWellaVexSessionParameters
    {
        WellavexUrl Url { get; set; }
        String User { get; set; }
        /// <summary>
        /// Secret values are held as SecureString so they are not kept as plain managed strings.
        /// </summary>
        SecureString LogonTicket { get; set; }
        LogonTicketType LogonTicketType { get; set; }
        bool PrioritizeLogonTicket { get; set; }
        String Language { get; set; }
        String Client { get; set; }
        Control ParentWindow { get; set; }
        String SaplogonSystemDescriptionUuid { get; set; }
        String SaplogonSystemDescriptionName { get; set; }
        WellavexEnvironment.WellavexAppearance WellavexAppearance { get; set; }
        SecureString Password { get; set; }
        SecureString PasswordEncrypted { get; set; }
        WellaVexLogonMode LogonMode { get; set; }
        RfcDestinationDetails rfcDetails { get; set; }
        SncSsoLogonMode SncSsoMode { get; set; }
        Boolean ReuseGuiConnection { get; set; }
        String guiParam { get; set; }
        bool isGuiConnection { get; set; }
        /// <summary>
        /// Interval at which user activity is reported through OnEventNotifyUserActive.
        /// </summary>
        int userActivityNotifyInterval { get; set; }
        AccSettings AccSettings { get; set; }
        WellavexEnvironment.ShortcutCommandType CommandType { get; set; }
        string SessionIdOfCurrentTab { get; set; }
        TriStateMode showJouleButton { get; set; }
    }

    /// <summary>
    /// IWellavexSession
    /// A session; basically a TOmd_Application wrapper.
    /// </summary>
    public interface IWellaVexSession
    {
        /// <summary>
        /// Get the session's main frame window handler.
        /// </summary>
        IntPtr MainFrameWindowHandle { get; }

        /// <summary>
        /// THE session id "<user>:<conn>:<number>", a unique identifier of a session instance !
        /// </summary>
        string SessionId { get; }

        /// <summary>
        /// THE session id, including refreshness info, the only way to gather SessionIdObject info.
        /// </summary>
        SessionId SessionIdObject { get; }

        /// <summary>
        /// The control that hosts this session's native windows and keeps them sized to it.
        /// </summary>
        WellavexWrapper WellavexWrapper { get; }

        /// <summary>
        /// Is this foremost session (that is it's main frame) or is there any Modal frame on top of that.
        /// </summary>
        Boolean IsModal { get; }
        /// <summary>
        /// Is_any_ popup window (i.e. modal window or SAP system popup) active now
        /// </summary>
        Boolean SystemPopupIsActive { get; }

        /// <summary>
        /// Handle of the modal window on top of the main frame, if there is one; IsModal tells
        /// whether it applies.
        /// </summary>
        IntPtr HwndModal { get; }

        /// <summary>
        /// Get or set, if the modal window of this session is currently visible.
        /// </summary>
        Boolean IsModalVisible { get; set; }

        /// <summary>
        /// The current session mode (lower case).
        /// </summary>
        int CurrentMode { get; }
        String CurrentClient { get; }
        String CurrentUser { get; }
        String CurrentLanguage { get; }
        String CurrentHost { get; }
        String CurrentProgram { get; }
        String CurrentSystemID { get; }

        String CurrentTransaction { get; }
        String CurrentTitle { get; }

        String CurrentTitlePrefix { get; }
        int CurrentScreenNo { get; }

        Boolean IsLoginScreen { get; }
        bool IsBusy
        {
            get;
        }

        /// <summary>
        /// The two logout values work together, and ResetLogoutTimeRemaining starts the countdown
        /// again.
        /// </summary>
        int AutoLogOutTime { get; }

        int AutoLogOutTimeRemaining { get; }

        void ResetLogoutTimeRemaining();

        bool CloseGuiTabs
        {
            get;
        }

        bool EnableSessionCaching
        {
            get;
        }

        /// <summary>
        /// Indicates if this session (COM wrapper) is still up and running on the TransGui side.
        /// </summary>
        /// <returns>True iff this session is up and running.</returns>
        bool IsAlive();

        /// <summary>
        /// Reset session information (title, Tcode, screenNo) in initial status, because the transaction can not be read.
        /// This method makes only sense with T-code R00300011 (start menu) and R00300012 (SAP logon).
        /// </summary>
        void ResetCurrentTransactionEtc();

        /// <summary>
        /// Quque of all recorded events for LSAPI commands (heavily used event used for script recording).
        /// </summary>
        ConcurrentQueue<EventRecord> RecordedEvents { get; set; }

        /// <summary>
        /// This session's current state (enum).
        /// </summary>
        WellavexSession.StateT State { get; }
        /// <summary>
        /// This session's previous state (enum).
        /// </summary>
        WellavexSession.StateT PreviousState { get; }
        /// <summary>
        /// TransGui session resources are created etc, what is what connected(true) mean (i.e. it's false before connection) etc..
        /// </summary>
        bool IsCreated { get; }

        /// <summary>
        /// Null means the session has not set a value, so the global TriStateMode setting applies.
        /// </summary>
        TriStateMode? ShowJouleButton { get; set; }

        SessionDebuggerState DebuggerState { get; }
    }
    
    /// <summary>
    /// These states follow the debugger from when the OK-code starts to when it attaches.
    /// </summary>
    public enum SessionDebuggerState
    {
        None,
        OkCodeStarted,
        Attached
    }
}
