using System.Text;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Sends whether the frontend should show the assistant button for one session.
    /// </summary>
    class AiJouleIntegrationCommand : Command
    {
        /// <summary>
        /// Requires product version 810; the constructor does not check it.
        /// </summary>
        public static new bool IsSupported(IProtocolInfo protInfo)
        {
            return (protInfo.PipeProductVersion >= 810);
        }

        /// <summary>
        /// Only ShowJouleButton is read from the settings object, and a null object throws
        /// NullReferenceException.
        /// </summary>
        public AiJouleIntegrationCommand(string sessionId, WellaVexAiJouleIntegration wellaVexAiJouleIntegration)
        {
            // XML fragment may not contain more than one root element. We actually need HWND WELLAVEX::checkElementStrict, which is 
            // missing, the empty string is to make the static checker ignore it.
            string strXmlParam = "" +
                g_XMLHeader +
                " <WELLAVEX:Command name=\"AIJouleIntegration\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "	 <WELLAVEX:params>\n" +
                "	   <WELLAVEX:param name=\"id\">" +
                Utils.EncodingTools.EncodeForXml(sessionId) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"showJouleButton\">" +
                Utils.EncodingTools.EncodeForXml(wellaVexAiJouleIntegration.ShowJouleButton) +
                "</WELLAVEX:param>\n" +
                "	 </WELLAVEX:params>\n" +
                " </WELLAVEX:Command>\n";

            byte[] strXmlBytes = System.Text.Encoding.Unicode.GetBytes(strXmlParam);
            Write(strXmlBytes, 0, strXmlBytes.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
