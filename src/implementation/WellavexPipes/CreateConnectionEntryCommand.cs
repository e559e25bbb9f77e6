/*
 * Builds the XML message for a CreateConnectionEntry command and hands it to the Command base
 * class through Write. The constructor first checks the peer's protocol info with IsSupported and
 * throws NotImplementedException before building anything if the peer is too old. It then
 * concatenates the shared header, a Command element with one param element per field of the
 * parameter object, and the closing tags, each on its own line. Finally it encodes the whole
 * string as UTF-16 little-endian and writes it in one call.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class CreateConnectionEntryCommand : Command
        {
			public CreateConnectionEntryCommand(IProtocolInfo protInfo, api.WellavexEnvironment.CreateConnectionEntryParams p)
			{
				string xml = "";
				// The version check comes before any text is built, so an unsupported peer never
				// gets a partial message written.
				if (!IsSupported(protInfo))
				{
					throw new NotImplementedException();
				}
				xml += g_XMLHeader;
				xml += @" <WELLAVEX:Command name=""CreateConnectionEntry"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
				xml += "\n";

				xml += @"	 <WELLAVEX:params>";
				xml += "\n";

				// The handle is written twice: once encoded as element content, and once as
				// uppercase hexadecimal inside an XML comment after the closing tag. For a handle
				// value 0x1A2B the comment reads <!-- 1A2B-->, which lies outside the element
				// text.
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

				xml += @"	   <WELLAVEX:param name=""startInitial"">"; xml += EncodingTools.EncodeForXml(p.StartInitial); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""userDefined"">"; xml += EncodingTools.EncodeForXml(p.UserDefined); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""systemID"">"; xml += EncodingTools.EncodeForXml(p.SystemId); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""messageServer"">"; xml += EncodingTools.EncodeForXml(p.MessageServer); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""msPort"">"; xml += EncodingTools.EncodeForXml(p.MsPort); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""sapRouter"">"; xml += EncodingTools.EncodeForXml(p.SapRouter); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	 </WELLAVEX:params>";
				xml += "\n";

				xml += @" </WELLAVEX:Command>";
				xml += "\n";

				// Encoding.Unicode yields two bytes per UTF-16 code unit and GetBytes adds no byte
				// order mark, so the receiving side has to decode the bytes the same way.
				byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
				Write(encodedBuffer, 0, encodedBuffer.Length);

			}

			/// <summary>
			/// Both limits must hold, so product 740 with protocol 14, for example, is rejected.
			/// </summary>
			public static bool IsSupported(IProtocolInfo protInfo)
            {
                return protInfo.PipeProductVersion >= 740 && protInfo.PipeProtocolVersion >= 15;
            }

            /// <summary>
            /// Sealed so no subclass can change how the encoded bytes reach the base class; it only
            /// forwards to Command.Write.
            /// </summary>
            sealed public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
            }
        }
     }
}
