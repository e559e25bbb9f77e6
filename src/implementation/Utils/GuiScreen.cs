namespace com.sap.nw.nwbc.wellavex_com.implementation.Utils
{
    /// <summary>
    /// A list of different logon screens
    /// </summary>
    public enum GuiScreen
    {
        StartMenu = 0, //R00300011
        Rabax = 1, //R00300012
        Login = 2, //R0802104
        RemoteLogin = 3, //R0230001
        SapMyst = 4, //R00300013
        /// <summary>
        /// Values up to 4 are tied to the screen codes noted beside them, while GOS is a separate
        /// mode.
        /// </summary>
        GOS = 5,  // Jupiter RelaxedSca, Guided Offline Synchronization
    }
}
