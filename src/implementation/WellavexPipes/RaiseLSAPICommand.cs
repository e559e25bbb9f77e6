/*
 * Builds a RaiseLSAPI XML command that carries a GUI id, an event name and up to sixteen optional
 * positional string arguments. The constructor checks the peer version, then appends id and event.
 * Next it appends one param element for each argument that is not null, keeping the argument's own
 * index in the element name. The finished text is UTF-16 encoded and written through the Command
 * base in a single call. Because the version check is private, callers cannot test support
 * beforehand and must be ready for the constructor to throw.
 */
using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when a classic GUI event happened.
    /// </summary>
    class RaiseLSAPICommand : Command
    {
        /// <summary>
        /// Either condition suffices. Any product above 720 passes whatever the protocol is, for
        /// example 730 with protocol 1. Exactly 720 needs protocol 5 or higher, so 720 with
        /// protocol 4 fails.
        /// </summary>
        private static bool IsSupported(IProtocolInfo protInfo)
        {
            return protInfo.PipeProductVersion > 720 ||
                    (protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 5);
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id.</param>
        /// <param name="eventName">Event name.</param>
        public RaiseLSAPICommand(IProtocolInfo protInfo, string id, string eventName,
            string p0, string p1, string p2, string p3, string p4, string p5, string p6, string p7,
            string p8, string p9, string p10, string p11, string p12, string p13, string p14, string p15)
        {
            var XMLCmd = "";

            // Failing the check throws NotImplementedException before any text is assembled or
            // written.
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"RaiseLSAPI\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            // id and event are written unconditionally, and a null here is handed to EncodeForXml
            // as is.
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"event\">";
            XMLCmd += EncodingTools.EncodeForXml(eventName);
            XMLCmd += "</WELLAVEX:param>\n";

            // A null argument produces no element at all, and the others keep their own names.
            // Passing only p0 and p3 yields elements named p0 and p3, with no p1 or p2 in between,
            // so the receiver must look parameters up by name rather than by position.
            if(p0 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p0\">";
                XMLCmd += EncodingTools.EncodeForXml(p0);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            // Each of the following blocks repeats the same pattern, differing only in the
            // argument and the name written.
            if (p1 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p1\">";
                XMLCmd += EncodingTools.EncodeForXml(p1);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p2 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p2\">";
                XMLCmd += EncodingTools.EncodeForXml(p2);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p3 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p3\">";
                XMLCmd += EncodingTools.EncodeForXml(p3);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p4 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p4\">";
                XMLCmd += EncodingTools.EncodeForXml(p4);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p5 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p5\">";
                XMLCmd += EncodingTools.EncodeForXml(p5);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p6 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p6\">";
                XMLCmd += EncodingTools.EncodeForXml(p6);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p7 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p7\">";
                XMLCmd += EncodingTools.EncodeForXml(p7);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p8 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p8\">";
                XMLCmd += EncodingTools.EncodeForXml(p8);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p9 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p9\">";
                XMLCmd += EncodingTools.EncodeForXml(p9);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            // From p10 onward the names have two digits, which does not change how they are
            // matched, since each name is a complete attribute value.
            if (p10 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p10\">";
                XMLCmd += EncodingTools.EncodeForXml(p10);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p11 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p11\">";
                XMLCmd += EncodingTools.EncodeForXml(p11);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p12 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p12\">";
                XMLCmd += EncodingTools.EncodeForXml(p12);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p13 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p13\">";
                XMLCmd += EncodingTools.EncodeForXml(p13);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            if (p14 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p14\">";
                XMLCmd += EncodingTools.EncodeForXml(p14);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            // p15 is the last slot; there is no way to pass more than sixteen positional
            // arguments.
            if (p15 != null)
            {
                XMLCmd += "\t   <WELLAVEX:param name=\"p15\">";
                XMLCmd += EncodingTools.EncodeForXml(p15);
                XMLCmd += "</WELLAVEX:param>\n";
            }

            // The closing tags are appended even when every argument was null, leaving an id and
            // an event element inside params.
            XMLCmd += "\t </WELLAVEX:params>\n";
            XMLCmd += " </WELLAVEX:Command>\n";

            // Encoding.Unicode gives UTF-16 little-endian bytes, matching the encoding the other
            // commands in this namespace use.
            byte[] data = Encoding.Unicode.GetBytes(XMLCmd);
            Write(data, 0, data.Length);
        }
        /// <summary>
        /// Writes the command and all parameter to the pipe.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            // Write is sealed, so the constructor's call reaches this forwarder and then the
            // Command implementation.
            base.Write(buffer, offset, count);
        }
    }
}
