/*
 * Turns a received UTF-16 buffer into a map from each param element's name attribute to its text,
 * then answers typed lookups from that map. Parse must run before any getter, and each call starts
 * from an empty map. Every element, param or not, is also handed to StartElement with its
 * attributes so a subclass can read other parts of the document. GetHR and GetErrorDescription
 * read the fixed params hr and errorDescription.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes
{
    /// <summary>
    /// A received document: Parse walks its elements and collects the text of each param by its
    /// name.
    /// </summary>
    class PipeResultMessage : PipeMessage
    {
        /// <summary>
        /// Keyed by the name attribute; a later param with the same name overwrites the earlier
        /// text.
        /// </summary>
        private readonly Dictionary<string, string> _params = new Dictionary<string, string>();

        public void Parse()
        {
            _params.Clear();
            // An empty buffer leaves the map empty, so every getter returns false.
            if (Length == 0)
            {
                return;
            }

            // Length counts bytes, and UTF-16 uses two per character, so 20 bytes decode to 10
            // characters.
            string text = Encoding.Unicode.GetString(GetBuffer(), 0, (int)Length);
            // Whitespace is kept so a param's text reaches callers with its spaces and line breaks
            // unchanged.
            var settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = false, IgnoreProcessingInstructions = true };
            using (var reader = XmlReader.Create(new StringReader(text), settings))
            {
                string paramName = null;
                var paramText = new StringBuilder();
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            var attributes = new Dictionary<string, string>();
                            // Read before walking the attributes, because once the reader sits on
                            // an attribute IsEmptyElement no longer reports the element.
                            bool isEmpty = reader.IsEmptyElement;
                            string namespaceUri = reader.NamespaceURI, localName = reader.LocalName, qName = reader.Name;
                            while (reader.MoveToNextAttribute())
                            {
                                attributes[reader.Name] = reader.Value;
                            }
                            StartElement(namespaceUri, localName, qName, attributes);
                            if (localName == "param" && attributes.TryGetValue("name", out string name))
                            {
                                if (isEmpty)
                                {
                                    // A self-closed param has no end tag, so it gets its empty
                                    // text right away.
                                    _params[name] = "";
                                }
                                else
                                {
                                    paramName = name;
                                    paramText.Clear();
                                }
                            }
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            // Text counts only while a param is open, including text of elements
                            // nested in it; the next end tag of any element closes the param, so
                            // for a param holding x, then element b with y, then z, the stored
                            // text is xy.
                            if (paramName != null)
                            {
                                paramText.Append(reader.Value);
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (paramName != null)
                            {
                                _params[paramName] = paramText.ToString();
                                paramName = null;
                            }
                            break;
                    }
                }
            }
        }

        protected virtual void StartElement(string namespaceUri, string localName, string qName, Dictionary<string, string> attributes)
        {
        }

        protected Dictionary<string, string>.Enumerator GetParameterEnumerator()
        {
            return _params.GetEnumerator();
        }

        public bool GetParameterValue(string name, out string value)
        {
            return _params.TryGetValue(name, out value);
        }

        public bool GetParameterValue(string name, out int value)
        {
            // The out value is 0 whenever the param is missing or not a valid integer.
            value = 0;
            return _params.TryGetValue(name, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool GetParameterValue(string name, out uint value)
        {
            value = 0;
            return _params.TryGetValue(name, out string text) && uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Doubles are written in the current culture.
        /// </summary>
        public bool GetParameterValue(string name, out double value)
        {
            value = 0;
            // Parsed with the current culture, so on a culture with a comma decimal separator
            // "1,5" gives 1.5.
            return _params.TryGetValue(name, out string text) && double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// "1" is true, any other text false.
        /// </summary>
        public bool GetParameterValue(string name, out bool value)
        {
            // A missing param returns false with value false; a present param whose text is "true"
            // returns true but value false, since only "1" counts.
            bool found = _params.TryGetValue(name, out string text);
            value = text == "1";
            return found;
        }

        /// <summary>
        /// Window handles are written as decimal numbers.
        /// </summary>
        public bool GetParameterValue(string name, out IntPtr value)
        {
            value = IntPtr.Zero;
            // Parsed as long so handles above the int range are kept; a missing or non-numeric
            // param leaves IntPtr.Zero and returns false.
            if (!_params.TryGetValue(name, out string text) || !long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long handle))
            {
                return false;
            }
            value = new IntPtr(handle);
            return true;
        }

        /// <summary>
        /// The param hr, as a decimal number or by its name.
        /// </summary>
        public bool GetHR(out HRESULT.T hr)
        {
            hr = HRESULT.T.S_OK;
            // Enum.TryParse takes a member name or a decimal number after trimming: " 0 " gives
            // S_OK, and "-5" gives a value that FAILED reports as failure.
            return _params.TryGetValue("hr", out string text) && Enum.TryParse(text.Trim(), out hr);
        }

        public bool GetErrorDescription(out string description)
        {
            return GetParameterValue("errorDescription", out description);
        }
    }
}
