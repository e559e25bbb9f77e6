/*
 * Numeric codes for session message kinds, plus an Off, On or Default three-state switch.
 */
namespace com.sap.nw.nwbc.wellavex_com.api
{
    public enum SessionMessageType
    {
        None = 0,
        Information = 1,
        Warning = 2,
        Error = 3,
        Abort = 4,
        Success = 5
    }

    public enum TriStateMode
    {
        Off = 0,
        On = 1,
        Default = 2
    }
}
