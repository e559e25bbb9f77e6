using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using System.Security;
using System;
using System.Windows.Forms;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.settings;
using System.Net;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    /// <summary>
    /// This class is a container of the needed parameter to start a wellavex session
    /// </summary>
    public class WellaVexSessionParameters: IWellaVexSessionParameters
    {
        /// <summary>
        /// URL of the SAP GUI service.
        /// </summary>
        public WellavexUrl Url { get; set; }
   
        /// <summary>
        /// User name of the SAP system user.
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Password of the SAP system user.
        /// </summary>
        public SecureString Password { get; set; }
 
        /// <summary>
        /// The plain logon ticket as value of MYSAPSSO2 cookie.
        /// </summary>
        public SecureString LogonTicket { get; set; }

        /// <summary>
        /// The encrypted password. 
        /// </summary>
        public SecureString PasswordEncrypted { get; set; }

        /// <summary>
        /// The type of the MYSAPSSO2 cookie represente by @link LogonTicket.
        /// </summary>
        public LogonTicketType LogonTicketType { get; set; }

         /// <summary>
        ///	True, if LogonTicket and LogonTicketType are present and LogonTicketType is LogonTicketType.ORIGINAL. 
        ///	In that case the SAP GUI ignores the user and password values passed to the SAP GUI
        ///	in the logon data file. In that case LogonTicket and LogonTicketType will be sufficient.
        ///	True, if LogonTicket and LogonTicketType are present and LogonTicketType is LogonTicketType.REUSE. 
        ///	In that case the SAP GUI ignores the user, password, and mode values passed to the SAP GUI
        ///	in the logon data file. In that case LogonTicket and LogonTicketType will be sufficient. 
        ///	However, this is not very efficient because it opens a second session.
        ///	False, if LogonTicket and LogonTicketType are present and LogonTicketType is 
        ///	LogonTicketType.REUSE. In that case the SAP GUI ignores the user and password values
        ///	and uses the logon ticket for initial logon and uses the user and password values if
        ///	the logon ticket is not recognized by the server. If the logon ticket arrives as an additional
        ///	parameter that takes precedence over the logon data method generic parameters LOGIN and PASSWOR		
        /// </summary>
        public bool PrioritizeLogonTicket { get; set; }

        /// <summary>
        /// The language for logon: All SAP languages are valid, e.g. EN, DE
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// The client to log on, e.g. 100.
        /// </summary>
        public string Client { get; set; }
     
        /// <summary>
        /// The drawing container to place SAP GUI in
        /// </summary>
        public System.Windows.Forms.Control ParentWindow { get; set; }

        /// <summary>
        /// UUID of the connection entry
        /// </summary>
        public string SaplogonSystemDescriptionUuid { get; set; }

        /// <summary>
        /// Description of the connection entry, defined by SAP Logon
        /// </summary>
        public string SaplogonSystemDescriptionName { get; set; }

        /// <summary>
        /// Describes the appearance mode of the SAP GUI
        /// </summary>
        public WellavexEnvironment.WellavexAppearance WellavexAppearance { get; set; }

        /// <summary>
        /// The mode in which the SAP GUI will be logged on (as an SSO2 or by supplying
        /// username and password)
        /// </summary>
        public WellaVexLogonMode LogonMode { get; set; }

        /// <summary>
        /// Additional parameters used for the connection
        /// </summary>
        public RfcDestinationDetails rfcDetails { get; set; }

        /// <summary>
        /// Defines the mode and parameters of how to connect to a Snc Sso ABAP system
        /// </summary>
        public SncSsoLogonMode SncSsoMode { get; set; }

        /// <summary>
        /// Direct usage of existing connection
        /// </summary>
        public bool ReuseGuiConnection { get; set; }

        /// <summary>
        /// Additional string appended to the gui connect string passed to wellavex cmp
        /// </summary>
        public string guiParam { get; set; }

        /// <summary>
        /// Flag used to distinguish RFC (SAP .Net Connector) connections and GUI connections 
        /// </summary>
        public bool isGuiConnection { get; set; }

        /// <summary>
        /// Flag to notify Framework via event about GUI contact when this value is positive.
        /// </summary>
	    public int userActivityNotifyInterval { get; set; }

        /// <summary>
        /// Accessibility settings for the session; the summary prints them through their own
        /// ToString, so a null value appears as an empty entry.
        /// </summary>
        public AccSettings AccSettings { get; set; }

        /// <summary>
        /// Type of command if login is executed with shortcut command
        /// </summary>
        public WellavexEnvironment.ShortcutCommandType CommandType { get; set; }

        /// <summary>
        /// Session ID of currently selected tab in TabbedView
        /// </summary>
        public string SessionIdOfCurrentTab { get; set; }

        /// <summary>
        /// Show joule button on toolbar of NWBC
        /// </summary>
        public TriStateMode showJouleButton { get; set; }

        /// <summary>
        /// Builds a readable multi-line summary of the session parameters with one "Name: value"
        /// line per entry. The password and encrypted password are never included, and the logon
        /// ticket appears only in shortened form. Url must not be null, because its Url member is
        /// read without a check.
        /// </summary>
        public override string ToString()
        {
            // Stays empty when there is no ticket, so the LogonTicket line then ends right after
            // the label.
            var hiddenLogonTicket = string.Empty;
            if (LogonTicket != null)
            {
                // NetworkCredential is used only to turn the SecureString into a plain string so
                // it can be cut down; the full ticket is then held in managed memory for as long
                // as this string lives.
                var logonTicket = new NetworkCredential(string.Empty, LogonTicket).Password;
                // Only tickets longer than 10 characters show their edges, so the first five and
                // last five characters never overlap and the middle is always hidden. For example,
                // a 40-character ticket shows 5 + "..." + 5 = 13 characters.
                if (logonTicket.Length > 10)
                {
                    hiddenLogonTicket = logonTicket.Substring(0, 5) + "..." + logonTicket.Substring(logonTicket.Length - 5);
                }
                else
                {
                    // Tickets of 10 characters or fewer, including an empty one, show no
                    // characters at all, because five from each end would reveal half or more of
                    // the value.
                    hiddenLogonTicket = "...";
                }

            }
            // Strings are concatenated directly, so a null string field comes out as an empty
            // value instead of failing. Non-string values go through String.Format, which prints
            // enums by name and other objects through their ToString.
            return "Url: " + this.Url.Url + Environment.NewLine 
                + "User: " + this.User + Environment.NewLine
                + "Language: " + this.Language + Environment.NewLine
                + "Client: " + this.Client + Environment.NewLine
                + "SaplogonSystemDescriptionUuid: " + this.SaplogonSystemDescriptionUuid + Environment.NewLine
                + "SaplogonSystemDescriptionName: " + this.SaplogonSystemDescriptionName + Environment.NewLine 
                + String.Format("WellavexAppearance: {0}{1}", this.WellavexAppearance, Environment.NewLine)
                + String.Format("LogonMode: {0}{1}", this.LogonMode, Environment.NewLine)
                + String.Format("rfcDetails: {0}{1}", this.rfcDetails, Environment.NewLine)
                + String.Format("SncSsoMode: {0}{1}", this.SncSsoMode, Environment.NewLine)
                + String.Format("ReuseGuiConnection: {0}{1}", this.ReuseGuiConnection, Environment.NewLine)
                + "guiParam: " + this.guiParam + Environment.NewLine
                + String.Format("isGuiConnection: {0}{1}", this.isGuiConnection, Environment.NewLine)
                + String.Format("userActivityNotifyInterval: {0}{1}", this.userActivityNotifyInterval, Environment.NewLine)
                + String.Format("showJouleButton: {0}{1}", this.showJouleButton, Environment.NewLine)
                + String.Format("AccSettings: {0}{1}", this.AccSettings, Environment.NewLine)
                + String.Format("CommandType: {0}{1}", this.CommandType, Environment.NewLine)
                + String.Format("LogonTicketType: {0}{1}", this.LogonTicketType, Environment.NewLine)
                + "LogonTicket: " + hiddenLogonTicket + Environment.NewLine
                + String.Format("PrioritizeLogonTicket: {0}{1}", this.PrioritizeLogonTicket, Environment.NewLine);
        }
    }
}
