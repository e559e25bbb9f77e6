/*
 * Builds and writes the XML message for a CreateShortcutEntry command in the same steps as the
 * connection-entry command: version check, header, one param element per field, closing tags, then
 * UTF-16 encoding and Write. It sends only the parent window handle, workspace node UUID, language
 * and the two landscape file paths. The system ID, message server, port, router, startInitial and
 * userDefined fields are not sent.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class CreateShortcutEntryCommand : Command
        {
            public CreateShortcutEntryCommand(IProtocolInfo protInfo, api.WellavexEnvironment.CreateShortcutEntryParams p)
			{
				string xml = "";
				// Throws NotImplementedException unless both limits in IsSupported are met, and
				// nothing is written in that case.
				if (!IsSupported(protInfo))
				{
					throw new NotImplementedException();
				}
				xml += g_XMLHeader;
				xml += @" <WELLAVEX:Command name=""CreateShortcutEntry"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
				xml += "\n";

				xml += @"	 <WELLAVEX:params>";
				xml += "\n";

				// The hex comment follows the closing tag, so a reader taking element content sees
				// only the encoded handle.
				xml += @"	   <WELLAVEX:param name=""hwndParentWindow"">"; xml += EncodingTools.EncodeForXml(p.ParentWindowHwnd); xml += @"</WELLAVEX:param><!-- " + p.ParentWindowHwnd.ToString("X") + "-->";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""workspaceNodeUuid"">"; xml += EncodingTools.EncodeForXml(p.WorkspaceNodeUuid); xml += "</WELLAVEX:param>";
				xml += "\n";


				xml += @"	   <WELLAVEX:param name=""language"">"; xml += EncodingTools.EncodeForXml(p.Language); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""localLandscapeFile"">"; xml += EncodingTools.EncodeForXml(p.LocalLandscapeFile); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""globalLandscapeFile"">"; xml += EncodingTools.EncodeForXml(p.GlobalLandscapeFile); xml += "</WELLAVEX:param>";
				xml += "\n";


				xml += @"	 </WELLAVEX:params>";
				xml += "\n";

				xml += @" </WELLAVEX:Command>";
				xml += "\n";

				// The whole message is encoded once and written in a single call from offset zero.
				byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
				Write(encodedBuffer, 0, encodedBuffer.Length);

			}

            /// <summary>
            /// These are the same thresholds as the entry commands: product version 740 or later
            /// and protocol version 15 or later.
            /// </summary>
            public static bool IsSupported(IProtocolInfo protInfo)
            {
                return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
            }

            sealed public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
            }
        }
     }
}
