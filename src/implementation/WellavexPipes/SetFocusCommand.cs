/*
 * Builds a SetFocus XML command that tells the peer which GUI element to focus and how. It carries
 * the GUI id, a numeric focus action, a group-mode flag and the current focus rectangle in screen
 * coordinates. The constructor checks the peer version, appends each value through EncodingTools
 * and writes the UTF-16 bytes through the Command base in one call.
 */
using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using NLog;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Command sent to set the focus.
    /// </summary>
    class SetFocusCommand : Command
    {
        /// <summary>
        /// The command is available for GUI > 720, or for 720 with protocol version >= 4.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo)
        {
            // Either condition suffices: any product above 720, or exactly 720 with protocol 4 or
            // higher. Product 720 with protocol 3 is rejected.
            return protInfo.PipeProductVersion > 720 ||
                    (protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 4);
        }

        /// <summary>
        /// Constructs the command.
        /// </summary>
        /// <param name="protInfo">Protocol info.</param>
        /// <param name="id">GUI id.</param>
        /// <param name="focusAction">Focus action.</param>
        /// <param name="bGroupMode">group mode.</param>
        /// <param name="currentScreenFocusRect">Current focus rectangle in screen coordinates.</param>
        public SetFocusCommand(IProtocolInfo protInfo, string id, FocusAction focusAction, bool bGroupMode,
                                System.Windows.Rect currentScreenFocusRect)
        {
            var XMLCmd = "";

            // An unsupported peer causes an exception before any bytes are produced.
            if (!IsSupported(protInfo))
            {
                throw new NotImplementedException();
            }

            XMLCmd += g_XMLHeader;
            XMLCmd += " <WELLAVEX:Command name=\"SetFocus\"" +
            					" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            XMLCmd += "\t <WELLAVEX:params>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"id\">";
            XMLCmd += EncodingTools.EncodeForXml(id);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"focusAction\">";
            // The enum is cast to uint, so the peer receives the underlying number rather than the
            // member name.
            XMLCmd += EncodingTools.EncodeForXml((uint)focusAction);
            // The trailing XML comment holds the enum's name from its ToString. A value with no
            // named member shows up as its number there.
            XMLCmd += "</WELLAVEX:param> <!--" + focusAction + "-->\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"groupMode\">";
            XMLCmd += EncodingTools.EncodeForXml(bGroupMode);
            XMLCmd += "</WELLAVEX:param>\n";
            // The rectangle goes out as four edges rather than position and size. For a Rect at X
            // 10, Y 20 with width 100 and height 50, the values are rcLeft 10, rcTop 20, rcRight
            // 110 and rcBottom 70.
            XMLCmd += "\t   <WELLAVEX:param name=\"rcLeft\">";
            XMLCmd += EncodingTools.EncodeForXml(currentScreenFocusRect.Left);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"rcTop\">";
            XMLCmd += EncodingTools.EncodeForXml(currentScreenFocusRect.Top);
            XMLCmd += "</WELLAVEX:param>\n";
            // Right and Bottom are derived by Rect from the origin plus width and height, and are
            // not stored separately.
            XMLCmd += "\t   <WELLAVEX:param name=\"rcRight\">";
            XMLCmd += EncodingTools.EncodeForXml(currentScreenFocusRect.Right);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t   <WELLAVEX:param name=\"rcBottom\">";
            XMLCmd += EncodingTools.EncodeForXml(currentScreenFocusRect.Bottom);
            XMLCmd += "</WELLAVEX:param>\n";
            XMLCmd += "\t </WELLAVEX:params>\n";
            XMLCmd += " </WELLAVEX:Command>\n";

            byte[] data = Encoding.Unicode.GetBytes(XMLCmd);
            // The whole command is written in one call, from inside the constructor.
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
