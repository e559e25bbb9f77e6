using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util.win32;

using System;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    /// <summary>
    ///  Just a consumer of created new sessions.
    /// </summary>
    public interface INewSessionListener
    {
        /// <summary>
        /// Returns the id for the new session and the listener that will receive its events, both
        /// as one step.
        /// </summary>
        string CreateNewSessionId(IntPtr hWndMainFrame, out ISessionListener newListener);
        string CreateNewWaitingSessionId(out ISessionListener newListener);
    }
}
