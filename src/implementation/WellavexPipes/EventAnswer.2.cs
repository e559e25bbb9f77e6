/*
 * Builds the reply to a received event as a WELLAVEX:EventResult XML message and writes it through
 * the PipeAnswer base. Both constructors go through InternalCreate, and the shorter one passes no
 * extra parameters. The message always carries the hr result, then an optional errorDescription,
 * then any extra parameters from the map. It is encoded as UTF-16 before Write.
 */
using System.Collections.Generic;
using System.Text;
using System.IO.Pipes;
using System.Security.Cryptography;

using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class EventAnswer : PipeAnswer
        {
            public EventAnswer(string strEventName, HRESULT.T hr, string strDescription, EncodedParameterMap encodedParamMap)
            {
                InternalCreate(strEventName, hr, strDescription, encodedParamMap);
            }

            public EventAnswer(string strEventName, HRESULT.T hr, string strDescription)
            {
                InternalCreate(strEventName, hr, strDescription, null);
            }

            void InternalCreate(string strEventName, HRESULT.T hr, string strDescription, EncodedParameterMap encodedParamMap)
            {
                string xml = "";
                xml += g_XMLHeader;
                xml += @" <WELLAVEX:EventResult name=""";
                // Unlike the command classes, the name in the root element comes from the caller,
                // so it is passed through EncodeForXml before it goes into the attribute value.
                xml += EncodingTools.EncodeForXml(strEventName);
                xml += @""" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
                xml += "\n";

                xml += @"	 <WELLAVEX:params>";
                xml += "\n";

                xml += @"	   <WELLAVEX:param name=""hr"">"; xml += EncodingTools.EncodeForXml(hr); xml += "</WELLAVEX:param>";
                xml += "\n";

                // A null description leaves out the errorDescription param entirely, while an
                // empty string still produces an empty element.
                if (strDescription != null)
                {
                    xml += @"	   <WELLAVEX:param name=""errorDescription"">"; xml += EncodingTools.EncodeForXml(strDescription); xml += "</WELLAVEX:param>";
                    xml += "\n";
                }
                if (encodedParamMap != null)
                {
                    // Entries follow hr and errorDescription, in the map's enumeration order.
                    foreach (KeyValuePair<string, string> i_entry in encodedParamMap)
                    {
                        string name = i_entry.Key;
                        string value = i_entry.Value;
                        xml += @"	   <WELLAVEX:param name=""";
                        xml += EncodingTools.EncodeForXml(name);
                        xml += @""">";
                        // The value is appended without EncodeForXml while the name is encoded, so
                        // callers must put already encoded values into the map.
                        xml += value;
                        xml += "</WELLAVEX:param>";
                        xml += "\n";
                    }
                }
                xml += @"	 </WELLAVEX:params>";
                xml += "\n";

                xml += @" </WELLAVEX:EventResult>";
                xml += "\n";

                byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
                Write(encodedBuffer, 0, encodedBuffer.Length);
            }
        }
    }
}
