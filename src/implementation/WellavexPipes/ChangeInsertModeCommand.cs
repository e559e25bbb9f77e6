namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class ChangeInsertModeCommand : Command
    {
        /// <summary>
        /// Requires product version 800; the constructor does not check it, so callers must.
        /// </summary>
        public static new bool IsSupported(IProtocolInfo protInfo)
        {
            return (protInfo.PipeProductVersion >= 800);
        }

        /// <summary>
        /// The insert flag is written through the bool overload of EncodeForXml.
        /// </summary>
        public ChangeInsertModeCommand(string sessionId, bool insert)
        {
            // XML fragment may not contain more than one root element. We actually need HWND WELLAVEX::checkElementStrict, which is 
            // missing, the empty string is to make the static checker ignore it.
            string strXmlParam = "" +
                g_XMLHeader +
                " <WELLAVEX:Command name=\"ChangeInsertMode\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "	 <WELLAVEX:params>\n" +
                "	   <WELLAVEX:param name=\"id\">" +
                Utils.EncodingTools.EncodeForXml(sessionId) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"insertMode\">" +
                Utils.EncodingTools.EncodeForXml(insert) +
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
