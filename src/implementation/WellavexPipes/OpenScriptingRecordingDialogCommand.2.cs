/*
 * Builds and writes an OpenRecordingDialog command naming a session by its id. Unlike most
 * commands here, the constructor takes no protocol info and does not call IsSupported, so any
 * version check is up to the caller.
 */
using System.Text;

using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    namespace WellavexPipes

    {
        class OpenScriptingRecordingDialogCommand : Command

        {
            public OpenScriptingRecordingDialogCommand(string sessionId)

            {
                string xml = ""; xml += g_XMLHeader;
                // The command name in the XML is OpenRecordingDialog, which differs from the class
                // name.
                xml += @" <WELLAVEX:Command name=""OpenRecordingDialog"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
                xml += "\n";

                xml += @"	 <WELLAVEX:params>"; xml += "\n";

                // The session id is the only parameter and is encoded like any other string.
                xml += @"	   <WELLAVEX:param name=""id"">"; xml += EncodingTools.EncodeForXml(sessionId); xml += "</WELLAVEX:param>";
                xml += "\n";

                xml += @"	 </WELLAVEX:params>"; xml += "\n";

                xml += @" </WELLAVEX:Command>"; xml += "\n";

                byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
                Write(encodedBuffer, 0, encodedBuffer.Length);

            }




            public static bool IsSupported(IProtocolInfo protInfo)

            {
                // Requires product version 0x302 (770) or later and protocol version 25 or later,
                // a higher protocol version than the other commands here require.
                return protInfo.PipeProductVersion >= 0x302 /*7.70+*/ && protInfo.PipeProtocolVersion >= 25;
            }

            sealed public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
            }
        }
    }
}
