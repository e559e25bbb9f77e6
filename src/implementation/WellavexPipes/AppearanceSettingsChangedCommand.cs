/*
 * Builds one AppearanceSettingChanged XML command from the current appearance and accessibility
 * settings and writes it as UTF-16 bytes through the base Command. The constructor rejects peers
 * below product 760 or protocol 24, so callers must call IsSupported first. Theme-related
 * parameters are left out when the appearance keeps its own theme. The font size is scaled by the
 * optical zoom and capped.
 */
using System;

using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
  internal class AppearanceSettingsChangedCommand : Command
  {
    /// <summary>
    /// Check if change of appearance settings is supported
    /// </summary>
    /// <param name="protInfo"></param>
    /// <returns></returns>
    public static bool IsSupported(IProtocolInfo protInfo)
    {
      // Both thresholds must hold: product 760 with protocol 23 is rejected, and product 810 with
      // protocol 24 is accepted.
      return (protInfo.PipeProductVersion >= 760 &&
              protInfo.PipeProtocolVersion >= 24);
    }

    public AppearanceSettingsChangedCommand(IProtocolInfo protInfo)
    {
      string commandText = "";

      if (!IsSupported(protInfo))
      {
        // Throwing here means no bytes are written for an unsupported peer.
        throw new NotImplementedException();
      }

      commandText += g_XMLHeader;
      commandText += " <WELLAVEX:Command name=\"AppearanceSettingChanged\" " +
                                      "xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

      commandText += "\t <WELLAVEX:params>\n";

      {
        // Both settings are read fresh from the environment delegates at construction, so the
        // command reflects the values current at that moment.
        var guiLayout = WellavexEnvironment.CurrentWellavexAppearance.Invoke();
        var acc = WellavexEnvironment.CurrentAccSettings.Invoke();

        bool accMode = false;

        if (guiLayout.KeepGuiTheme != TriStateMode.On)
        {
          var nwbcTheme = WellavexUrl.ThemeFromString(acc.Theme);
          var theme     = WellavexUrl.ThemeToString(nwbcTheme);

          // When the mapped theme is one of these two names, accessibilityMode is sent as 0 below
          // even if accessibility is on. With KeepGuiTheme On this flag stays false.
          accMode  = theme.Equals("corbu") || theme.Equals("bluecrystal");

          commandText += "\t   <WELLAVEX:param name=\"theme\">";
          commandText += EncodingTools.EncodeForXml(theme);
          commandText += "</WELLAVEX:param>\n";

          if (protInfo.PipeProtocolVersion >= 30
              && protInfo.PipeProductVersion >= 810)
          {
            commandText += "\t   <WELLAVEX:param name=\"brandingImageFilePath\">";
            commandText += EncodingTools.EncodeForXml(acc.BrandingImageFileLocation);
            commandText += "</WELLAVEX:param>\n";
          }

          if (protInfo.PipeProtocolVersion >= 30
            && protInfo.PipeProductVersion >= 810)
          {
            commandText += "\t   <WELLAVEX:param name=\"customThemeFilePath\">";
            commandText += EncodingTools.EncodeForXml(acc.CustomThemeFileLocation);
            commandText += "</WELLAVEX:param>\n";

            commandText += "\t   <WELLAVEX:param name=\"customThemeName\">";
            commandText += EncodingTools.EncodeForXml(acc.CustomTheme);
            commandText += "</WELLAVEX:param>\n";
          }
        }

        // Example: font size 150 at zoom 150 gives 225, which the cap lowers to 190.
        int fontSize = Convert.ToInt32(acc.FontSize * acc.OpticalZoom / 100);
        if (fontSize > 190)
        {
          fontSize = 190;
        }

        commandText += "\t   <WELLAVEX:param name=\"fontSize\">";
        commandText += EncodingTools.EncodeForXml(fontSize);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"accessibilityMode\">";
        commandText += EncodingTools.EncodeForXml(acc.IsAccMode && !accMode ? 1 : 0);
        commandText += "</WELLAVEX:param>\n";
        commandText += "\t   <WELLAVEX:param name=\"animatedFocus\">";
        commandText += EncodingTools.EncodeForXml(acc.IsAnimatedFocusOn);
        commandText += "</WELLAVEX:param>\n";
        
      }
      commandText += "\t </WELLAVEX:params>\n";
      commandText += " </WELLAVEX:Command>\n";

      // Encoding.Unicode yields UTF-16 little-endian bytes without a byte order mark, and the
      // whole buffer goes to Write in one call.
      byte[] cmdData = Encoding.Unicode.GetBytes(commandText);

      Write(cmdData, 0, cmdData.Length);
    }

    public sealed override void Write(byte[] buffer, int offset, int count)
    {
      base.Write(buffer, offset, count);
    }

  }
}
