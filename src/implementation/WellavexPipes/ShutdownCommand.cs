/*
 * Builds the Shutdown command, carrying the given reason as its comment parameter, and writes it
 * as UTF-16 XML into the message buffer; it performs no version check.
 */
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using System;
using System.Text;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class ShutdownCommand : Command
    {
        public ShutdownCommand(string reason)
        {
            string strXml = "";

            strXml += g_XMLHeader;
            strXml += " <WELLAVEX:Command name=\"Shutdown\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            strXml += "\t <WELLAVEX:params>\n";
            strXml += "\t   <WELLAVEX:param name=\"comment\">";
            strXml += Utils.EncodingTools.EncodeForXml(reason);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t </WELLAVEX:params>\n";
            strXml += " </WELLAVEX:Command>\n";
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(strXml);
            this.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sealed because the constructor calls Write and must reach the base implementation.
        /// </summary>
        public sealed override void Write(Byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
