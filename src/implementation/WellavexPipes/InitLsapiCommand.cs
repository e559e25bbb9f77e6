using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent during LSAPI initialization.
    /// </summary>
    class InitLsapiCommand : Command
    {
        /// <summary>
        /// The command is only available for GUI >= 750.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // At exactly 750, protocol 22 or later is needed; any product above 750 is accepted
            // regardless of protocol.
            return protInfo.PipeProductVersion > 750 ||
                   (protInfo.PipeProductVersion == 750 && protInfo.PipeProtocolVersion >= 22);
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="version">LSAPI version.</param>
        /// <param name="features">LSAPI features.</param>
        /// <param name="connectionType">LSAPI connection type.</param>
        /// <param name="loginUrl">ICF url to be used for login.</param>
        public InitLsapiCommand(IProtocolInfo protInfo, int version, string features, int connectionType, string loginUrl)
        {
            var XMLCmd = "";

            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"InitLSAPI\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            // Version and connection type are integers; features and the login URL are strings,
            // XML-encoded like the rest.
            XMLCmd += "\t   <WELLAVEX:param name=\"LSAPIVersion\">";
            XMLCmd += EncodingTools.EncodeForXml(version);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"LSAPIFeatures\">";
            XMLCmd += EncodingTools.EncodeForXml(features);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"LSAPIConnectionType\">";
            XMLCmd += EncodingTools.EncodeForXml(connectionType);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"LSAPILoginUrl\">";
            XMLCmd += EncodingTools.EncodeForXml(loginUrl);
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
