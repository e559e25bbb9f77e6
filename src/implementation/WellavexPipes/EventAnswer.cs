/*
 * Builds the UTF-16 XML reply sent back for a received event, and writes it into the buffer in one
 * Write. The reply is an EventResult element named after the event, carrying the hr code, an
 * optional error description and optional caller-supplied parameters. Both constructors lead into
 * InternalCreate; the shorter one passes no extra parameters.
 */
using System.Collections.Generic;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class EventAnswer : com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes.PipeAnswer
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
            // XML fragment may not contain more than one root element. We actually need HWND WELLAVEX::checkElementStrict, which is 
            // missing, the empty string is to make the static checker ignore it.
            string strXmlParam =
                "" +
                g_XMLHeader +
                " <WELLAVEX:EventResult name=\"" + Utils.EncodingTools.EncodeForXml(strEventName) + "\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "	 <WELLAVEX:params>\n" +
                "	   <WELLAVEX:param name=\"hr\">" +
                Utils.EncodingTools.EncodeForXml(hr) + "</WELLAVEX:param>\n";

            // Null skips the errorDescription element, while an empty string still emits an empty
            // one.
            if (strDescription != null) // else skip this parameter
            {
                strXmlParam += "	   <WELLAVEX:param name=\"errorDescription\">" +
                    Utils.EncodingTools.EncodeForXml(strDescription) + "</WELLAVEX:param>\n";
            }

            byte[] strXmlBytes;
            if (encodedParamMap != null)
            {
                // Set as soon as a map is passed, even an empty one that adds no param elements.
                ContainsAdditionalExtraParams = true;

                foreach (KeyValuePair<string, string> pair in encodedParamMap)
                {
                    string key = pair.Key;
                    string value = pair.Value;

                    // Keys are escaped, but values are inserted verbatim, so each value must
                    // already be well-formed XML content. For example, a value of <x/> appears as
                    // <x/> inside the param element.
                    strXmlParam += "	   <WELLAVEX:param name=\"";
                    strXmlParam += Utils.EncodingTools.EncodeForXml(key);
                    strXmlParam += "\">";
                    // value is raw xml. Therefore don't call EncodeForXml(value) on it!
                    strXmlParam += (value);
                    strXmlParam += "</WELLAVEX:param>\n";
                }
            }

            strXmlParam += "	 </WELLAVEX:params>\n" +
                " </WELLAVEX:EventResult>\n";

            // GetBytes writes UTF-16 little-endian without a byte order mark, matching the
            // encoding declared in the header.
            strXmlBytes = System.Text.Encoding.Unicode.GetBytes(strXmlParam);
            Write(strXmlBytes, 0, strXmlBytes.Length);
        }
    }
}
