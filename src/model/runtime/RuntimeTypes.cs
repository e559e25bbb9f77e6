namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The shell's handle of a session; the component passes it through.
    /// </summary>
    public class SessionId
    {
    }

    /// <summary>
    /// Above Default, the mode is sent to the GUI as SncNoSSO.
    /// </summary>
    public enum SncSsoLogonMode
    {
        Default = 0
    }

    public enum LogonTicketType
    {
        SSO2,
        ASSERTION_TICKET,
        MYSAPSSO2
    }

    /// <summary>
    /// The kind of LSAPI connection, sent to the GUI as its number.
    /// </summary>
    public enum LsapiConnectionType
    {
    }
}
