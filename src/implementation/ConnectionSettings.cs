/*
 * Holds the settings for opening a connection, gathered either from a session parameter object or
 * from explicit constructor arguments, and resolves them on request. Host, language and client are
 * each picked by a fixed precedence across the RFC destination details, the parsed URL and runtime
 * values. GetShortcutParameter builds a parameter string once and caches it, taking it from the
 * URL connect string, from the RFC details with their load-balancing and SNC settings, or from the
 * supplied GUI parameter. The logon description getters depend on that result: they return their
 * stored name or UUID only when the shortcut parameter string is not set.
 */
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    class ConnectionSettings : IWellavexConnectionSettings
    {
        /// <summary>
        /// Set once GetShortcutParameter has computed its result; while true, later calls return
        /// the cached _parsedShortcutParams unchanged.
        /// </summary>
        public bool _shortcutParamsParsed = false;

        /// <summary>
        /// Parsed URL that supplies the host, service, transaction, connect string and the fallback
        /// language and client; the getters dereference it without a check, so it must not be null.
        /// </summary>
        private readonly WellavexUrl _wellavexUrl;
        private readonly string _shortcutParams;
        private readonly string _saplogonSystemDescriptionUuid;
        private readonly string _saplogonSystemDescriptionName;
        /// <summary>
        /// Optional RFC destination details; null means IsRemoteSystemCall is false, and
        /// GetShortcutParameter then falls back to the connect string or the supplied GUI
        /// parameter.
        /// </summary>
        private readonly RfcDestinationDetails _rfcDetails;
        private readonly SncSsoLogonMode _sncssoMode;
        private readonly bool _isGuiConnection;
        private readonly LogonTicketType _logonTicketType;
        private readonly bool _prioritizeLogonTicket;

        /// <summary>
        /// These defaults are overwritten by both constructors.
        /// </summary>
        private readonly string _client = "";
        private readonly string _language = "";
        private readonly IntPtr _parentalHwnd = IntPtr.Zero;
        private readonly bool _reuseConnection = true;

        // The shortcut parameters are constructed on demand.
        private string _parsedShortcutParams = "";

        /// <summary>
        /// Copies each setting from the session parameters; a null ParentWindow yields IntPtr.Zero
        /// as the parent handle.
        /// </summary>
        public ConnectionSettings(IWellaVexSessionParameters p)
        {
            _wellavexUrl = p.Url;
            _language = p.Language;
            _client = p.Client;
            _parentalHwnd = (p.ParentWindow != null) ? p.ParentWindow.Handle : IntPtr.Zero;
            _saplogonSystemDescriptionUuid = p.SaplogonSystemDescriptionUuid;
            _saplogonSystemDescriptionName = p.SaplogonSystemDescriptionName;
            _rfcDetails = p.rfcDetails;
            _sncssoMode = p.SncSsoMode;
            _reuseConnection = p.ReuseGuiConnection;
            _shortcutParams = p.guiParam;
            _isGuiConnection = p.isGuiConnection;
            _logonTicketType = p.LogonTicketType;
            _prioritizeLogonTicket = p.PrioritizeLogonTicket;
        }

        /// <summary>
        /// Takes each setting explicitly; guiParam becomes the stored shortcut parameters, used
        /// only when neither a connect string nor RFC details are present.
        /// </summary>
        public ConnectionSettings(WellavexUrl url, string language, string client, IntPtr parentalHwnd,
            string saplogonSystemDescriptionUuid, string saplogonSystemDescriptionName,
            RfcDestinationDetails rfcDetails, SncSsoLogonMode sncssoMode, bool reuseConnection,
            string guiParam, bool isGuiConnection, LogonTicketType logonTicketType, bool prioritizeLogonTicket)
        {
            _wellavexUrl = url;
            _language = language;
            _client = client;
            _parentalHwnd = parentalHwnd;
            _saplogonSystemDescriptionUuid = saplogonSystemDescriptionUuid;
            _saplogonSystemDescriptionName = saplogonSystemDescriptionName;
            _rfcDetails = rfcDetails;
            _sncssoMode = sncssoMode;
            _reuseConnection = reuseConnection;
            _shortcutParams = guiParam;
            _isGuiConnection = isGuiConnection;
            _logonTicketType = logonTicketType;
            _prioritizeLogonTicket = prioritizeLogonTicket;
            _shortcutParamsParsed = false;
            _parsedShortcutParams = "";
        }

        public string GetXappState()
        {
            return _wellavexUrl.XappState;
        }

        public string GetSystemId()
        {
            return _wellavexUrl.SystemId;
        }

        /// <summary>
        /// Prefers the GUI service host, then the RFC host name when it differs from the URL host,
        /// otherwise the URL host; for example, with GuiServiceHost empty, RfcHostName "a" and Host
        /// "b", the result is "a".
        /// </summary>
        public string GetHost()
        {
            if (!string.IsNullOrEmpty(_wellavexUrl.GuiServiceHost))
                return _wellavexUrl.GuiServiceHost;
            else if (!string.IsNullOrEmpty(_wellavexUrl.RfcHostName) && _wellavexUrl.RfcHostName != _wellavexUrl.Host)
                return _wellavexUrl.RfcHostName;
            else
                return _wellavexUrl.Host;
        }

        public string GetService()
        {
            return _wellavexUrl.Service;
        }

        public string GetTransaction()
        {
            return _wellavexUrl.Transaction;
        }

        public string GetTransactionParameter()
        {
            return _wellavexUrl.DecodedParams;
        }

        public string GetLanguage()
        {
            // The language parameters available are: _rfcDetails, _wellavexUrl/stateTokenLanguage, and the parameters from runtime (_language).
            // They are not always set; the only parameter that is set by default is the one from the runtime.

            // 1. Take the _rfcDetails, if available
            if (_rfcDetails != null && _rfcDetails.Language.IsSet())
                return _rfcDetails.Language;
           
            // 2. Otherwise, use the "stateTokenLanguage" from the provided URL
            string langFromURL = _wellavexUrl.Language;
            if (langFromURL.IsSet())
                return langFromURL;

            // 3. Last but not least as final fall back: The runtime / parameters language
            return _language;
        }

        public string GetClient()
        {
            // Similarly to the getLanguage() function, all three parameters can provide a client
            if (_rfcDetails != null && _rfcDetails.Client.IsSet())
                return _rfcDetails.Client;

            string client = _wellavexUrl.Client;
            if (client.IsSet())
                return client;
            // The runtime client is returned as the last fallback even when it is empty.
            return _client;
        }

        public IntPtr GetParentalHwnd()
        {
            return _parentalHwnd;
        }

        public bool IsRemoteSystemCall()
        {
            return _rfcDetails != null;
        }

        /// <summary>
        /// Computes the shortcut parameter string on the first call and caches it, so every later
        /// call returns the same string; an empty result lets the logon description getters return
        /// their stored values.
        /// </summary>
        public string GetShortcutParameter()
        {
            if (_shortcutParamsParsed)
                return _parsedShortcutParams;

            // Special case: If URL is "islocal=TRUE" and there is an SAP Logon Description available, ignore all runtime / URL parameters
            // and the URL parameter.
            if ((_saplogonSystemDescriptionUuid.IsSet() || _saplogonSystemDescriptionName.IsSet()) && _wellavexUrl.IsLocal)
            {
                Log<Ambits.WellaVex>.Verbose("The WELLAVEX Url contains islocal=true and a SAP Logon Description was found for this system. " +
                    "Use the Logon Description and ignore the default/local parameters from the runtime.");
                // Caching an empty string here makes GetSaplogonSystemDescriptionName and
                // GetSaplogonSystemDescriptionUuid return the stored description instead of an
                // empty one.
                _shortcutParamsParsed = true;
                _parsedShortcutParams = "";
                return _parsedShortcutParams;
            }

            using (new Footprint())
            {
                string shortcutParams = "";

                // Load balancing and SNC are only possible with RFC details; without them both
                // flags stay false and their fragments stay empty.
                bool loadBalancing = _rfcDetails != null && _rfcDetails.LoadBalancing;
                string loadGroup = "";
                if (loadBalancing)
                    loadGroup = "/G/" + _rfcDetails.LoadBalancingGroup;

                bool isSnc = _rfcDetails != null && _rfcDetails.IsSnc;
                string sncString = "";
                if (isSnc)
                {
                    string supportString = "";
                    // The support bit is added only when SNC is active, the logon ticket is
                    // prioritised and its type is SSO2 or ASSERTION_TICKET.
                    if (_prioritizeLogonTicket)
                    {
                        // If snc parameter is set and logon ticket available we have to add /SUPPORTBIT_ON=NEED_STDDYNPRO
                        // to ensure that logon ticket is used for authentication although snc is set
                        // -> SAP Note 1879927
                        if (_logonTicketType == LogonTicketType.SSO2 || _logonTicketType == LogonTicketType.ASSERTION_TICKET)
                        {
                            Log<Ambits.WellaVex>.Verbose("If SNC parameter is set and logon ticket available we have to add " +
                                "/SUPPORTBIT_ON=NEED_STDDYNPRO to ensure that logon ticket is used for authentication although SNC is set. " +
                                "This is based on SAP Note 1879927");
                            supportString = " /SUPPORTBIT_ON=NEED_STDDYNPRO";
                        }
                    }
                    // With PnameAppl PN and SncQop 8, the fragment is a space followed by
                    // SNC_PARTNERNAME="PN" SNC_QOP=8; the leading space separates it from whatever
                    // precedes it.
                    sncString = supportString + " SNC_PARTNERNAME=\"" + _rfcDetails.PnameAppl + "\" SNC_QOP=" + _rfcDetails.SncQop;
                }

                if (_wellavexUrl.ConnectString.IsSet())
                {
                    // SNC parameters are appended unless the connect string already contains them.
                    shortcutParams = _wellavexUrl.ConnectString;
                    // Appending when SNC is off is harmless because sncString is then empty; the
                    // Contains check only matters when SNC is on.
                    if (!(shortcutParams.Contains("SNC_PARTNERNAME=") && isSnc))
                        shortcutParams += sncString;
                    Log<Ambits.WellaVex>.Verbose("The parameters are sent via ~connectString. ShortcutParameter = " + shortcutParams);
                }
                else if (_rfcDetails != null)
                {
                    if (loadBalancing)
                    {
                        // The system ID takes precedence over the server name; for example,
                        // SystemId "ABC" with group "G1" gives "/R/ABC/G/G1". If neither branch
                        // applies, shortcutParams stays empty apart from any SNC fragment.
                        if (_rfcDetails.SystemId.IsSet())
                            shortcutParams = "/R/" + _rfcDetails.SystemId + loadGroup;
                        else if (_rfcDetails.ServerName.IsSet() && _wellavexUrl.Service.IsSet())
                            shortcutParams = "/M/" + _rfcDetails.ServerName + "/S/" + _wellavexUrl.Service + loadGroup;

                        if (isSnc)
                            shortcutParams += sncString;
                    }
                    else
                    {
                        // Without load balancing and without SNC no string is built, so the result
                        // is empty and the logon description remains usable; GetHost is used so a
                        // GUI service host or a distinct RFC host wins over the URL host.
                        if (isSnc)
                            shortcutParams = "/H/" + GetHost() + "/S/" + _wellavexUrl.Service + sncString; 
                    }
                    Log<Ambits.WellaVex>.Verbose("RfcDetails are set via ResolveSystemAlias webservice or Loadbalancing=true/SNC is maintained in SM59 system alias - " +
                        "create shortcut params manually. ShortcutParameter = " + shortcutParams);
                }
                else
                {
                    // If RFCDetails are not available. 
                    // In portal connections a Gui shortcut can be used. Than the parameters are already available
                    shortcutParams = _shortcutParams;
                    Log<Ambits.WellaVex>.Verbose("ConnectString and RFCDetails are not set. In portal connections a GUI shortcut can be used to get the params. " +
                        "ShortcutParameter = " + shortcutParams);
                }

                _shortcutParamsParsed = true;
                _parsedShortcutParams = shortcutParams;
                return shortcutParams;
            }
        }

        public string GetSaplogonSystemDescriptionName()
        {
            // This call may trigger and cache the shortcut computation; any set result hides the
            // stored description name.
            string shortcutParameters = GetShortcutParameter();
            if (shortcutParameters.IsSet())
            {
                // Systems that need custom runtime parameters instead of the ones configured in saplogon cannot have an
                // SAP Logon Description. 
                return ""; 
            }

            return _saplogonSystemDescriptionName;
        }

        public string GetSaplogonSystemDescriptionUuid()
        {
            // Mirrors GetSaplogonSystemDescriptionName and is keyed on the same cached shortcut
            // string.
            string shortcutParameters = GetShortcutParameter();
            if (shortcutParameters.IsSet())
            {
                // Systems that need custom runtime parameters instead of the ones configured in saplogon cannot have an
                // SAP Logon Description. 
                return "";
            }

            return _saplogonSystemDescriptionUuid;
        }

        public string GetUrl()
        {
            return _wellavexUrl.Url;
        }

        public SncSsoLogonMode SncSsoMode => _sncssoMode;

        public bool ReuseConnection => _reuseConnection;

        public bool IsGuiConnection => _isGuiConnection;

        public override string ToString()
        {
            // GetClient and GetLanguage resolve their precedence here, but _parsedShortcutParams
            // is read directly, so it shows an empty string until GetShortcutParameter has run.
            return "WellavexUrl= " + _wellavexUrl + "; client= " + GetClient() + "; language= " + GetLanguage() + "; ParentalHwnd= " + _parentalHwnd 
                + "; shortcutParams= " + _parsedShortcutParams + "; SaplogonSystemDescription= " + _saplogonSystemDescriptionName
                + "; SNC-SSO-Mode= " + _sncssoMode + "; ReuseConnection= " + _reuseConnection;
        }
    }
}
