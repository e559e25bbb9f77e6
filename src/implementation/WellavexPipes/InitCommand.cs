/*
 * Builds the Initialize command as XML text and writes it into the message buffer at construction.
 * The content depends on the protocol and product versions held by IProtocolInfo, on the
 * appearance settings and on the accessibility settings. Some parameters are always present;
 * others appear only above or below version thresholds, or only when the GUI theme is not kept.
 * The finished text is encoded as UTF-16 and written in one call.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util;
using System.Windows.Forms;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.settings;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class InitCommand : Command
    {
        /// <summary>
        /// Values are sent as their integer, so Off is written as "0" and On as "1".
        /// </summary>
        public enum AccessibilityMode
        {
            Off = 0,
            On = 1
        }

        /// <summary>
        /// strTheme must not be null unless KeepGuiTheme is On, because it is compared with Equals
        /// before any encoding. The lsapi arguments are written only for protocol versions below
        /// 22.
        /// </summary>
        public InitCommand(IProtocolInfo protInfo, string strTheme, double nFontSize, string lsapiVersion, string lsapiFeatures, WellavexEnvironment.WellavexAppearance sgAppearance, AccSettings accSettings)
        {
            string strXml = "";
            String _strTheme = strTheme;

            // Keeping the GUI theme blanks the theme here and, further down, also drops the
            // branding image and custom theme parameters.
            if ( sgAppearance.KeepGuiTheme == TriStateMode.On )
            {
                _strTheme = "";
            }

            bool isClassicThemes = _strTheme.Equals("corbu") || _strTheme.Equals("bluecrystal");
            // Accessibility mode is only sent as On when it is enabled and the theme is neither
            // "corbu" nor "bluecrystal".
            InitCommand.AccessibilityMode accessibilityMode = accSettings.IsAccMode && !isClassicThemes ? InitCommand.AccessibilityMode.On : InitCommand.AccessibilityMode.Off;

            strXml += g_XMLHeader;
            strXml += " <WELLAVEX:Command name=\"Initialize\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            strXml += "\t <WELLAVEX:params>\n";
            strXml += "\t   <WELLAVEX:param name=\"version\">";
            // The version and product version written here are fixed values, independent of what
            // IProtocolInfo reports.
            strXml += Utils.EncodingTools.EncodeForXml(6L);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"productVersion\">";
            strXml += Utils.EncodingTools.EncodeForXml(810L);
            strXml += "</WELLAVEX:param>\n";
            if ( protInfo.PipeProtocolVersion < 22 )
            {
                strXml += "\t   <WELLAVEX:param name=\"LSAPIVersion\">";
                strXml += Utils.EncodingTools.EncodeForXml(lsapiVersion);
                strXml += "</WELLAVEX:param>\n";
                strXml += "\t   <WELLAVEX:param name=\"LSAPIFeatures\">";
                strXml += Utils.EncodingTools.EncodeForXml(lsapiFeatures);
                strXml += "</WELLAVEX:param>\n";
            }
            strXml += "\t   <WELLAVEX:param name=\"productName\">";
            strXml += Utils.EncodingTools.EncodeForXml("NWBC");
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"theme\">";
            strXml += Utils.EncodingTools.EncodeForXml(_strTheme);
            strXml += "</WELLAVEX:param>\n";
            //limiting the font size to 190 Twips
            int nNewFontSize = System.Convert.ToInt32(nFontSize * accSettings.OpticalZoom / 100d);
            if ( nNewFontSize > 190 ) nNewFontSize = 190;
            strXml += "\t   <WELLAVEX:param name=\"fontSize\">";
            strXml += Utils.EncodingTools.EncodeForXml(nNewFontSize);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"accessibilityMode\">";
            // The enum is cast to int so that the long overload writes "1" or "0".
            strXml += Utils.EncodingTools.EncodeForXml((int)accessibilityMode);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"animatedFocus\">";
            strXml += Utils.EncodingTools.EncodeForXml("");
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"RTLmode\">";
            strXml += Utils.EncodingTools.EncodeForXml(accSettings.IsRtl);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"registerRequestStarted\">";
            // registerRequestStarted is always sent, written through the bool overload as "1".
            strXml += Utils.EncodingTools.EncodeForXml(true);
            strXml += "</WELLAVEX:param>\n";
            // Needs both the protocol and the product threshold. Any KeepGuiTheme value other than
            // On, including one that is neither On nor Off, still sends the path.
            if ( protInfo.PipeProtocolVersion >= (int)WellavexEnvironment.WellavexProtocolVersion.BrandingImageSupport
                     && protInfo.PipeProductVersion >= (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_7100_BRANDING_IMAGE
                     && sgAppearance.KeepGuiTheme != TriStateMode.On )
            {
                strXml += "\t   <WELLAVEX:param name=\"brandingImageFilePath\">";
                strXml += Utils.EncodingTools.EncodeForXml(accSettings.BrandingImageFileLocation);
                strXml += "</WELLAVEX:param>\n";
            }
            // Uses the same gating as the branding image, but with the custom-theme protocol and
            // product thresholds; path and name are always sent together.
            if ( protInfo.PipeProtocolVersion >= (int)WellavexEnvironment.WellavexProtocolVersion.CustomTheme
                && protInfo.PipeProductVersion >= (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_810
                && sgAppearance.KeepGuiTheme != TriStateMode.On )
            {
                strXml += "\t   <WELLAVEX:param name=\"customThemeFilePath\">";
                strXml += Utils.EncodingTools.EncodeForXml(accSettings.CustomThemeFileLocation);
                strXml += "</WELLAVEX:param>\n";
                strXml += "\t   <WELLAVEX:param name=\"customThemeName\">";
                strXml += Utils.EncodingTools.EncodeForXml(accSettings.CustomTheme);
                strXml += "</WELLAVEX:param>\n";
            }
            // These blocks grow with the protocol version: from 9 come the toolbar and status bar
            // flags, from 15 the in-place flag, and then showCaption from its named threshold.
            // Peers below a threshold never receive those parameters.
            if ( protInfo.PipeProtocolVersion >= 9 )
            {
                strXml += "\t   <WELLAVEX:param name=\"OKCodeHidden\">";
                strXml += Utils.EncodingTools.EncodeForXml(sgAppearance.OkCodeHidden);
                strXml += "</WELLAVEX:param>\n";
                strXml += "\t   <WELLAVEX:param name=\"mergeToolbars\">";
                strXml += Utils.EncodingTools.EncodeForXml(sgAppearance.MergeToolbars);
                strXml += "</WELLAVEX:param>\n";
                strXml += "\t   <WELLAVEX:param name=\"menuInToolbar\">";
                strXml += Utils.EncodingTools.EncodeForXml(sgAppearance.MenuInToolbar);
                strXml += "</WELLAVEX:param>\n";
                strXml += "\t   <WELLAVEX:param name=\"showStatusBar\">";
                strXml += Utils.EncodingTools.EncodeForXml(sgAppearance.ShowStatusBar);
                strXml += "</WELLAVEX:param>\n";
            }
            if ( protInfo.PipeProtocolVersion >= 15 )
            {
                strXml += "\t   <WELLAVEX:param name=\"onlyInplaceGui\">";
                strXml += Utils.EncodingTools.EncodeForXml(sgAppearance.OnlyInplaceGui);
                strXml += "</WELLAVEX:param>\n";
            }
            if ( protInfo.PipeProtocolVersion >= (int)WellavexEnvironment.WellavexProtocolVersion.SgvShowCaption )
            {
                strXml += "\t   <WELLAVEX:param name=\"showCaption\">";
                strXml += Utils.EncodingTools.EncodeForXml(sgAppearance.ShowCaption);
                strXml += "</WELLAVEX:param>\n";
            }
            strXml += "\t </WELLAVEX:params>\n";
            strXml += " </WELLAVEX:Command>\n";
            // Encoding.Unicode gives UTF-16 little-endian without a byte order mark, and the whole
            // buffer is written at once.
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(strXml);
            this.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sealed so that no subclass can change what the constructor's virtual call to Write
        /// reaches; it only forwards to the base.
        /// </summary>
        public sealed override void Write(Byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
