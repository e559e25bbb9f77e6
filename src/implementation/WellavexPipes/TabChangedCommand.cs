using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using System.Text;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command to indicate that the tab has changed(for chrome focus work around).
    /// </summary>
    class TabChangedCommand : Command
    {
        /// <summary>
        /// The command is only available for GUI >= 740.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Requires product 740 or later and protocol 15 or later, the same gate as
            // ParentForBackendSessionCommand.
            return protInfo.PipeProductVersion >= 740 &&
                   protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="sessionIdToHide">Session id to hide.</param>
        /// <param name="sessionIdToShow">Session id to show.</param>
        public TabChangedCommand(string sessionIdToHide,
                                 string sessionIdToShow)
        {
            // No version check here either; the caller is expected to call IsSupported first.
            var XMLCmd = "";

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"TabChanged\"" +
                        " xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            // Both ids go in one command, so hiding one session and showing the other reach the
            // GUI as a single message.
            XMLCmd += "\t   <WELLAVEX:param name=\"sessionIdToHide\">";
            XMLCmd += EncodingTools.EncodeForXml(sessionIdToHide);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"sessionIdToShow\">";
            XMLCmd += EncodingTools.EncodeForXml(sessionIdToShow);
            XMLCmd +=             "</WELLAVEX:param>\n";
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
