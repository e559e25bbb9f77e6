/*
 * Builds a NewSession XML command for a GUI window id and writes it through the Command base
 * during construction. Every supported peer receives the id and the parent window handle.
 * Appearance and accessibility parameters are added only when the peer also meets the higher
 * product and protocol thresholds used by AppearanceSettingsChangedCommand. Accessibility values
 * come from the AccSettings argument, while the theme switch is read from the global appearance
 * delegate.
 */
using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;

using static com.sap.nw.nwbc.wellavex_com.api.WellavexEnvironment;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when a new session (connection) is created.
    /// </summary>
    class NewSessionCommand : Command
    {
        /// <summary>
        /// The command is only available for GUI >= 720.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Both conditions must hold. Product 740 with protocol 13 is rejected even though the
            // product number is above 720.
            return protInfo.PipeProductVersion >= 720 &&
                protInfo.PipeProtocolVersion >= 14;
        }
        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id of the main window.</param>
        /// <param name="connSettings">Connection settings.</param>
        /// <param name="accSettings">Accessibility settings.</param>
        public NewSessionCommand(IProtocolInfo protInfo,
            string id,
            IWellavexConnectionSettings connSettings,
            AccSettings accSettings)
        {
            var XMLCmd = "";

            // An unsupported peer causes a NotImplementedException before anything is written.
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"NewSession\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"parentalHWND\">";
            // The handle is written twice: once through EncodeForXml as the value, and once in
            // hexadecimal inside a trailing XML comment. For a handle of 0x1A2B, the comment reads
            // <!-- 1A2B-->.
            XMLCmd += EncodingTools.EncodeForXml(connSettings.GetParentalHwnd());
            XMLCmd += "</WELLAVEX:param>" + // intentionally no new line
                    "<!-- " + connSettings.GetParentalHwnd().ToString("X") + "-->\n";

            // This is read unconditionally, even though it is only used inside the version-gated
            // block below.
            WellavexAppearance appearance = CurrentWellavexAppearance.Invoke();

            // For product 750 with protocol 24, this block is skipped and the message carries only
            // id and parentalHWND.
            if (protInfo.PipeProtocolVersion >= 24 && 
                protInfo.PipeProductVersion >= 760)
            {
                // Only since PROT VERSION 24    
                if ( appearance.KeepGuiTheme != WellavexAppearance.TriStateMode.On )
                {
                  // The branding image path travels with the theme, so both are omitted together
                  // when KeepGuiTheme is On.
                  XMLCmd += "\t   <WELLAVEX:param name=\"brandingImageFilePath\">";
                  XMLCmd += EncodingTools.EncodeForXml(accSettings.BrandingImageFileLocation);
                  XMLCmd += "</WELLAVEX:param>\n";

                  // Round-tripping through the Theme enum sends a name ThemeToString produces
                  // rather than the stored string.
                  WellavexUrl.Theme theme = WellavexUrl.ThemeFromString(accSettings.Theme);
                  string sTheme = WellavexUrl.ThemeToString(theme);

                  XMLCmd += "\t   <WELLAVEX:param name=\"theme\">";
                  XMLCmd += EncodingTools.EncodeForXml(sTheme);
                  XMLCmd += "</WELLAVEX:param>\n";
                }

                // fontSize, accessibilityMode and animatedFocus are sent whenever the version gate
                // passes, regardless of KeepGuiTheme.
                XMLCmd += "\t   <WELLAVEX:param name=\"fontSize\">";
                XMLCmd += EncodingTools.EncodeForXml(accSettings.FontSize);
                XMLCmd += "</WELLAVEX:param>\n";

                XMLCmd += "\t   <WELLAVEX:param name=\"accessibilityMode\">";
                // Accessibility mode is encoded as 1 or 0, not as a bool.
                XMLCmd += EncodingTools.EncodeForXml(accSettings.IsAccMode ? 1 : 0);
                XMLCmd += "</WELLAVEX:param>\n";

                XMLCmd += "\t   <WELLAVEX:param name=\"animatedFocus\">";
                XMLCmd += EncodingTools.EncodeForXml(accSettings.IsAnimatedFocusOn);
                XMLCmd += "</WELLAVEX:param>\n";
            }

            XMLCmd += "\t </WELLAVEX:params>\n";
            XMLCmd += " </WELLAVEX:Command>\n";

            byte[] data = Encoding.Unicode.GetBytes(XMLCmd);
            Write(data, 0, data.Length);
        }
        /// <summary>
        /// Writes the command and all parameter to the pipe.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            // Write is sealed here, so the call made from the constructor reaches this forwarder
            // and then the Command implementation.
            base.Write(buffer, offset, count);
        }
    }
}
