/*
 * Builds the XML command messages for GUI-related actions on the wellavex pipe: focus, hotkeys,
 * LSAPI events and initialization, scripting objects, stopping transactions, parenting backend
 * sessions, tab switching, starting shortcuts, and system landscape entries. Each class derives
 * from Command, offers a static IsSupported test on the pipe's product and protocol versions, and
 * does all its work in the constructor. The constructor joins a header, a Command element whose
 * name attribute names the operation, and a params list of named param elements whose values pass
 * through EncodingTools.EncodeForXml. The text is then converted to UTF-16 little-endian bytes and
 * handed to a sealed Write override that forwards them to Command. Most constructors that receive
 * protocol info throw NotImplementedException when IsSupported fails, so a caller can test
 * IsSupported first to avoid the exception.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Forms;

using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.settings;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes {
    // This command is used to set the focus to specific element and request a callback for the focus rect to be placed around the control.
    internal class SetFocusCommand : Command {
        /// <summary>
        /// True for any product version above 720, or for exactly 720 with protocol 4 or later; for
        /// example 720/3 gives false, 720/4 gives true, and 730 with any protocol gives true.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion > 720 || (protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 4);
        }

        /// <summary>
        /// Builds a SetFocus message with the element id, the focus action, the group mode flag and
        /// the four edges of the current focus rectangle, then writes it. The version check comes
        /// before any text is built, so on an unsupported pipe nothing is written and the caller
        /// gets NotImplementedException.
        /// </summary>
        public SetFocusCommand(IProtocolInfo protInfo, String id, FocusAction focusAction, bool bGroupMode, Rect currentScreenFocusRect) {
            // The message is assembled by repeated concatenation into one string and converted to
            // bytes only once, at the end.
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            // g_XMLHeader comes from Command and opens every message, ahead of the Command element
            // that names the operation.
            xml = xml + g_XMLHeader;

            // The WELLAVEX prefix is bound to the same namespace URI in every command in this
            // file, so messages differ only in the name attribute and in their params.
            xml = xml + " <WELLAVEX:Command name=\"SetFocus\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"id\">";
            // Every value, whatever its type, goes through an EncodeForXml overload before it is
            // placed between the param tags.
            xml = xml + EncodingTools.EncodeForXml(id);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"focusAction\">";
            // The enum is sent as its unsigned numeric value; Convert.ToUInt32 throws
            // OverflowException for a member whose underlying value is negative.
            xml = xml + EncodingTools.EncodeForXml(Convert.ToUInt32(focusAction));
            // After the numeric value, an XML comment carries the enum member's name, so a reader
            // of the raw message can see which action the number stands for.
            xml = xml + "</WELLAVEX:param> "; xml = xml + "<!--" + focusAction.ToString() + "-->"; xml = xml + "\n";
            xml = xml + "\t   <WELLAVEX:param name=\"groupMode\">";
            xml = xml + EncodingTools.EncodeForXml(bGroupMode);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"rcLeft\">";
            // Left and Top are the rectangle's own coordinates, while WPF derives Right and Bottom
            // as X plus Width and Y plus Height; a rect at (10,20) sized 100 by 50 sends 10, 20,
            // 110 and 70.
            xml = xml + EncodingTools.EncodeForXml(currentScreenFocusRect.Left);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"rcTop\">";
            xml = xml + EncodingTools.EncodeForXml(currentScreenFocusRect.Top);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"rcRight\">";
            xml = xml + EncodingTools.EncodeForXml(currentScreenFocusRect.Right);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"rcBottom\">";
            xml = xml + EncodingTools.EncodeForXml(currentScreenFocusRect.Bottom);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            // Encoding.Unicode gives UTF-16 little-endian, two bytes per code unit, and GetBytes
            // adds no byte order mark, so a 300-character message becomes 600 bytes.
            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            // Write is virtual but sealed in this class, so this call from the constructor always
            // runs the override shown below, which forwards to Command.Write.
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        /// <summary>
        /// Sealed so that no subclass can change what the constructor's Write call does; the
        /// buffer, offset and count are passed through to the base unchanged.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Registers hotkeys for an element. Each KeyDef becomes a group of five params whose names
    /// carry the key's index.
    /// </summary>
    internal class SubscribeHotkeysCommand : Command {
        /// <summary>
        /// Same gate as SetFocusCommand: a product above 720, or 720 with protocol 4 or later.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion > 720 || (protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 4);
        }

        /// <summary>
        /// Writes the id, the key count, and then for each key its code, three modifier flags and a
        /// description. A null keys array fails at keys.Length with NullReferenceException before
        /// anything is written; an empty array sends noOfKeys 0 and no per-key params.
        /// </summary>
        public SubscribeHotkeysCommand(IProtocolInfo protInfo, String id, KeyDef[] keys) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;
            xml = xml + " <WELLAVEX:Command name=\"SubscribeHotkeys\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"id\">";
            xml = xml + EncodingTools.EncodeForXml(id);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"noOfKeys\">";
            // The count is taken from the same array the loop walks, so noOfKeys always equals the
            // number of numbered groups that follow.
            xml = xml + EncodingTools.EncodeForXml(keys.Length);
            xml = xml + "</WELLAVEX:param>\n";
            for (int i = 0; i < keys.Length; i++) {
                // The suffix closes both the name attribute and the opening tag, so for i = 2 the
                // first param of the group gets name="keyCode#2". Numbering starts at 0, so three
                // keys give #0 to #2 and seventeen params in all, counting id and noOfKeys.
                String keyNumberAttribute = "#" + i + "\">";

                xml = xml + "\t   <WELLAVEX:param name=\"keyCode" + keyNumberAttribute;
                xml = xml + EncodingTools.EncodeForXml(keys[i].KeyCode);
                xml = xml + "</WELLAVEX:param>\n";

                // The three modifier flags are booleans encoded one per param, in the fixed order
                // alt, ctrl, shift.
                xml = xml + "\t   <WELLAVEX:param name=\"altPressed" + keyNumberAttribute;
                xml = xml + EncodingTools.EncodeForXml(keys[i].AltPressed);
                xml = xml + "</WELLAVEX:param>\n";

                xml = xml + "\t   <WELLAVEX:param name=\"ctrlPressed" + keyNumberAttribute;
                xml = xml + EncodingTools.EncodeForXml(keys[i].CtrlPressed);
                xml = xml + "</WELLAVEX:param>\n";

                xml = xml + "\t   <WELLAVEX:param name=\"shiftPressed" + keyNumberAttribute;
                xml = xml + EncodingTools.EncodeForXml(keys[i].ShiftPressed);
                xml = xml + "</WELLAVEX:param>\n";

                // The description is free text and is encoded like every other value before it
                // goes between the tags.
                xml = xml + "\t   <WELLAVEX:param name=\"description" + keyNumberAttribute;
                xml = xml + EncodingTools.EncodeForXml(keys[i].Description);
                xml = xml + "</WELLAVEX:param>\n";
            }

            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Raises a named LSAPI event for an element, with up to sixteen optional string arguments, p0
    /// to p15.
    /// </summary>
    internal class RaiseLSAPICommand : Command {
        /// <summary>
        /// Requires a product above 720, or 720 with protocol 5 or later, one step higher than the
        /// focus and hotkey commands, so 720/4 gives false here. It is not public, so only the
        /// constructor uses it.
        /// </summary>
        static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion > 720 || (protInfo.PipeProductVersion == 720 && protInfo.PipeProtocolVersion >= 5);
        }

        /// <summary>
        /// Always sends id and event. Each of p0 to p15 is sent only when it is not null; an empty
        /// string is not null and is sent as an empty param.
        /// </summary>
        public RaiseLSAPICommand(
          IProtocolInfo protInfo, string id, string eventName, string p0, string p1,
          string p2, string p3, string p4, string p5, string p6, string p7, string p8, string p9, string p10,
          string p11, string p12, string p13, string p14, string p15
        ) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"RaiseLSAPI\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"id\">";
            xml = xml + EncodingTools.EncodeForXml(id);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"event\">";
            xml = xml + EncodingTools.EncodeForXml(eventName);
            xml = xml + "</WELLAVEX:param>\n";
            // Skipped arguments are not renumbered: with only p0 and p3 set, the message holds
            // params named p0 and p3 and nothing for p1 or p2, so every value keeps its position.
            if (p0 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p0\">";
                xml = xml + EncodingTools.EncodeForXml(p0);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p1 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p1\">";
                xml = xml + EncodingTools.EncodeForXml(p1);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p2 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p2\">";
                xml = xml + EncodingTools.EncodeForXml(p2);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p3 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p3\">";
                xml = xml + EncodingTools.EncodeForXml(p3);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p4 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p4\">";
                xml = xml + EncodingTools.EncodeForXml(p4);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p5 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p5\">";
                xml = xml + EncodingTools.EncodeForXml(p5);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p6 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p6\">";
                xml = xml + EncodingTools.EncodeForXml(p6);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p7 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p7\">";
                xml = xml + EncodingTools.EncodeForXml(p7);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p8 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p8\">";
                xml = xml + EncodingTools.EncodeForXml(p8);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p9 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p9\">";
                xml = xml + EncodingTools.EncodeForXml(p9);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p10 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p10\">";
                xml = xml + EncodingTools.EncodeForXml(p10);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p11 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p11\">";
                xml = xml + EncodingTools.EncodeForXml(p11);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p12 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p12\">";
                xml = xml + EncodingTools.EncodeForXml(p12);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p13 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p13\">";
                xml = xml + EncodingTools.EncodeForXml(p13);
                xml = xml + "</WELLAVEX:param>\n";
            }
            if (p14 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p14\">";
                xml = xml + EncodingTools.EncodeForXml(p14);
                xml = xml + "</WELLAVEX:param>\n";
            }
            // p15 is the last slot; an event with more arguments has no place for them in this
            // message.
            if (p15 != null) {
                xml = xml + "\t   <WELLAVEX:param name=\"p15\">";
                xml = xml + EncodingTools.EncodeForXml(p15);
                xml = xml + "</WELLAVEX:param>\n";
            }
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            // Same conversion as the other commands: UTF-16 bytes whose count is twice the string
            // length.
            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // Initialize LSAPI
    // This command must be sent first to the pipe in LSAPI mode otherwise all subsequent commands will fail
    internal class InitLsapiCommand : Command {
        /// <summary>
        /// A product above 750, or exactly 750 with protocol 22 or later; product 740 fails
        /// whatever its protocol, and 750/21 fails too.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion > 750 || (protInfo.PipeProductVersion == 750 && protInfo.PipeProtocolVersion >= 22);
        }

        /// <summary>
        /// Sends the LSAPI version, the feature string, the connection type and the login URL as
        /// four params in that fixed order. Integers and strings use the matching EncodeForXml
        /// overloads, and a failed version check throws before anything is written.
        /// </summary>
        public InitLsapiCommand(IProtocolInfo protInfo, Int32 version, string features, Int32 connectionType, String loginUrl) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"InitLSAPI\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"LSAPIVersion\">";
            xml = xml + EncodingTools.EncodeForXml(version);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"LSAPIFeatures\">";
            xml = xml + EncodingTools.EncodeForXml(features);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"LSAPIConnectionType\">";
            xml = xml + EncodingTools.EncodeForXml(connectionType);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"LSAPILoginUrl\">";
            xml = xml + EncodingTools.EncodeForXml(loginUrl);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used to get scripting object
    internal class GetScriptingObjectCommand : Command {
        /// <summary>
        /// Each number must reach its own minimum: product 720 or later and protocol 12 or later.
        /// Unlike the gates above, a higher product does not make up for a lower protocol, so 740
        /// with protocol 5 gives false.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 720 && protInfo.PipeProtocolVersion >= 12;
        }

        /// <summary>
        /// Sends only the element id in a single param; nothing in this class reads a reply.
        /// </summary>
        public GetScriptingObjectCommand(IProtocolInfo protInfo, string id) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"GetScriptingObject\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"id\">";
            xml = xml + EncodingTools.EncodeForXml(id);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used to stop active transactions and sessions
    internal class StopTransactionCommand : Command {
        /// <summary>
        /// Product 720 or later and protocol 14 or later, both required, so 720/13 gives false.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 720 && protInfo.PipeProtocolVersion >= 14;
        }

        /// <summary>
        /// Carries the id in one param and writes it at once; a failed version check throws before
        /// any text is built.
        /// </summary>
        public StopTransactionCommand(IProtocolInfo protInfo, string id) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"StopTransaction\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"id\">";
            xml = xml + EncodingTools.EncodeForXml(id);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used on multidisplay to parent or undock a backend session to a specified window.
    internal class ParentForBackendSessionCommand : Command {
        /// <summary>
        /// Product 740 or later and protocol 15 or later. The constructor below takes no protocol
        /// info, so this test stands apart from construction and is the only version gate the class
        /// has.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Builds the message from the backend session index and the window handle. IsSupported is
        /// not called here, so the message is built and written for any pipe.
        /// </summary>
        public ParentForBackendSessionCommand(int index, IntPtr parentHandle) {
            String xml = "";
            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"ParentForBackendSession\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"index\">";
            xml = xml + EncodingTools.EncodeForXml(index);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"hwndParentWindow\">";
            // The handle's value goes through EncodeForXml, and its hexadecimal form follows in an
            // XML comment for readability; a handle of 255 adds <!-- FF-->.
            xml = xml + EncodingTools.EncodeForXml(parentHandle);
            xml = xml + "</WELLAVEX:param>"; xml = xml + "<!-- " + parentHandle.ToString("X") + "-->"; xml = xml + "\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        /// <summary>
        /// Sealed and forwarding to Command.Write, like the other commands, so the constructor's
        /// call cannot be redirected.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used to rearange backend sessions when the visible one is closed
    internal class TabChangedCommand : Command {
        /// <summary>
        /// Same 740/15 gate as ParentForBackendSessionCommand. It is likewise separate from the
        /// constructor, which takes no protocol info.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Names the session to hide and the session to show as two params, in that order; both
        /// strings are encoded and nothing else is sent.
        /// </summary>
        public TabChangedCommand(string sessionIdToHide, string sessionIdToShow) {
            String xml = "";
            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"TabChanged\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"sessionIdToHide\">";
            xml = xml + EncodingTools.EncodeForXml(sessionIdToHide);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"sessionIdToShow\">";
            xml = xml + EncodingTools.EncodeForXml(sessionIdToShow);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used to start a backend session based on a shortcut
    internal class StartSapShortcutCommand : Command {
        /// <summary>
        /// Same 740/15 gate. The constructor takes protocol info but uses it only to choose
        /// optional params, never to throw.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Sends the shortcut path and parent window handle, always sends noSplashScreen as true
        /// together with the caption flag, and adds up to two more params depending on the pipe's
        /// versions.
        /// </summary>
        public StartSapShortcutCommand(
            IProtocolInfo protInfo, string shortcutPath, IntPtr parentHandle,
            WellavexEnvironment.WellavexAppearance sgAppearance, AccSettings accSettings, int userActivityNotifyInterval
        ) {
            String xml = "";
            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"StartSapShortcut\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";
            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"shortcutPath\">";
            xml = xml + EncodingTools.EncodeForXml(shortcutPath);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"parentHandle\">";
            xml = xml + EncodingTools.EncodeForXml(parentHandle);
            xml = xml + "</WELLAVEX:param>"; xml = xml + "<!-- " + parentHandle.ToString("X") + "-->"; xml = xml + "\n";
            // we always set the "no splash screen" flag on initial logon as so we keep the logon using launchpad smooth
            xml = xml + "\t   <WELLAVEX:param name=\"noSplashScreen\">";
            // The true here is a constant, not a parameter, so every StartSapShortcut message
            // carries noSplashScreen true.
            xml = xml + EncodingTools.EncodeForXml(true);
            xml = xml + "</WELLAVEX:param>\n";
            // this one affects the login screen only
            xml = xml + "\t   <WELLAVEX:param name=\"showCaption\">";
            xml = xml + EncodingTools.EncodeForXml(sgAppearance.ShowCaption);
            xml = xml + "</WELLAVEX:param>\n";
            // Branding needs protocol 24 or later and product 760 or later, and is left out when
            // KeepGuiTheme is On. For example, 760 with protocol 24 and KeepGuiTheme not On sends
            // the branding image path, while 750 with protocol 24 does not.
            if (protInfo.PipeProtocolVersion >= 24) {
                if ((protInfo.PipeProductVersion >= 760) && (sgAppearance.KeepGuiTheme != TriStateMode.On)) {
                    xml = xml + "\t   <WELLAVEX:param name=\"brandingImageFilePath\">";
                    // accSettings is read only in this branch, so it matters only when the
                    // branding param is sent.
                    xml = xml + EncodingTools.EncodeForXml(accSettings.BrandingImageFileLocation);
                    xml = xml + "</WELLAVEX:param>\n";
                }
            }

            // Depends on the protocol alone: protocol 25 adds userActivityNotifyInterval whatever
            // the product, so 740/25 sends the interval but no branding path.
            if (protInfo.PipeProtocolVersion >= 25) {
                xml = xml + "\t   <WELLAVEX:param name=\"userActivityNotifyInterval\">";
                xml = xml + EncodingTools.EncodeForXml(userActivityNotifyInterval);
                xml = xml + "</WELLAVEX:param>\n";
            }

            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Asks for a new system connection entry in the landscape, with every field taken from one
    /// CreateConnectionEntryParams value.
    /// </summary>
    internal class CreateConnectionEntryCommand : Command {
        /// <summary>
        /// Same 740/15 gate as above; here the constructor enforces it by throwing.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Writes eleven params in a fixed order: parent window, workspace node, language, the two
        /// landscape files, startInitial, userDefined, then system id, message server, port and
        /// router. None is optional, so every field of p is read and encoded.
        /// </summary>
        public CreateConnectionEntryCommand(
            IProtocolInfo protInfo, WellavexEnvironment.CreateConnectionEntryParams p
        ) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"CreateConnectionEntry\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"hwndParentWindow\">";
            xml = xml + EncodingTools.EncodeForXml(p.ParentWindowHwnd);
            // As in the other handle params, the hexadecimal form of the handle follows in an XML
            // comment after the encoded value.
            xml = xml + "</WELLAVEX:param>"; xml = xml + "<!-- " + p.ParentWindowHwnd.ToString("X") + "-->"; xml = xml + "\n";
            xml = xml + "\t   <WELLAVEX:param name=\"workspaceNodeUuid\">";
            xml = xml + EncodingTools.EncodeForXml(p.WorkspaceNodeUuid);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"language\">";
            xml = xml + EncodingTools.EncodeForXml(p.Language);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"localLandscapeFile\">";
            xml = xml + EncodingTools.EncodeForXml(p.LocalLandscapeFile);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"globalLandscapeFile\">";
            xml = xml + EncodingTools.EncodeForXml(p.GlobalLandscapeFile);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"startInitial\">";
            xml = xml + EncodingTools.EncodeForXml(p.StartInitial);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"userDefined\">";
            xml = xml + EncodingTools.EncodeForXml(p.UserDefined);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"systemID\">";
            xml = xml + EncodingTools.EncodeForXml(p.SystemId);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"messageServer\">";
            xml = xml + EncodingTools.EncodeForXml(p.MessageServer);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"msPort\">";
            xml = xml + EncodingTools.EncodeForXml(p.MsPort);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"sapRouter\">";
            xml = xml + EncodingTools.EncodeForXml(p.SapRouter);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used to create a shortcut entry in wellavex's system landscape.
    internal class CreateShortcutEntryCommand : Command {
        /// <summary>
        /// Same 740/15 gate; the constructor throws NotImplementedException when it fails.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Sends only five params: parent window, workspace node, language and both landscape
        /// files, with no system, server or router details.
        /// </summary>
        public CreateShortcutEntryCommand(
            IProtocolInfo protInfo, WellavexEnvironment.CreateShortcutEntryParams p
        ) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"CreateShortcutEntry\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"hwndParentWindow\">";
            xml = xml + EncodingTools.EncodeForXml(p.ParentWindowHwnd);
            xml = xml + "</WELLAVEX:param>"; xml = xml + "<!-- " + p.ParentWindowHwnd.ToString("X") + "-->"; xml = xml + "\n";
            xml = xml + "\t   <WELLAVEX:param name=\"workspaceNodeUuid\">";
            xml = xml + EncodingTools.EncodeForXml(p.WorkspaceNodeUuid);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"language\">";
            xml = xml + EncodingTools.EncodeForXml(p.Language);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"localLandscapeFile\">";
            xml = xml + EncodingTools.EncodeForXml(p.LocalLandscapeFile);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"globalLandscapeFile\">";
            xml = xml + EncodingTools.EncodeForXml(p.GlobalLandscapeFile);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }

    // This command is used to modify the name of a system entry in the system landscape.
    internal class ModifyConnectionEntryCommand : Command {
        /// <summary>
        /// Same 740/15 gate, enforced by throwing in the constructor before any text is built.
        /// </summary>
        public static bool IsSupported(IProtocolInfo protInfo) {
            return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
        }

        /// <summary>
        /// Sends the parent window handle, language, name and uuid as four params. The uuid is
        /// passed as a plain string and encoded like any other text; no format check is made here.
        /// </summary>
        public ModifyConnectionEntryCommand(
            IProtocolInfo protInfo, IntPtr hwndParentWindow, String language, String name, String uuid
        ) {
            String xml = "";
            if (!IsSupported(protInfo))
                throw new System.NotImplementedException();

            xml = xml + g_XMLHeader;

            xml = xml + " <WELLAVEX:Command name=\"ModifyConnectionEntry\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

            xml = xml + "\t <WELLAVEX:params>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"hwndParentWindow\">";
            xml = xml + EncodingTools.EncodeForXml(hwndParentWindow);
            xml = xml + "</WELLAVEX:param>"; xml = xml + "<!-- " + hwndParentWindow.ToString("X") + "-->"; xml = xml + "\n";
            xml = xml + "\t   <WELLAVEX:param name=\"language\">";
            xml = xml + EncodingTools.EncodeForXml(language);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"name\">";
            xml = xml + EncodingTools.EncodeForXml(name);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t   <WELLAVEX:param name=\"uuid\">";
            xml = xml + EncodingTools.EncodeForXml(uuid);
            xml = xml + "</WELLAVEX:param>\n";
            xml = xml + "\t </WELLAVEX:params>\n";
            xml = xml + " </WELLAVEX:Command>\n";

            // The finished message is converted to UTF-16 and written once, as a single buffer,
            // from offset 0 to its full length.
            Byte[] xmlByteStream = System.Text.Encoding.Unicode.GetBytes(xml);
            this.Write(xmlByteStream, 0, xmlByteStream.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count) {
            base.Write(buffer, offset, count);
        }
    }
}
