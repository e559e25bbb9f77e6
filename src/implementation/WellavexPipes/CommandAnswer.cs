using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    /// <summary>
    /// Answer to a command; remembers the name attribute of the WELLAVEX:Command element while
    /// parsing.
    /// </summary>
    class CommandAnswer : PipeAnswer
    {

        private String _commandName;

        public string CommandName
        {
            get { return _commandName; }
        }

        override protected void StartElement(string namespaceUri, string sName, string qName, Dictionary<string, string> attributes)
        {
            base.StartElement(namespaceUri, sName, qName, attributes);

            // The attributes indexer throws if the Command element has no name attribute.
            if (qName == "WELLAVEX:Command")
                _commandName = attributes["name"];

        }
    }
}
