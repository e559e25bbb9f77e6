using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when the mainframe window enters or exits the move/size mode.
    /// </summary>
    class MainframeSizeMoveCommand : Command
    {
       /// <summary>
       /// The command is available for GUI > 740, or for 740 with protocol version >= 18.
       /// </summary>
       public static bool IsSupported(IProtocolInfo protInfo)
       {
           // Above 740 any protocol is accepted; at exactly 740, protocol 18 or later is required.
           return protInfo.PipeProductVersion > 740 ||
                   (protInfo.PipeProductVersion == 740 && protInfo.PipeProtocolVersion >= 18);
       }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id of the main window.</param>
        /// <param name="enter">true when entering the move/size mode, false when exiting.</param>
        public MainframeSizeMoveCommand(IProtocolInfo protInfo,
            string id,
            bool enter)
        {
            var XMLCmd = "";

            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"MainFrameSizeMove\"" +
                        " xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";
            // enter is true on entering the move/size mode and false on leaving it, so each mode
            // change sends one command.
            XMLCmd += "\t   <WELLAVEX:param name=\"enter\">";
            XMLCmd += EncodingTools.EncodeForXml(enter);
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
