/*
 * Builds a SendFKey command that names a target id and a list of key codes, and writes it as
 * UTF-16 XML into the message buffer when constructed. Construction throws unless IsSupported
 * accepts the versions.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class SendFKeyCommand : Command
    {
        /// <summary>
        /// True when the product version is above the threshold, or equal to it with protocol 11 or
        /// later.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            return protInfo.PipeProductVersion > (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_720 ||
                (protInfo.PipeProductVersion == (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_720 && protInfo.PipeProtocolVersion >= 11);
        }

        public SendFKeyCommand(IProtocolInfo protInfo, string id, uint[] keycodes)
        {
            string strXml = "";

            if ( !IsSupported(protInfo) ) throw new System.NotImplementedException();

            strXml += g_XMLHeader;
            strXml += " <WELLAVEX:Command name=\"SendFKey\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            strXml += "\t <WELLAVEX:params>\n";
            strXml += "\t   <WELLAVEX:param name=\"id\">";
            strXml += Utils.EncodingTools.EncodeForXml(id);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"noOfKeys\">";
            // keycodes must not be null. An empty array sends noOfKeys 0 and no key entries.
            // Casting each uint to long keeps its full range.
            strXml += Utils.EncodingTools.EncodeForXml((long)keycodes.Length);
            strXml += "</WELLAVEX:param>\n";
            for ( int i = 0; i < keycodes.Length; ++i )
            {
                // Example: codes {13, 27} give noOfKeys 2, then keyCode#0 with 13 and keyCode#1
                // with 27.
                string strIndexS = "#" + i + "\">";
                strXml += "\t   <WELLAVEX:param name=\"keyCode" + strIndexS;
                strXml += Utils.EncodingTools.EncodeForXml((long)keycodes[i]);
                strXml += "</WELLAVEX:param>\n";
            }
            strXml += "\t </WELLAVEX:params>\n";
            strXml += " </WELLAVEX:Command>\n";
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(strXml);
            this.Write(bytes, 0, bytes.Length);
        }

        public sealed override void Write(Byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
