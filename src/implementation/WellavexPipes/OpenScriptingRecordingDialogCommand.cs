/*
 * Builds the UTF-16 XML command that asks the frontend to open the scripting recording dialog for
 * one session id.
 */
namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class OpenScriptingRecordingDialogCommand : Command
    {
        public static new bool IsSupported(IProtocolInfo protInfo)
        {
            // Requires product 770 and protocol 25 or later; the constructor itself performs no
            // version check.
            return protInfo.PipeProductVersion >= 770 &&
                protInfo.PipeProtocolVersion >= 25;
        }

        public OpenScriptingRecordingDialogCommand(string sessionId)
        {
            string strXmlParam = "" +
                g_XMLHeader +
                " <WELLAVEX:Command name=\"OpenRecordingDialog\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "\t <WELLAVEX:params>\n" +
                "\t   <WELLAVEX:param name=\"id\">" +
                Utils.EncodingTools.EncodeForXml(sessionId) +
                "</WELLAVEX:param>\n" +
                "\t </WELLAVEX:params>\n" +
                " </WELLAVEX:Command>\n";

            // The header and elements are encoded together, so the bytes match the UTF-16
            // declaration in g_XMLHeader.
            byte[] strXmlBytes = System.Text.Encoding.Unicode.GetBytes(strXmlParam);
            Write(strXmlBytes, 0, strXmlBytes.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
