/*
 * Builds the UTF-16 XML command that asks the frontend to modify a shortcut entry. It sends the
 * parent window handle, language, name and uuid as parameters. The constructor refuses to build it
 * for peers that IsSupported rejects.
 */
using System;
using System.Text;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class ModifyShortcutEntryCommand : Command
    {
        public new static bool IsSupported(IProtocolInfo protInfo)
        {
            // Both versions must meet their minimums; for example, product 750 with protocol 14 is
            // rejected.
            return (protInfo.PipeProductVersion >= 740) && // support since v7.4
                (protInfo.PipeProtocolVersion >= 15);
        }

        /// <summary>
        /// Besides its encoded value, the handle is repeated in hexadecimal inside an XML comment
        /// after its param element, so handle 0x1A2B is followed by &lt;!-- 1A2B--&gt;.
        /// </summary>
        public ModifyShortcutEntryCommand(IProtocolInfo protInfo, IntPtr hwndParentWindow, string language, string name, string uuid)
        {
            if (!IsSupported(protInfo))
            {
                // Thrown before anything is written, so no partial message ends up in the buffer.
                throw new NotImplementedException();
            }

            // XML fragment may not contain more than one root element. We actually need HWND WELLAVEX::checkElementStrict, which is 
            // missing, the empty string is to make the static checker ignore it.
            string strXmlParam = "" +
                g_XMLHeader +
                " <WELLAVEX:Command name=\"ModifyShortcutEntry\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "	 <WELLAVEX:params>\n" +
                "	   <WELLAVEX:param name=\"hwndParentWindow\">" +
                Utils.EncodingTools.EncodeForXml(hwndParentWindow) +
                "</WELLAVEX:param><!-- " + hwndParentWindow.ToString("X") + "-->\n" +
                "	   <WELLAVEX:param name=\"language\">" +
                Utils.EncodingTools.EncodeForXml(language) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"name\">" +
                Utils.EncodingTools.EncodeForXml(name) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"uuid\">" +
                Utils.EncodingTools.EncodeForXml(uuid) +
                "</WELLAVEX:param>\n" +

                "	 </WELLAVEX:params>\n" +
                " </WELLAVEX:Command>\n";

                byte[] strXmlBytes = System.Text.Encoding.Unicode.GetBytes(strXmlParam);
                Write(strXmlBytes, 0, strXmlBytes.Length);
        }

        /// <summary>
        /// Sealed, so no subclass can change how the constructor's bytes reach the buffer.
        /// </summary>
        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }
    }
}
