/*
 * Builds and writes a StartSapShortcut command carrying a shortcut path and a parent window
 * handle. The constructor takes no protocol info and makes no version check, so IsSupported has to
 * be checked by the caller beforehand. The message is assembled as text, encoded as UTF-16 and
 * written.
 */
using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class StartSapShortcutCommand : Command
        {
            public StartSapShortcutCommand(string shortcutPath, IntPtr parentHandle)
            {
                string xml = "";
                xml += g_XMLHeader;
                xml += @" <WELLAVEX:Command name=""StartSapShortcut"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
                xml += "\n";

                xml += @"	 <WELLAVEX:params>";
                xml += "\n";

                xml += @"	   <WELLAVEX:param name=""shortcutPath"">"; xml += EncodingTools.EncodeForXml(shortcutPath); xml += "</WELLAVEX:param>";
                xml += "\n";

                // Here the handle param comes last and is named parentHandle. As in the other
                // commands, it is followed by its hex form in an XML comment.
                xml += @"	   <WELLAVEX:param name=""parentHandle"">"; xml += EncodingTools.EncodeForXml(parentHandle); xml += @"</WELLAVEX:param><!-- " + parentHandle.ToString("X") + "-->";
                xml += "\n";

                xml += @"	 </WELLAVEX:params>";
                xml += "\n";

                xml += @" </WELLAVEX:Command>";
                xml += "\n";

                byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
                Write(encodedBuffer, 0, encodedBuffer.Length);

            }

            public static bool IsSupported(IProtocolInfo protInfo)
            {
                // Both product version 740 or later and protocol version 15 or later are needed.
                return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
            }

            sealed public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
            }
        }
     }
}
