/*
 * Builds and writes a KeepAlive command message carrying a single id parameter, after checking
 * that the peer's product version is high enough. The XML is assembled as text, encoded as UTF-16
 * and passed to Write.
 */
using System;
using System.Text;

using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class KeepAliveCommand : Command
        {
            public KeepAliveCommand(IProtocolInfo protInfo, string id)
            {
                string xml = "";
                // Throws before any text is built when IsSupported fails.
                if (!IsSupported(protInfo))
                {
                    throw new NotImplementedException();
                }
                xml += g_XMLHeader;
                xml += @" <WELLAVEX:Command name=""KeepAlive"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
                xml += "\n";

                xml += @"	 <WELLAVEX:params>";
                xml += "\n";

                // The id is the only payload and is encoded like any other string param.
                xml += @"	   <WELLAVEX:param name=""id"">"; xml += EncodingTools.EncodeForXml(id); xml += "</WELLAVEX:param>";
                xml += "\n";

                xml += @"	 </WELLAVEX:params>";
                xml += "\n";

                xml += @" </WELLAVEX:Command>";
                xml += "\n";

                byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
                Write(encodedBuffer, 0, encodedBuffer.Length);

            }

            public static bool IsSupported(IProtocolInfo protInfo)
            {
                // Only the product version is checked, against 0x302, which is 770 decimal. Unlike
                // the entry commands, the protocol version is not considered.
                return protInfo.PipeProductVersion >= 0x302 /*7.70+*/ ;
            }

            sealed public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
            }
        }
     }
}
