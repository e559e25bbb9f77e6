/*
 * Represents an event message read from the pipe, with parameter parsing left to PipeResultMessage
 * and parsed values exposed through IWellavexEvent. StartElement overrides a base-class hook that
 * receives each element's names and attributes. It records the name attribute of the
 * WELLAVEX:Event element. SessionId looks up the ID parameter on first read and caches it, and the
 * typed GetValue overloads forward to the base lookup unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Cryptography;

using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.api;


namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
    {
        /// <summary>
        /// Incoming event message; the parameters are parsed by the base class and exposed through
        /// IWellavexEvent.
        /// </summary>
        class Event : PipeResultMessage, IWellavexEvent
        {
            /// <summary>
            /// Stays null until a WELLAVEX:Event element has been handled.
            /// </summary>
            private string _eventName;
            private string _sessionID = null;

            public string GetEventName() { return _eventName; }
            /// <summary>
            /// A null cache triggers the lookup, so if the lookup leaves the field null, each later
            /// read tries again. A value assigned through the setter replaces whatever the message
            /// carried.
            /// </summary>
            public string SessionId { get { if (_sessionID == null) { GetParameterValue("ID", out _sessionID); } return _sessionID; } set { _sessionID = value; } }
            public Dictionary<string, string>.Enumerator GetParamEnumerator() { return GetParameterEnumerator(); }
            /// <summary>
            /// Each overload returns the base lookup's success flag, and conversion to the
            /// requested type happens there.
            /// </summary>
            public bool GetValue(string strParamName, out string value) { return GetParameterValue(strParamName, out value); }
            public bool GetValue(string strParamName, out int value) { return GetParameterValue(strParamName, out value); }
            public bool GetValue(string strParamName, out UInt32 value) { return GetParameterValue(strParamName, out value); }
            public bool GetValue(string strParamName, out double value) { return GetParameterValue(strParamName, out value); }
            public bool GetValue(string strParamName, out bool value) { return GetParameterValue(strParamName, out value); }
            public bool GetValue(string strParamName, out IntPtr value) { return GetParameterValue(strParamName, out value); }

            protected override void StartElement(string namespaceUri, string sName, string qName, Dictionary<string, string> attributes)
            {
                // The base handler runs before the name is read, so the base class still handles
                // this element.
                base.StartElement(namespaceUri, sName, qName, attributes);
                // Takes the name only from the WELLAVEX:Event element, so it stays null for other
                // root elements; a missing name attribute throws KeyNotFoundException.
                if (qName == "WELLAVEX:Event")
                {
                    _eventName = attributes["name"];
                }
            }
        }
    }
}
