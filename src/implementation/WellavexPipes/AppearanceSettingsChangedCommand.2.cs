/*
 * Builds an AppearanceSettingChanged XML command from the current appearance and accessibility
 * settings. The constructor writes it as UTF-16 bytes through the Command base while the object is
 * still being built. The static version check guards the constructor, so callers can test support
 * first instead of catching the exception. The parameters match the appearance block that
 * NewSessionCommand adds under the same product and protocol thresholds.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;
using NLog;
using static com.sap.nw.nwbc.wellavex_com.api.WellavexEnvironment;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent after appearance settings have been changed.
    /// </summary>
    class AppearanceSettingsChangedCommand : Command
    {
        /// <summary>
        /// The command is only available for GUI >= 760.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Both thresholds must hold. Product 770 with protocol 23 is rejected, and so is
            // product 750 with protocol 30.
            return protInfo.PipeProductVersion >= 760 &&
                protInfo.PipeProtocolVersion >= 24;
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        public AppearanceSettingsChangedCommand(IProtocolInfo protInfo)
        {
            var XMLCmd = "";

            // The check runs before any text is built, so an unsupported peer gets no bytes
            // written.
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"AppearanceSettingChanged\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";

            // Both settings objects are read here through the environment delegates rather than
            // passed in. NewSessionCommand, by contrast, receives its AccSettings as a parameter.
            WellavexAppearance appearance = CurrentWellavexAppearance.Invoke();
            AccSettings accSettings = CurrentAccSettings.Invoke();

            // The theme element is left out only when KeepGuiTheme is On; any other tri-state
            // value sends it.
            if ( appearance.KeepGuiTheme != WellavexAppearance.TriStateMode.On )
            {
                // Parsing into the Theme enum and back means only a name that ThemeToString
                // produces is sent, never the raw settings text.
                WellavexUrl.Theme theme = WellavexUrl.ThemeFromString(accSettings.Theme);
                string sTheme = WellavexUrl.ThemeToString(theme);

                XMLCmd += "\t   <WELLAVEX:param name=\"theme\">";
                XMLCmd += EncodingTools.EncodeForXml(sTheme);
                XMLCmd += "</WELLAVEX:param>\n";
            }

            XMLCmd += "\t   <WELLAVEX:param name=\"fontSize\">";
            XMLCmd += EncodingTools.EncodeForXml(accSettings.FontSize);
            XMLCmd += "</WELLAVEX:param>\n";

            XMLCmd += "\t   <WELLAVEX:param name=\"accessibilityMode\">";
            // Accessibility mode goes out as the integer 1 or 0, while animatedFocus below passes
            // the bool itself to EncodeForXml.
            XMLCmd += EncodingTools.EncodeForXml(accSettings.IsAccMode ? 1 : 0);
            XMLCmd += "</WELLAVEX:param>\n";

            XMLCmd += "\t   <WELLAVEX:param name=\"animatedFocus\">";
            XMLCmd += EncodingTools.EncodeForXml(accSettings.IsAnimatedFocusOn);
            XMLCmd += "</WELLAVEX:param>\n";

            XMLCmd += "\t </WELLAVEX:params>\n";
            XMLCmd += " </WELLAVEX:Command>\n";

            // Encoding.Unicode yields UTF-16 little-endian bytes, and the whole buffer goes to
            // Write in a single call.
            byte[] data = Encoding.Unicode.GetBytes(XMLCmd);
            Write(data, 0, data.Length);
        }
    	
        /// <summary>
        /// Writes the command and all parameter to the pipe.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
