/*
 * Builds and writes a ModifyConnectionEntry command that takes the parent window handle, language,
 * name and uuid as separate arguments rather than a parameter object. The constructor rejects
 * peers below product version 740 or protocol version 15 with NotImplementedException. Otherwise
 * it assembles the XML text line by line, encodes it as UTF-16 and writes it.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class ModifyConnectionEntryCommand : Command
        {
            public ModifyConnectionEntryCommand(IProtocolInfo protInfo, IntPtr hwndParentWindow, string language, string name, string uuid)
			{
				string xml = "";
				// The version check runs first, so an unsupported peer gets no message at all.
				if (!IsSupported(protInfo))
				{
					throw new NotImplementedException();
				}
				xml += g_XMLHeader;
				xml += @" <WELLAVEX:Command name=""ModifyConnectionEntry"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
				xml += "\n";

				xml += @"	 <WELLAVEX:params>";
				xml += "\n";

				// The handle appears twice: encoded as element content, and as uppercase hex in a
				// trailing XML comment. A handle of 255, for example, gives <!-- FF-->.
				xml += @"	   <WELLAVEX:param name=""hwndParentWindow"">"; xml += EncodingTools.EncodeForXml(hwndParentWindow); xml += @"</WELLAVEX:param><!-- " + hwndParentWindow.ToString("X") + "-->";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""language"">"; xml += EncodingTools.EncodeForXml(language); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""name"">"; xml += EncodingTools.EncodeForXml(name); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	   <WELLAVEX:param name=""uuid"">"; xml += EncodingTools.EncodeForXml(uuid); xml += "</WELLAVEX:param>";
				xml += "\n";

				xml += @"	 </WELLAVEX:params>";
				xml += "\n";

				xml += @" </WELLAVEX:Command>";
				xml += "\n";

				// Write is called once, with the whole encoded message from offset zero.
				byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
				Write(encodedBuffer, 0, encodedBuffer.Length);

			}

			/// <summary>
			/// Both comparisons must pass, so product 800 with protocol 10 is rejected.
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
