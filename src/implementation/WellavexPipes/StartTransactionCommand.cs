/*
 * Builds a StartTransaction command with an id, a transaction and its parameter, written as UTF-16
 * XML into the message buffer at construction. One constructor reads the transaction from a
 * WellavexUrl and may add an xappState value. The other takes the transaction as a string and
 * never sends xappState. Both throw NotImplementedException before writing when IsSupported
 * rejects the versions.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.wellavex_com.api;
using System.Windows.Forms;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class StartTransactionCommand : Command
    {
        /// <summary>
        /// At exactly the product threshold, protocol 3 or later is enough; any higher product
        /// version passes regardless of protocol.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            return protInfo.PipeProductVersion > (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_720 ||
                (protInfo.PipeProductVersion == (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_720 && protInfo.PipeProtocolVersion >= 3);
        }

        /// <summary>
        /// The parameter text is passed separately from the URL, so only Transaction and XappState
        /// are taken from wellaVexUrl.
        /// </summary>
        public StartTransactionCommand(IProtocolInfo protInfo, string id, WellavexUrl wellaVexUrl, string transactionParameter)
        {
            string strXml = "";

            if ( !IsSupported(protInfo) ) throw new System.NotImplementedException();

            strXml += g_XMLHeader;
            strXml += " <WELLAVEX:Command name=\"StartTransaction\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            strXml += "\t <WELLAVEX:params>\n";
            strXml += "\t   <WELLAVEX:param name=\"id\">";
            strXml += Utils.EncodingTools.EncodeForXml(id);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"transaction\">";
            strXml += Utils.EncodingTools.EncodeForXml(wellaVexUrl.Transaction);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"parameter\">";
            strXml += Utils.EncodingTools.EncodeForXml(transactionParameter);
            strXml += "</WELLAVEX:param>\n";
            // xappState requires the protocol threshold, the product threshold and a set state. If
            // either version is too low, the state is silently left out rather than rejected.
            if ( protInfo.PipeProtocolVersion >= (int)WellavexEnvironment.WellavexProtocolVersion.Xapp_State && protInfo.PipeProductVersion >= (int)WellavexEnvironment.WellavexProductVersion.SAPGUIPROD_810 )
            {
                if ( wellaVexUrl.XappState.IsSet() )
                {
                    strXml += "\t   <WELLAVEX:param name=\"xappState\">";
                    strXml += Utils.EncodingTools.EncodeForXml(wellaVexUrl.XappState);
                    strXml += "</WELLAVEX:param>\n";
                }
            }
            strXml += "\t </WELLAVEX:params>\n";
            strXml += " </WELLAVEX:Command>\n";
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(strXml);
            this.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the same first three parameters as the URL-based constructor, in the same order,
        /// with no version-dependent extras.
        /// </summary>
        public StartTransactionCommand(IProtocolInfo protInfo, string id, string transaction, string transactionParameter)
        {
            string strXml = "";

            if ( !IsSupported(protInfo) ) throw new System.NotImplementedException();

            strXml += g_XMLHeader;
            strXml += " <WELLAVEX:Command name=\"StartTransaction\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            strXml += "\t <WELLAVEX:params>\n";
            strXml += "\t   <WELLAVEX:param name=\"id\">";
            strXml += Utils.EncodingTools.EncodeForXml(id);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"transaction\">";
            strXml += Utils.EncodingTools.EncodeForXml(transaction);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t   <WELLAVEX:param name=\"parameter\">";
            strXml += Utils.EncodingTools.EncodeForXml(transactionParameter);
            strXml += "</WELLAVEX:param>\n";
            strXml += "\t </WELLAVEX:params>\n";
            strXml += " </WELLAVEX:Command>\n";
            // Encoding.Unicode writes UTF-16 little-endian with no byte order mark.
            Byte[] bytes = System.Text.Encoding.Unicode.GetBytes(strXml);
            this.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sealed because both constructors call Write virtually; it only forwards to the base.
        /// </summary>
        public sealed override void Write(Byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
