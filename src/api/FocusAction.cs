using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// FocusAction defines the possible event transitions for activating Focus 
    /// </summary>
    public enum FocusAction
    {
        /// <summary>
        /// Values 1 to 2 activate focus and 10 to 11 deactivate it; the gap keeps the two groups
        /// apart.
        /// </summary>
        SetFirst = 1,			// contains LPARAM lParam - means = ! bCaretFlag
        RestoreOrSetFirst = 2,	// ! - bSetOnly

        // Deactivate
        SetLast = 10,			// contains LPARAM lParam - was = bCaretFlag
        RestoreOrSetLast = 11   // !bSetOnly
    }
}
