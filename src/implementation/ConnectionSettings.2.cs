using com.sap.nw.nwbc.wellavex_com.api;
using System;

using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    using SncSsoLogonMode = com.sap.nw.nwbc.model.api.SncSsoLogonMode;
    using Trace           = com.sap.nw.nwbc.util.trace.Log<com.sap.nw.nwbc.util.trace.ambit.Ambits.WellaVex>;
    using RfcDetails      = com.sap.nw.nwbc.model.api.runtime.RfcDestinationDetails;

    /// <summary> Representing an wellavex-connection in the nwbc </summary>
    internal class ConnectionSettings : IWellavexConnectionSettings
    {
        private readonly string         _client                         = "";
        private readonly WellavexUrl      _wellavexUrl                      = null;
        private readonly string         _language                       = "";
        private readonly IntPtr         _parentalHwnd                   = IntPtr.Zero;
        private readonly string         _shortcutParams                 = null;
        private readonly string         _saplogonSystemDescriptionUuid  = null;
        private readonly string         _saplogonSystemDescriptionName  = null;
        private readonly RfcDetails     _rfcDetails                     = null;
        private readonly SncSsoLogonMode _sncssoMode                    = SncSsoLogonMode.Default;
        private readonly bool           _reuseConnection                = true;
        private readonly bool           _isGuiConnection                = false;
	private bool           _shortcutParamsParsed           = false;
	private string         _parsedShortcutParams           = "";

        /// <summary> Constructs a WellavexConnection object</summary>
        public ConnectionSettings(WellavexUrl url, String language, String client, IntPtr parentalHwnd, string saplogonSystemDescriptionUuid, string saplogonSystemDescriptionName, RfcDetails rfcDetails, SncSsoLogonMode sncssoMode, bool reuseConnection, string guiParam, bool isGuiConnection)
        {
            _wellavexUrl                      = url;
            _language                       = language;
            _client                         = client;
            _parentalHwnd                   = parentalHwnd;
            _saplogonSystemDescriptionUuid  = saplogonSystemDescriptionUuid;
            _saplogonSystemDescriptionName  = saplogonSystemDescriptionName;
            _rfcDetails                     = rfcDetails;
            _sncssoMode                     = sncssoMode;
            _reuseConnection                = reuseConnection;
            _shortcutParams                 = guiParam;
            _isGuiConnection                = isGuiConnection;
        }

        /// <summary> Returns the System-Id (in fact SAPSYSTEMNAME) or null </summary>
        public string GetSystemId()
        {
            return _wellavexUrl.SystemId;
        }

        /// <summary> Returns the hostname evaluated by this class or null </summary>
        public string GetHost()
        {
            // Host precedence is the gui service host, then the rfc host name when it differs from
            // the url host, and finally the url host itself.
            if (! string.IsNullOrEmpty(_wellavexUrl.GuiServiceHost))
                return _wellavexUrl.GuiServiceHost;

            if (!string.IsNullOrEmpty(_wellavexUrl.RfcHostName) && (_wellavexUrl.RfcHostName != _wellavexUrl.Host))
                return _wellavexUrl.RfcHostName;

            return _wellavexUrl.Host;
        }

        /// <summary> Returns the service/port evaluated by this class or null </summary>
        public string GetService()
        {
            return _wellavexUrl.Service;
        }

        /// <summary> Returns the transaction used to logon or null </summary>
        public string GetTransaction()
        {
            return _wellavexUrl.Transaction;
        }

        /// <summary> Returns the parameters used to logon or null </summary>
        public string GetTransactionParameter()
        {
            return _wellavexUrl.DecodedParams;
        }

        /// <summary> Returns the language used to logon in wellavex-notation or null </summary>
        public string GetLanguage()
        {
            // Values resolved through the rfc details take precedence over the url, and the
            // constructor argument is only the last fallback.
            if (_rfcDetails != null && _rfcDetails.Language.IsSet())
                return _rfcDetails.Language;

            string wellavexUrlLanguage = _wellavexUrl.Language;
            if (!wellavexUrlLanguage.IsSet())
                return _language;
            return wellavexUrlLanguage;
        }

        /// <summary> Returns the client used to logon or null </summary>
        public string GetClient()
        {
            // Same precedence as the language: rfc details, then url, then the client passed to
            // the constructor.
            if (_rfcDetails != null && _rfcDetails.Client.IsSet())
                return _rfcDetails.Client;

            string wellavexUrlClient = _wellavexUrl.Client;
            if (!wellavexUrlClient.IsSet())
                return _client;
            return wellavexUrlClient;
        }

        /// <summary> Returns the hwnd used to open a new window or 0 </summary>
        public IntPtr GetParentalHwnd()
        {
            return _parentalHwnd;
        }

        /// <summary> Tells if details were set via JCo-Call to ResolveSystemAlias </summary>
        public bool IsRemoteSystemCall()
        {
            return (_rfcDetails != null);
        }

        /// <summary> Returns the wellavex-shortcut-parameter used to logon or null </summary>
        public string GetShortcutParameter()
        {
            // The result is computed once and cached for the lifetime of the object; later changes
            // in the url or rfc details are not picked up, and ToString and the description
            // getters all reuse this value.
            if (_shortcutParamsParsed) {
               return _parsedShortcutParams;
            }

            using (new com.sap.nw.nwbc.util.trace.Footprint())
            {
                string shortcutParameter = "";
                string groupStr = "";
                string sncstr   = "";

                bool doLoadbalancingByGroup = _rfcDetails != null && _rfcDetails.LoadBalancing;
                if (doLoadbalancingByGroup) {
                    groupStr = "/G/" + _rfcDetails.LoadBalancingGroup;
                }

                bool doSnc = _rfcDetails != null && _rfcDetails.IsSnc;
                if (doSnc) {
                    sncstr = " SNC_PARTNERNAME=\"" + _rfcDetails.PnameAppl + "\" SNC_QOP=" + _rfcDetails.SncQop;
                }
            
                // Precedence is connect string first, then rfc details, then the raw shortcut
                // parameters passed to the constructor; only the first source that applies is
                // used.
                if (_wellavexUrl.ConnectString.IsSet())
                {
                    shortcutParameter = _wellavexUrl.ConnectString;
                    // An explicit SNC partner name already in the connect string wins; the SNC
                    // options from the rfc details are appended only when none is present, so the
                    // partner name is never given twice.
                    if (!shortcutParameter.Contains("SNC_PARTNERNAME=") && doSnc)
                        shortcutParameter = shortcutParameter + sncstr;

                    Trace.Verbose("The parameters are sent via ~connectString. ShortcutParameter = " + shortcutParameter);
                }
                else if (_rfcDetails != null) 
                {
                    // Group load balancing builds a message-server route, for example system "ABC"
                    // with group "PUBLIC" gives "/R/ABC/G/PUBLIC", followed by the SNC options
                    // when SNC is on.
                    if (doLoadbalancingByGroup) {
                        shortcutParameter = "/R/" + _rfcDetails.SystemId + groupStr;
                        if (doSnc)
                            shortcutParameter = shortcutParameter + sncstr;

                    } else if (doSnc) {
                        // Host and service come straight from the url here, not from GetHost, so
                        // GuiServiceHost and RfcHostName are not considered for this route.
                        shortcutParameter = "/H/" + _wellavexUrl.Host + "/S/" + _wellavexUrl.Service + sncstr;
                    }
                    Trace.Verbose("RfcDetails are set via ResolveSystemAlias webservice - create shortcut params manually. ShortcutParameter = " + shortcutParameter);
                }
                else 
                {
                    //Might happen in a portal connection. In this case a GUI shortcut should have been used. No connectstring or SNC needed.
                    shortcutParameter = _shortcutParams;
                    Trace.Verbose("ConnectString and RFCDetails are not set. In portal connections a GUI shortcut can be used to get the params. ShortcutParameter = " + shortcutParameter);                
                }

		// The cache is filled only after a successful build; if an exception is thrown above, the
		// next call tries again.
		_shortcutParamsParsed = true;
		_parsedShortcutParams = shortcutParameter;

                return shortcutParameter;
            }
        }

        /// <summary> Returns the description from SAPLOGON-Saproute-String or null </summary>
        /// <remarks> if ShortcutParams are set, no system name will be returned</remarks>
        public string GetSaplogonSystemDescriptionName()
        {        	
        	// A non-empty shortcut parameter replaces the saplogon entry, so an empty string is
        	// returned to keep both from being handed to the logon at once.
        	if (GetShortcutParameter().IsSet())
            	return "";
            else
				return _saplogonSystemDescriptionName;
        }

        /// <summary> Returns the uuid from SAPLOGON-Saproute-String or null </summary>
        /// <remarks> if ShortcutParams are set, no system uuid will be returned</remarks>
        public string GetSaplogonSystemDescriptionUuid()
        {
        	if (GetShortcutParameter().IsSet())
            	return "";
            else
				return _saplogonSystemDescriptionUuid;
        }

        /// <summary> Returns the url passed to WellaVex COM object </summary>
        public string GetUrl()
        {
            return _wellavexUrl.Url;
        }

        /// <summary> Returns the <see cref="com.sap.nw.nwbc.model.api.SncSsoLogonMode"/> of the connection </summary>
        public SncSsoLogonMode SncSsoMode
        {
            get { return _sncssoMode; }
        }

        /// <summary> Tells if mulif-session should be used and changed to portal-session within sessionmanager </summary>
        public bool ReuseConnection
        {
            get { return _reuseConnection; }
        }

        /// <summary> Tells if this is a wellavex-connection</summary>
        public bool IsGuiConnection
        {
            get { return _isGuiConnection; }
        }

        /// <summary> Returns a string representing the object </summary>
        public override string ToString()
        {
            // Calling ToString builds and caches the shortcut parameter as a side effect, because
            // it calls GetShortcutParameter.
            return   "WellavexUrl= "               + _wellavexUrl
                   + "; client= "                + GetClient()
                   + "; language= "              + GetLanguage()
                   + "; ParentalHwnd= "          + GetParentalHwnd()
                   + "; shortcutParams= "        + GetShortcutParameter()
                   + "; SaplogonSystemDescription= "
                                                 + GetSaplogonSystemDescriptionName()
                   + "; SNC-SSO-Mode= "          + _sncssoMode
                   + "; ReuseConnection= "       + _reuseConnection;
        }
    }
}
