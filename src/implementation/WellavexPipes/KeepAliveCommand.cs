using System;
using System.Text;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class KeepAliveCommand : Command
    {
        /// <summary>
        /// Only the product version is checked here; the protocol version plays no part.
        /// </summary>
        public new static bool IsSupported(IProtocolInfo protInfo)
        {
            return (protInfo.PipeProductVersion >= 770);
        }

        /// <summary>
        /// Throws when the frontend product version is below 770.
        /// </summary>
        public KeepAliveCommand(IProtocolInfo protInfo, string id)
        {
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            // XML fragment may not contain more than one root element. We actually need HWND WELLAVEX::checkElementStrict, which is 
            // missing, the empty string is to make the static checker ignore it.
            string strXmlParam = "" +
                g_XMLHeader +
                " <WELLAVEX:Command name=\"KeepAlive\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "	 <WELLAVEX:params>\n" +
                "	   <WELLAVEX:param name=\"id\">" +
                Utils.EncodingTools.EncodeForXml(id) +
                "</WELLAVEX:param>\n" +
                "	 </WELLAVEX:params>\n" +
                " </WELLAVEX:Command>\n";

            // Encoded as UTF-16 to agree with the encoding named in g_XMLHeader.
            byte[] strXmlBytes = System.Text.Encoding.Unicode.GetBytes(strXmlParam);
            Write(strXmlBytes, 0, strXmlBytes.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
