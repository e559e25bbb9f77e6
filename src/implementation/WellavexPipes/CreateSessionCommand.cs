/*
 * Builds the CreateSession XML command that asks the peer to open a session and writes it as
 * UTF-16 bytes through the base Command. It combines connection settings, session parameters,
 * appearance and accessibility settings into one params list. The constructor only logs a warning
 * for ticket logons without a user, then delegates all building to InternalCreateSessionCommand.
 * There is no IsSupported gate. Instead, most optional parameters are added or left out by
 * comparing the peer's protocol and product versions, so the same call produces different XML for
 * older and newer peers.
 */
using System;

using System.Text;

using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
  /// <summary>
  /// Command for creating a new session.
  /// Has to be the last command with version 2
  /// </summary>
  internal class CreateSessionCommand : Command
  {
    public CreateSessionCommand(IProtocolInfo   protInfo, 
                                IWellavexConnectionSettings connSettings, 
                                IWellaVexSessionParameters  parameters)
    {
      if (parameters != null)
      {
        // Only a non-empty ticket with no user triggers the warning. Construction continues and
        // the command is still written.
        if (parameters.LogonTicket != null && parameters.LogonTicket.Length > 0 && !parameters.User.IsSet())
        {
          Log.Warn("Using SSO2/Assertion ticket without user name => no connection reuse in WELLAVEX can be done");
        }
      }
      InternalCreateSessionCommand(protInfo, connSettings, parameters);
    }

    /// <summary>
    /// Called once from the constructor. It assembles the whole command text in a fixed order and
    /// ends by passing the bytes to Write.
    /// </summary>
    void InternalCreateSessionCommand(IProtocolInfo protInfo, 
                                      IWellavexConnectionSettings connSettings, 
                                      IWellaVexSessionParameters parameters)
    {
      string commandText = "";

      // Starts from the connection setting but is overridden below when no system ID is available.
      bool reuseConnection = connSettings.ReuseConnection;

      string systemID = connSettings.GetSystemId();
      // An unset system ID disables connection reuse and is replaced by three underscores. This
      // keeps the systemID element non-empty, and reuseConnection is sent as false for protocol 13
      // and later.
      if (!systemID.IsSet())
      {
        reuseConnection = false;
        systemID = "___";
      }
      string shortcutParams = connSettings.GetShortcutParameter();

      // dirty flag, so WELLAVEX must not remove it itself due test frameworks like WinAppDriver cannot handle it
      if ((protInfo.PipeProtocolVersion < 3) && (connSettings.GetParentalHwnd() != IntPtr.Zero))
      {
        // Only for protocols below 3 with a parent window. A space is ensured before the flag, so
        // "/X" becomes "/X /SplashScreenOff "; otherwise the flag is appended as is.
        if (shortcutParams.IsSet())
        {
          if (shortcutParams[shortcutParams.Length - 1] != ' ')
          {
            shortcutParams += " ";
          }
        }
        shortcutParams += "/SplashScreenOff ";
      }

      // The same transaction text is reused as the report or system command value when a
      // non-default command type applies.
      string transaction = connSettings.GetTransaction();

      var acc       = parameters.AccSettings;
      var guiLayout = parameters.WellavexAppearance;

      var nwbcTheme = WellavexUrl.ThemeFromString(acc.Theme);
      var theme     = WellavexUrl.ThemeToString(nwbcTheme);
      
      // Keeping the GUI theme sends an empty theme element.
      if (guiLayout.KeepGuiTheme == TriStateMode.On)
      {
        theme = "";
      }

      var accMode = theme.Equals("corbu") || theme.Equals("bluecrystal");

      var rtlMode = EncodingTools.EncodeForXml(acc.IsRtl);
      if (connSettings.IsGuiConnection) {
        // for WebGUI in TabLET-mode it is assumed that the LayoutManager is configured accordingly
        // to handle either LTL or RTL. The real LayoutManager is not directly PZ aware, instead it
        // relies on the client-provided layout mirroring.
        rtlMode = "";
      }

      commandText += g_XMLHeader;
      // Elements that depend on versions or settings are appended or skipped without changing the
      // order of the rest.
      commandText += " <WELLAVEX:Command name=\"CreateSession\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

      {
        commandText += "\t <WELLAVEX:params>\n";

        commandText += "\t   <WELLAVEX:param name=\"systemID\">";
        commandText += EncodingTools.EncodeForXml(systemID);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"host\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetHost());
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"service\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetService());
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"client\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetClient());
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"language\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetLanguage());
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"parentalHWND\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetParentalHwnd());
        // The handle is written in encoded form and repeated as hexadecimal in an XML comment, for
        // example 1A2B for a handle of 0x1A2B.
        commandText += "</WELLAVEX:param> <!-- " + connSettings.GetParentalHwnd().ToString("X") + "-->\n";


        // in Version 31 (810+) we introduced a new command type "report" to allow usage the command execution instead of starting a
        // transaction directly. When SystemCommand is set, then the command has to contain an (execute) at the beginning
        // eg. the SE10 transport tool report looks like:
        //           SAPLSTRD_BATCH
        // and needs to be provided in the form:
        //          (STRD_BATCH)SAPLSTRD_BATCH
        if (protInfo.PipeProductVersion >= 810
            && parameters.CommandType != WellavexEnvironment.ShortcutCommandType.Default)
        {
          // Only Report and SystemCommand produce an element in this branch, each carrying the
          // transaction text and an XML comment naming the command type. Any other non-default
          // type writes no transaction element at all.
          if (parameters.CommandType == WellavexEnvironment.ShortcutCommandType.Report)
          {
            commandText += "\t   <WELLAVEX:param name=\"report\">";
            commandText += EncodingTools.EncodeForXml(transaction);
            commandText += "</WELLAVEX:param>";
            commandText += string.Format(" <!-- Shortcut with command type = {0} -->\n", parameters.CommandType);
          }
          else if (parameters.CommandType == WellavexEnvironment.ShortcutCommandType.SystemCommand)
          {
            commandText += "\t   <WELLAVEX:param name=\"systemcommand\">";
            commandText += EncodingTools.EncodeForXml(transaction);
            commandText += "</WELLAVEX:param>";
            commandText += string.Format(" <!-- Shortcut with command type = {0} -->\n", parameters.CommandType);
          }
        }
        else
        {
          // Using either plain transaction (for old guis without command execution support) or for new guis the "normal startup type"
          // plus the properly encoded parameter
          commandText += "\t   <WELLAVEX:param name=\"transaction\">";
          // Reached for the default command type, and for every type when the product version is
          // below 810, so older peers always get a plain transaction.
          commandText += EncodingTools.EncodeForXml(transaction);
          commandText += "</WELLAVEX:param>\n";
        }


        // The transaction parameter, shortcut parameters and system description name are sent
        // whatever the command type.
        commandText += "\t   <WELLAVEX:param name=\"parameter\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetTransactionParameter());
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"shortcutParams\">";
        commandText += EncodingTools.EncodeForXml(shortcutParams);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"SaplogonSystemDescription\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetSaplogonSystemDescriptionName());
        commandText += "</WELLAVEX:param>\n";
        if (protInfo.PipeProtocolVersion >= 19) {
          commandText += "\t   <WELLAVEX:param name=\"uuid\">";
          commandText += EncodingTools.EncodeForXml(connSettings.GetSaplogonSystemDescriptionUuid());
          commandText += "</WELLAVEX:param>\n";
        }
        commandText += "\t   <WELLAVEX:param name=\"showCaption\">";
        commandText += EncodingTools.EncodeForXml(guiLayout.ShowCaption);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"noSplashScreen\">";
        commandText += EncodingTools.EncodeForXml(true);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"theme\">";
        commandText += EncodingTools.EncodeForXml(theme);
        commandText += "</WELLAVEX:param>\n";
        // Scaled by the optical zoom percentage, for example font size 100 at zoom 125 gives 125.
        int fontSize = Convert.ToInt32(acc.FontSize * acc.OpticalZoom / 100);
        commandText += "\t   <WELLAVEX:param name=\"fontSize\">";
        commandText += EncodingTools.EncodeForXml(fontSize);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"accessibilityMode\">";
        // Sent as 1 only when accessibility is on and the theme is neither corbu nor bluecrystal.
        // With KeepGuiTheme On the theme is empty, so IsAccMode decides alone.
        commandText += EncodingTools.EncodeForXml(acc.IsAccMode && !accMode ? 1 : 0);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"animatedFocus\">";
        commandText += EncodingTools.EncodeForXml(acc.IsAnimatedFocusOn);
        commandText += "</WELLAVEX:param>\n";

        commandText += "\t   <WELLAVEX:param name=\"RTLmode\">";
        commandText += EncodingTools.EncodeForXml(rtlMode);
        commandText += "</WELLAVEX:param>\n";

        // Both version thresholds come from the environment enums, and KeepGuiTheme must not be
        // On. The custom theme block below follows the same pattern with its own enum values.
        if (protInfo.PipeProtocolVersion >= (int)WellavexEnvironment.WellavexProtocolVersion.BrandingImageSupport
            && protInfo.PipeProductVersion >= (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_7100_BRANDING_IMAGE
            && guiLayout.KeepGuiTheme != TriStateMode.On) {
          commandText += "\t   <WELLAVEX:param name=\"brandingImageFilePath\">";
          commandText += EncodingTools.EncodeForXml(acc.BrandingImageFileLocation);
          commandText += "</WELLAVEX:param>\n";
        }

        if (protInfo.PipeProtocolVersion >= (int)WellavexEnvironment.WellavexProtocolVersion.CustomTheme
          && protInfo.PipeProductVersion >= (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_810
          && guiLayout.KeepGuiTheme != TriStateMode.On) {
          commandText += "\t   <WELLAVEX:param name=\"customThemeFilePath\">";
          commandText += EncodingTools.EncodeForXml(acc.CustomThemeFileLocation);
          commandText += "</WELLAVEX:param>\n";

          commandText += "\t   <WELLAVEX:param name=\"customThemeName\">";
          commandText += EncodingTools.EncodeForXml(acc.CustomTheme);
          commandText += "</WELLAVEX:param>\n";
        }

        // xappState and showJouleButton share the protocol 30 and product 810 threshold. Each is
        // added only when set or On, so older peers never see them.
        if (protInfo.PipeProtocolVersion >= 30 && protInfo.PipeProductVersion >= 810) {

          if (connSettings.GetXappState().IsSet()) {
            commandText += "\t   <WELLAVEX:param name=\"xappState\">";
            commandText += EncodingTools.EncodeForXml(connSettings.GetXappState());
            commandText += "</WELLAVEX:param>\n";
          }

          //#4006436 2025 Add <showJouleButton> parameter
          if (parameters.showJouleButton == TriStateMode.On) {
            commandText += "\t   <WELLAVEX:param name=\"showJouleButton\">";
            commandText += EncodingTools.EncodeForXml(parameters.showJouleButton);
            commandText += "</WELLAVEX:param>\n";
          }
        }

        // Toolbar and status bar layout flags are sent only to peers below protocol 9, and newer
        // peers receive none of them.
        if (protInfo.PipeProtocolVersion < 9)
        {
          commandText += "\t   <WELLAVEX:param name=\"mergeToolbars\">";
          commandText += EncodingTools.EncodeForXml(guiLayout.MergeToolbars);
          commandText += "</WELLAVEX:param>\n";
          commandText += "\t   <WELLAVEX:param name=\"menuInToolbar\">";
          commandText += EncodingTools.EncodeForXml(guiLayout.MenuInToolbar);
          commandText += "</WELLAVEX:param>\n";
          commandText += "\t   <WELLAVEX:param name=\"showStatusBar\">";
          commandText += EncodingTools.EncodeForXml(guiLayout.ShowStatusBar);
          commandText += "</WELLAVEX:param>\n";
        }

        // reuseConnection already reflects the earlier system ID check.
        if (protInfo.PipeProtocolVersion >= 13)
        {
          commandText += "\t   <WELLAVEX:param name=\"reuseConnection\">";
          commandText += EncodingTools.EncodeForXml(reuseConnection);
          commandText += "</WELLAVEX:param>\n";
        }

        if (protInfo.PipeProtocolVersion >= 15)
        {
          int workplaceMode = 0;
          // Only TriStateMode.On maps to 1; every other state sends 0.
          if (guiLayout.ActivateWorkplaceMode == TriStateMode.On)
          {
            workplaceMode = 1;
          }

          commandText += "\t   <WELLAVEX:param name=\"workplace\">";
          commandText += EncodingTools.EncodeForXml(workplaceMode);
          commandText += "</WELLAVEX:param>\n";

          commandText += "\t   <WELLAVEX:param name=\"logonMode\">";
          commandText += EncodingTools.EncodeForXml((int)parameters.LogonMode);
          commandText += "</WELLAVEX:param>\n";

          // The SNC element is added only for a mode above zero. Zero or below is just traced at
          // verbose level.
          if (( connSettings.SncSsoMode) > 0) {
            commandText += "\t   <WELLAVEX:param name=\"SncNoSSO\">";
            commandText += EncodingTools.EncodeForXml((int)(connSettings.SncSsoMode));
            commandText += "</WELLAVEX:param>\n";
          }
          else {
            Log.Verbose("CreateSession: SncNoSso flag is set to " + connSettings.SncSsoMode);
          }
        }

        // Ticket, user and password elements are appended without any protocol check.
        if (parameters.LogonTicket.IsSet())
        {
          commandText += "\t   <WELLAVEX:param name=\"cookie\">";
          commandText += EncodingTools.EncodeForXml(parameters.LogonTicket);
          commandText += "</WELLAVEX:param>";
          // The XML comment labels the ticket as MYSAPSSO2 only for that ticket type; every other
          // type is labelled as a reentrance ticket.
          commandText += " <!-- " + ((parameters.LogonTicketType == LogonTicketType.MYSAPSSO2) 
                                                                 ? "MYSAPSSO2" 
                                                                 : "Reentrance Ticket") + " -->\n";
        }

        if (parameters.User.IsSet())
        {
          commandText += "\t   <WELLAVEX:param name=\"user\">";
          commandText += EncodingTools.EncodeForXml(parameters.User);
          commandText += "</WELLAVEX:param>\n";
        }

        // A plain password takes precedence, and the encrypted one is used only when no plain
        // password is set. If neither is set, no password element is written.
        if (parameters.Password.IsSet())
        {
          commandText += "\t   <WELLAVEX:param name=\"password\">";
          commandText += EncodingTools.EncodeForXml(parameters.Password.AsString());
          commandText += "</WELLAVEX:param>\n";
        }
        else if (parameters.PasswordEncrypted.IsSet())
        {
          // From protocol 16 the encrypted value gets its own element, while older peers receive
          // it inside the ordinary password element.
          if (protInfo.PipeProtocolVersion >= 16)
          {
            commandText += "\t   <WELLAVEX:param name=\"passwordEncrypted\">";
            commandText += EncodingTools.EncodeForXml(parameters.PasswordEncrypted.AsString());
            commandText += "</WELLAVEX:param>\n";
          }
          else
          {
            commandText += "\t   <WELLAVEX:param name=\"password\">";
            commandText += EncodingTools.EncodeForXml(parameters.PasswordEncrypted.AsString());
            commandText += "</WELLAVEX:param>\n";
          }
        }

        // The interval is sent as its ToString text from protocol 25 on.
        if (protInfo.PipeProtocolVersion >= 25)
        {
          commandText += "\t   <WELLAVEX:param name=\"userActivityNotifyInterval\">";
          commandText += EncodingTools.EncodeForXml(parameters.userActivityNotifyInterval.ToString());
          commandText += "</WELLAVEX:param>\n";
        }

        commandText += "\t </WELLAVEX:params>\n";
      }

      commandText += " </WELLAVEX:Command>\n";

      // The finished text is converted to UTF-16 little-endian bytes, and the whole buffer goes to
      // the inherited Write in one call.
      byte[] cmdData = Encoding.Unicode.GetBytes(commandText);

      Write(cmdData, 0, cmdData.Length);
    }
  }
}
