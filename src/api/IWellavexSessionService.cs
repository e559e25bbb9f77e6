using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;
using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    public interface IWellavexSessionService
    {
        /// <summary>
        /// Create a new empty session (new TOmd_Application)
        /// </summary>
        /// <returns>A new empty Wellavex session.</returns>
        WellavexSession GetNewSession(IntPtr hWndMainFrame);

        /// <summary>
        /// Creates a session that has no main frame yet; compare GetNewSession, which takes one.
        /// </summary>
        WellavexSession GetNewWaitingSession();

        WellavexWrapper CreateWrapper(Control parent);
        void DisposeWrapper(WellavexWrapper wrapper);
        /// <summary>
        /// The handle is passed separately so hiding can still reach the native window when the
        /// wrapper's own handle is not usable.
        /// </summary>
        void HideWrapper(WellavexWrapper wrapper, IntPtr wrapperHandle);
    }
}
