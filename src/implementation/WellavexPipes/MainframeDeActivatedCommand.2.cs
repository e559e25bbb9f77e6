using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when the mainframe window has been activated or deactivated.
    /// </summary>
    class MainframeDeActivatedCommand : Command
    {
        /// <summary>
        /// The command is available for GUI > 720, or for 720 with protocol version >= 4.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Any product above 720 qualifies regardless of protocol; at exactly 720, protocol 4
            // or later is needed, and anything below 720 is rejected.
            return protInfo.PipeProductVersion > 720 ||
            		(protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 4);
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id of the main window.</param>
        /// <param name="activated">true when the mainframe is being activated.</param>
        /// <param name="restoreFocus">focus will be restored after popup window activation if set to true.</param>
        public MainframeDeActivatedCommand(IProtocolInfo protInfo,
            string id,
            bool activated,
            bool restoreFocus)
        {
            var XMLCmd = "";

            // Only available for Protocol Version 4
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            // The command name itself carries the state: MainFrameIsActive or MainFrameIsInactive,
            // with no separate flag param.
            XMLCmd += " <WELLAVEX:Command name=\"" + (activated ? "MainFrameIsActive" : "MainFrameIsInactive") +
                    "\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";

            // restoreFocus is sent only on activation; on deactivation the argument is ignored.
            if (activated)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"restoreFocus\">";
                XMLCmd += EncodingTools.EncodeForXml(restoreFocus);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            			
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
