/*
 * Builds a NewSession command for an existing session id and writes it as UTF-16 bytes. It adds
 * the parent window handle, and for newer peers also theme, branding, font size, accessibility
 * values and xappState. The theme comes from the passed accessibility settings, while the
 * keep-theme switch is read from the current appearance in the environment. The constructor throws
 * for peers that fail IsSupported.
 */
using System;

using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
  internal class NewSessionCommand : Command
  {
    /// <summary>
    /// Check if new session creation is supported
    /// </summary>
    /// <param name="protInfo"></param>
    /// <returns></returns>
    public static bool IsSupported(IProtocolInfo protInfo)
    {
      // Both limits must hold, so product 740 with protocol 13 is rejected.
      return (
        protInfo.PipeProductVersion >= 720 &&
        protInfo.PipeProtocolVersion >= 14);
    }

    public NewSessionCommand(IProtocolInfo protInfo,
                             string id,
                             IWellavexConnectionSettings connSettings,
                             AccSettings accSettings)
    {
      string commandText = "";

      if (!IsSupported(protInfo))
      {
        throw new NotImplementedException();
      }

      commandText += g_XMLHeader;
      commandText += " <WELLAVEX:Command name=\"NewSession\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

      commandText += "\t <WELLAVEX:params>\n";

      commandText += "\t   <WELLAVEX:param name=\"id\">";
      commandText += EncodingTools.EncodeForXml(id);
      commandText += "</WELLAVEX:param>\n";
      commandText += "\t   <WELLAVEX:param name=\"parentalHWND\">";
      commandText += EncodingTools.EncodeForXml(connSettings.GetParentalHwnd());
      // The handle appears once encoded and once as hexadecimal inside an XML comment.
      commandText += "</WELLAVEX:param><!-- " + connSettings.GetParentalHwnd().ToString("X") + "-->\n";
      var guiLayout = WellavexEnvironment.CurrentWellavexAppearance.Invoke();
      // This block uses the same 24 and 760 thresholds that
      // AppearanceSettingsChangedCommand.IsSupported checks.
      if (protInfo.PipeProtocolVersion >= 24 && protInfo.PipeProductVersion >= 760)
      {
        string theme = "";
        // With KeepGuiTheme On, neither branding nor theme is written and theme stays empty. In
        // that case accMode below is false and accessibilityMode follows IsAccMode alone.
        if (guiLayout.KeepGuiTheme != TriStateMode.On)
        {
          commandText += "\t   <WELLAVEX:param name=\"brandingImageFilePath\">";
          commandText += EncodingTools.EncodeForXml(accSettings.BrandingImageFileLocation);
          commandText += "</WELLAVEX:param>\n";
          var nwbcTheme = WellavexUrl.ThemeFromString(accSettings.Theme);
          theme = WellavexUrl.ThemeToString(nwbcTheme);
          commandText += "\t   <WELLAVEX:param name=\"theme\">";
          commandText += EncodingTools.EncodeForXml(theme);
          commandText += "</WELLAVEX:param>\n";
        }

        bool accMode = theme.Equals("corbu") || theme.Equals("bluecrystal");

        // Scaled by the optical zoom percentage and capped: size 120 at zoom 200 gives 240, which
        // is sent as 190.
        int fontSize = Convert.ToInt32(accSettings.FontSize * accSettings.OpticalZoom / 100);
        if (fontSize > 190)
        {
          fontSize = 190;
        }

        commandText += "\t   <WELLAVEX:param name=\"fontSize\">";
        commandText += EncodingTools.EncodeForXml(fontSize);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"accessibilityMode\">";
        commandText += EncodingTools.EncodeForXml(accSettings.IsAccMode && !accMode ? 1 : 0);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"animatedFocus\">";
        commandText += EncodingTools.EncodeForXml(accSettings.IsAnimatedFocusOn);
        commandText += "</WELLAVEX:param>\n";
      }

      // xappState needs protocol 30, product 810 and a set value; otherwise the element is left
      // out.
      if ((protInfo.PipeProtocolVersion >= 30) && (protInfo.PipeProductVersion >= 810)
          && (connSettings.GetXappState().IsSet()))
      {
        commandText += "\t   <WELLAVEX:param name=\"xappState\">";
        commandText += EncodingTools.EncodeForXml(connSettings.GetXappState());
        commandText += "</WELLAVEX:param>\n";
      }
      commandText += "\t </WELLAVEX:params>\n";
      commandText += " </WELLAVEX:Command>\n";

      // The whole UTF-16 buffer is handed to the sealed Write, which forwards it unchanged to the
      // base Command.
      byte[] cmdData = Encoding.Unicode.GetBytes(commandText);

      Write(cmdData, 0, cmdData.Length);
    }

    public sealed override void Write(byte[] buffer, int offset, int count)
    {
      base.Write(buffer, offset, count);
    }
  }
}
