using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when a session window is closed.
    /// </summary>
    class DestroySessionCommand : Command
    {
        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="sessionId">GUI id of the main window.</param>
        public DestroySessionCommand (string sessionId)
        {
            // No version check here; this command is built for any connected GUI.
            var XMLCmd = "";
            
            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"DestroySession\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            // Only the session id is sent; the GUI uses it to identify which session window
            // closed.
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
