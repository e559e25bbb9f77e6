/*
 * Builds a StartOKCode command that carries an id and an ok code, written as UTF-16 XML into the
 * message buffer when constructed. Construction throws NotImplementedException before writing
 * anything when IsSupported rejects the versions.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class StartOkCodeCommand : Command
    {
        /// <summary>
        /// Accepts any product version above the threshold. At exactly the threshold, protocol 7 or
        /// later is required, compared with 11 for SendFKey and 3 for StartTransaction.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            return protInfo.PipeProductVersion > (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_720 ||
                (protInfo.PipeProductVersion == (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_720 && protInfo.PipeProtocolVersion >= 7);
        }

        public StartOkCodeCommand(IProtocolInfo protInfo, string id, string okcode)
        {
            string strXml = "";

            if ( !IsSupported(protInfo) ) throw new System.NotImplementedException();

            strXml += g_XMLHeader;
            strXml += " <WELLAVEX:Command name=\"StartOKCode\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            strXml += "\t <WELLAVEX:params>\n";
            strXml += "\t   <WELLAVEX:param name=\"id\">";
            strXml += Utils.EncodingTools.EncodeForXml(id);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"okcode\">";
            strXml += Utils.EncodingTools.EncodeForXml(okcode);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t </WELLAVEX:params>\n";
            strXml += " </WELLAVEX:Command>\n";
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(strXml);
            this.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sealed so that the constructor's call to Write always reaches the base.
        /// </summary>
        public sealed override void Write(Byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
