using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent to set the parent window of a backend session.
    /// </summary>
    class ParentForBackendSessionCommand : Command
    {
        /// <summary>
        /// The command is only available for GUI >= 740.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Requires product 740 or later and protocol 15 or later.
            return protInfo.PipeProductVersion >= 740 &&
                   protInfo.PipeProtocolVersion >= 15;

        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="index">Index of the backend session.</param>
        /// <param name="parentHandle">Handle of the parent window.</param>
        public ParentForBackendSessionCommand(int index,
                                              IntPtr parentHandle)
        {
            // The constructor takes no protocol info and does not call IsSupported, so callers
            // must check support before creating it.
            var XMLCmd = "";

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"ParentForBackendSession\"" +
                        " xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"index\">";
            XMLCmd += EncodingTools.EncodeForXml(index);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"hwndParentWindow\">";
            // The handle is written in full as a value, then repeated in hexadecimal as an XML
            // comment on the same line.
            XMLCmd += EncodingTools.EncodeForXml(parentHandle);
            XMLCmd += "</WELLAVEX:param>" +        // intentionally no new line
                     "<!-- " + parentHandle.ToString("X") + "-->\n";                    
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
