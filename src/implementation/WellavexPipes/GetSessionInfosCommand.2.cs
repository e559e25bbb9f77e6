using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when GetSessionInfos is requested with the session id.
    /// </summary>
    class GetSessionInfosCommand : Command
    {
        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="sessionId">Session id of the GUI.</param>
        public GetSessionInfosCommand (string sessionId)
        {
            // No version check; the message is built and written for any protocol version.
            var XMLCmd = "";
            
            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"GetSessionInfos\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            // The id is XML-encoded so characters such as ampersand or angle brackets cannot break
            // the message.
            XMLCmd += EncodingTools.EncodeForXml(sessionId);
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
