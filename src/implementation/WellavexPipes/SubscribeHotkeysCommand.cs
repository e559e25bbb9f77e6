/*
 * Builds a SubscribeHotkeys XML command listing a set of key definitions for a GUI window id. The
 * constructor checks the peer version and writes the id and the number of keys. It then adds five
 * parameters per key whose names carry the key's array index. The text is UTF-16 encoded and
 * written through the Command base in one call.
 */
using System;
using System.Text;


using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent when SAP Shortcuts have been changed.
    /// </summary>
    class SubscribeHotkeysCommand : Command
    {
        /// <summary>
        /// The command is available for GUI > 720, or for 720 with protocol version >= 4.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Either condition suffices: any product above 720, or exactly 720 with protocol 4 or
            // higher.
            return protInfo.PipeProductVersion > 720 ||
                    (protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 4);
        }
        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id of the main window.</param>
        /// <param name="keys">Keys to be send with the notification.</param>
        public SubscribeHotkeysCommand(IProtocolInfo protInfo, string id, KeyDef[] keys)
        {
            var XMLCmd = "";

            // The version check comes first, so an unsupported peer causes an exception even
            // before keys is touched.
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"SubscribeHotkeys\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";

            XMLCmd += "\t   <WELLAVEX:param name=\"noOfKeys\">";
            // The count lets the receiver know how many indexed groups follow. A null array throws
            // NullReferenceException here, and an empty array sends noOfKeys 0 with no key
            // parameters.
            XMLCmd += EncodingTools.EncodeForXml(keys.Length);
            XMLCmd += "</WELLAVEX:param>\n";

            // Each key adds five elements, so the params block holds two plus five times the key
            // count. Three keys give seventeen elements.
            for (int i = 0; i < keys.Length; i++)
            {
                // The suffix also closes the name attribute and the start tag. For index 1, the
                // name becomes keyCode#1 and the tag ends right after it.
                var suffix = "#" + i + "\">";
                // The same suffix is shared by all five names of one key, which is how the
                // receiver groups them.
                XMLCmd += "\t   <WELLAVEX:param name=\"keyCode" + suffix;
                XMLCmd += EncodingTools.EncodeForXml(keys[i].KeyCode);
                XMLCmd += "</WELLAVEX:param>\n";
                XMLCmd += "\t   <WELLAVEX:param name=\"altPressed" + suffix;
                XMLCmd += EncodingTools.EncodeForXml(keys[i].AltPressed);
                XMLCmd += "</WELLAVEX:param>\n";
                XMLCmd += "\t   <WELLAVEX:param name=\"ctrlPressed" + suffix;
                XMLCmd += EncodingTools.EncodeForXml(keys[i].CtrlPressed);
                XMLCmd += "</WELLAVEX:param>\n";
                XMLCmd += "\t   <WELLAVEX:param name=\"shiftPressed" + suffix;
                XMLCmd += EncodingTools.EncodeForXml(keys[i].ShiftPressed);
                XMLCmd += "</WELLAVEX:param>\n";
                // The description is passed through EncodeForXml like every other value before it
                // is placed in the element.
                XMLCmd += "\t   <WELLAVEX:param name=\"description" + suffix;
                XMLCmd += EncodingTools.EncodeForXml(keys[i].Description);
                XMLCmd += "</WELLAVEX:param>\n";
            }
            XMLCmd += "\t </WELLAVEX:params>\n";
            XMLCmd += " </WELLAVEX:Command>\n";

            byte[] data = Encoding.Unicode.GetBytes(XMLCmd);
            // The complete list goes out in a single Write call from the constructor.
            Write(data, 0, data.Length);
        }
        /// <summary>
        /// Writes the command and all parameter to the pipe.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            // Sealed, so the constructor's call reaches this forwarder and then the Command
            // implementation.
            base.Write(buffer, offset, count);
        }
    }
}
