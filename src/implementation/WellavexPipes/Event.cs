/*
 * Represents one event message parsed from the event pipe. Parsing records the event name from the
 * Event element. Values are read from the parsed parameters through typed GetValue overloads that
 * forward to the base message class.
 */
using System.Collections.Generic;

using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Incoming frontend event; its name comes from the WELLAVEX:Event element's name attribute, and
    /// the session id is read lazily from the ID parameter.
    /// </summary>
    class Event : com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes.PipeResultMessage, IWellavexEvent
    {
        string _eventName = null;
        string _sessionID = null;

        public string GetEventName() { return _eventName; }
        public string SessionId 
        {
            get 
            {
                // While no id is cached, every get queries the ID parameter again, so a missing
                // parameter keeps the lookup repeating. A non-null value from the setter skips the
                // lookup entirely.
                if (_sessionID == null)
                {
                    GetParameterValue("ID", out _sessionID);
                }
                return _sessionID;
            }
            set 
            {
                _sessionID = value;
            } 
        }

        public Dictionary<string, string>.Enumerator GetParamEnumerator()
        {
            return GetParameterEnumerator();
        }

        public bool GetValue(string strParamName, out string value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out int value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out uint value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out double value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out bool value)
        {
            return GetParameterValue(strParamName, out value);
        }

        public bool GetValue(string strParamName, out System.IntPtr value)
        {
            return GetParameterValue(strParamName, out value);
        }

        protected override void StartElement(string namespaceUri, string sName, string qName, Dictionary<string, string> attributes)
        {
            // Base handling runs first and sees every element; only the Event element contributes
            // the name.
            base.StartElement(namespaceUri, sName, qName, attributes);

            if (qName == "WELLAVEX:Event")
            {
                // The Dictionary indexer throws KeyNotFoundException if the Event element has no
                // name attribute.
                _eventName = attributes["name"];
            }
            return;
        }
    }
}
