using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent to stop the running transaction.
    /// </summary>
    class StopTransactionCommand:Command
    {
        /// <summary>
        /// The command is only available for GUI >= 720.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Requires product 720 or later and protocol 14 or later, the same gate as
            // NewSessionCommand.
            return protInfo.PipeProductVersion >= 720 &&
                   protInfo.PipeProtocolVersion >= 14;
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id.</param>
        public StopTransactionCommand(IProtocolInfo protInfo, string id)
        {
            var XMLCmd = "";

            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"StopTransaction\"" +
                          " xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            // Only the GUI id is sent to name the session whose transaction is stopped.
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t </WELLAVEX:params>\n";
            XMLCmd += " </WELLAVEX:Command>\n";
            
            byte[] data = Encoding.Unicode.GetBytes(XMLCmd);
            Write(data, 0, data.Length);
        }
       /// <summary>
        /// Writes the command and all parameter to the pipe.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
