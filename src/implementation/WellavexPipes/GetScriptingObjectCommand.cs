using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when GetScriptingObject is clicked in F1 help.
    /// </summary>
    class GetScriptingObjectCommand : Command
    {
        /// <summary>
        /// The command is only available for GUI >= 720.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Requires product 720 or later and protocol 12 or later together.
            return protInfo.PipeProductVersion >= 720 &&
                   protInfo.PipeProtocolVersion >= 12;
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id</param>
        public GetScriptingObjectCommand(IProtocolInfo protInfo, string id)
        {
            var XMLCmd = "";

            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"GetScriptingObject\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            // The id is the only param sent.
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
