using System;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// Connection routing values read from the path part of a launch address. They are passed
    /// between WellavexUrl instances so clones keep the same routing.
    /// </summary>
    public class ItsParams
    {
        /// <summary>
        /// These routing fields are filled from the matching ';~name=' path parameters by
        /// ItsParamObject, and copied back into a new instance by the part-based constructor. That
        /// is how Clone keeps them.
        /// </summary>
        public string LoginGroup;        
        public string RouteString;       
        public string MessageServer;     
        public string SncQoP;            
        public string SncName;           
        public string RfcHostName;
        public string ConnectString;

        /// <summary>
        /// True when the parsed address carried an 'isLocal' path parameter with a non-empty value;
        /// the constructor then writes ';isLocal=true' again.
        /// </summary>
        public bool IsLocal;
    }


    /// <summary>
    /// This class parses a given Wellavex url and extracts the values of the system-id, host, service (which contains also the required port) and the initial-transaction.
    /// For this purpose various string examinations have to be achieved.
    /// 
    /// </summary>
    public class WellavexUrl
    {
        /// <summary>
        /// Each theme has two string forms: a short name from ThemeToString and a query value from
        /// ThemeToUrlParamValue. ThemeFromString accepts some of both forms.
        /// </summary>
        public enum Theme
        {
            None = 0,
            Default = 1,
            Nova = 2,
            Corbu = 3,
            HCB = 4,
            BlueCrystal = 5,
            Belize = 6,
            BelizeHcb = 7,
            BelizeHcw = 8,
            QuartzLight = 9,
            QuartzDark = 10,
            FioriHCB = 11,
            FioriHCW = 12,
            Horizon = 13,
            HorizonDark = 14
        }

        /// <summary>
        /// None and Default both give "default"; a value outside the enum gives null.
        /// </summary>
        public static string ThemeToString(Theme theTheme)
        {    
            switch (theTheme)
            {
                case Theme.None:
                case Theme.Default:
                    return "default";
                case Theme.Nova:
                    return "nova";
                case Theme.Corbu:
                    return "corbu";
                case Theme.HCB:
                    return "hcb";
                case Theme.BlueCrystal:
                    return "bluecrystal";
                case Theme.Belize:
                    return "belize";
                case Theme.BelizeHcb:
                    return "sap_belize_hcb";
                case Theme.BelizeHcw:
                    return "sap_belize_hcw";
                case Theme.QuartzLight:
                    return "quartz";
                case Theme.QuartzDark:
                    return "quartz_dark";
                case Theme.FioriHCB:
                    return "sap_fiori_hcb";
                case Theme.FioriHCW:
                    return "sap_fiori_hcw";
                case Theme.Horizon:
                    return "horizon";
                case Theme.HorizonDark:
                    return "horizon_dark";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null for None and Default, so the constructor and AdaptInternalUrl then leave
        /// out the sap-theme query parameter.
        /// </summary>
        private static string ThemeToUrlParamValue(Theme theTheme)
        {
            switch (theTheme)
            {
                case Theme.None:
                case Theme.Default:
                    return null;
                case Theme.Nova:
                    return "sap_tradeshow_plus";
                case Theme.Corbu:
                    return "sap_corbu";
                case Theme.HCB:
                    return "sap_hcb";
                case Theme.BlueCrystal:
                    return "sap_bluecrystal";
                case Theme.Belize:
                    return "sap_belize";
                case Theme.BelizeHcb:
                    return "sap_belize_hcb";
                case Theme.BelizeHcw:
                    return "sap_belize_hcw";
                case Theme.QuartzLight:
                    return "sap_fiori_3";
                case Theme.QuartzDark:
                    return "sap_fiori_3_dark";
                case Theme.FioriHCB:
                    return "sap_fiori3_hcb";
                case Theme.FioriHCW:
                    return "sap_fiori3_hcw";
                case Theme.Horizon:
                    return "sap_horizon";
                case Theme.HorizonDark:
                    return "sap_horizon_dark";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Matching ignores case, so "SAP_BELIZE" and "belize" both give Belize. A missing value
        /// gives Corbu, not None. A non-empty name that matches no branch gives None.
        /// </summary>
        public static Theme ThemeFromString(string strTheme)
        {
            Theme theTheme = Theme.None;

            if (!strTheme.IsSet())
            {
                // This branch runs when no sap-theme query parameter was found, because
                // ParseUrlParam then returns null.
                theTheme = Theme.Corbu;
            }
            else if (string.Compare(strTheme, "corbu", true) == 0 || string.Compare(strTheme, "sap_corbu", true) == 0)
            {
                theTheme = Theme.Corbu;
            }
            else if (string.Compare(strTheme, "sap_hcb", true) == 0)
            {
                theTheme = Theme.HCB;
            }
            else if (string.Compare(strTheme, "bluecrystal", true) == 0 || string.Compare(strTheme, "sap_bluecrystal", true) == 0)
            {
                theTheme = Theme.BlueCrystal;
            }
            else if (string.Compare(strTheme, "belize", true) == 0 || string.Compare(strTheme, "sap_belize", true) == 0)
            {
                theTheme = Theme.Belize;
            }
            else if (string.Compare(strTheme, "sap_belize_hcb", true) == 0)
                theTheme = Theme.BelizeHcb;
            else if (string.Compare(strTheme, "sap_belize_hcw", true) == 0)
                theTheme = Theme.BelizeHcw;
            else if (string.Compare(strTheme, "quartz", true) == 0 || string.Compare(strTheme, "sap_fiori_3", true) == 0)
                theTheme = Theme.QuartzLight;
            else if (string.Compare(strTheme, "quartz_dark", true) == 0 || string.Compare(strTheme, "sap_fiori_3_dark", true) == 0)
                theTheme = Theme.QuartzDark;
            else if (string.Compare(strTheme, "sap_fiori_hcb", true) == 0 || string.Compare(strTheme, "sap_fiori3_hcb", true) == 0)
                theTheme = Theme.FioriHCB;
            else if (string.Compare(strTheme, "sap_fiori_hcw", true) == 0 || string.Compare(strTheme, "sap_fiori3_hcw", true) == 0)
                theTheme = Theme.FioriHCW;
            else if (string.Compare(strTheme, "horizon_dark", true) == 0 || string.Compare(strTheme, "sap_horizon_dark", true) == 0)
                theTheme = Theme.HorizonDark;
            else if (string.Compare(strTheme, "horizon", true) == 0 || string.Compare(strTheme, "sap_horizon", true) == 0)
                theTheme = Theme.Horizon;

            return theTheme;
        }

        /// <summary>
        /// Create WellavexUrl object from URL string 
        /// </summary>
        /// <param name="encodedUrl">The Webgui/Wellavex URL</param>
        public WellavexUrl(string encodedUrl) {
            // Setting Url stores the string and calls Parse. _bParsed is still false here, so the
            // full parse runs now, not on the first getter.
            this._service = null;
            this.Url = encodedUrl;
        }

        /// <summary>
        /// Constructs a WellavexUrl from the current one but adapts the transaction string
        /// </summary>
        public WellavexUrl Clone(string anotherTransaction)
        {
            // _originalHost is set only by the Host setter. A differing value means the clone is
            // built from the replaced host, not from the one in the parsed address.
            if (this._originalHost.IsSet() && this._host != this._originalHost)
            {
                Log.Warn("Using of a WellavexUrl clone method where the host property was pimped before and which changes the host of the new created/cloned wellavexUrl !!!!!!!");
                Log.Verbose("OriginalHost=" + _originalHost + " => actualHost=" + _host);
            }
            // The clone gets a freshly built address from the current fields and the same routing
            // values through ItsParamObject. Its Url and PimpedUrl are the same string.
            return new WellavexUrl(_protocol, _host,
                _port, _path, _client, _language, _user, _systemId, _service, anotherTransaction, _decodedParams, _theme, ItsParamObject);
        }

        /// <summary>
        /// Replaces system id, transaction, host, client and port. The protocol, path, language,
        /// user, service, params, theme and routing values come from this instance.
        /// </summary>
        public WellavexUrl Clone(string anotherSystemId, string anotherTransaction, string anotherHost, string anotherClient, string anotherPort)
        {
            if (this._originalHost.IsSet() && this._host != this._originalHost)
            {
                Log.Warn("Using of a WellavexUrl clone method where the host property was pimped before and which changes the host of the new created/cloned wellavexUrl !!!!!!!");
                Log.Verbose("OriginalHost=" + _originalHost + " => actualHost=" + _host);
            }
            return new WellavexUrl(_protocol, anotherHost, anotherPort, _path, anotherClient, _language, _user, anotherSystemId, _service, anotherTransaction, _decodedParams, _theme, ItsParamObject);
        }

        /// <summary>
        /// Same as the overload above, except that the protocol can also be replaced.
        /// </summary>
        public WellavexUrl Clone(string anotherSystemId, string anotherTransaction, string anotherProtocol, string anotherHost, string anotherPort, string anotherClient)
        {
            if (this._originalHost.IsSet() && this._host != this._originalHost)
            {
                Log.Warn("Using of a WellavexUrl clone method where the host property was pimped before and which changes the host of the new created/cloned wellavexUrl !!!!!!!");
                Log.Verbose("OriginalHost=" + _originalHost + " => actualHost=" + _host);
            }
            return new WellavexUrl(anotherProtocol, anotherHost, anotherPort, _path, anotherClient, _language, _user, anotherSystemId, _service, anotherTransaction, _decodedParams, _theme, ItsParamObject);
        }

        /// <summary>
        /// Keeps the current system id and replaces only the transaction.
        /// </summary>
        public WellavexUrl CloneFromOriginal(string anotherTransaction)
        {
            return CloneFromOriginal(this._systemId, anotherTransaction);
        }

        public WellavexUrl CloneFromOriginal(string anotherSystemId, string anotherTransaction)
        {
            // we will use once the originl taken from the given Url instead of using the pimped host.
            string theHost = _host;
            // Records whether the host was replaced, so the clone can receive the same replacement
            // after it is built.
            bool bRestoreTheHost = false;
            if (this._originalHost.IsSet() && this._host != this._originalHost)
            {
                theHost = _originalHost;
                bRestoreTheHost = true;
            }
            // Building with the original host gives the clone a Url that matches the address first
            // parsed.
            WellavexUrl theOriginalClone = new WellavexUrl(_protocol, theHost,
                _port, _path, _client, _language, _user, anotherSystemId, _service, anotherTransaction, _decodedParams, _theme, ItsParamObject);
            // Setting Host on the clone stores the original host in its _originalHost and rebuilds
            // its PimpedUrl with the replaced host. The clone's Url keeps the original host.
            if (bRestoreTheHost) theOriginalClone.Host = this._host;

            return theOriginalClone;
        }

        public WellavexUrl(string protocol, string host, string httpPort, string webGuiPath, string client,
            string language, string user, string systemId, string service, string transaction, string decodedParams, Theme theTheme, ItsParams itsParams = null)
        {

            this._protocol = protocol;
            this._port = httpPort;
            this._path = webGuiPath;
            this._systemId = systemId;
            this._host = host;
            this._service = service;
            this._transaction = transaction;
            this._decodedParams = decodedParams;
            this._language = language;
            this._client = client;
            this._user = user;
            this._theme = theTheme;
            // Without ItsParams, the routing fields keep their null defaults and no routing path
            // parameters are written.
            if (itsParams != null)
            {
                this._rfcHostName   = itsParams.RfcHostName;
                this._loginGroup    = itsParams.LoginGroup;
                this._messageServer = itsParams.MessageServer;
                this._routeString   = itsParams.RouteString;
                this._sncName       = itsParams.SncName;
                this._sncQoP        = itsParams.SncQoP;
                this._connectString = itsParams.ConnectString;
                this._isLocal       = itsParams.IsLocal;
            }

            // Marks the instance as parsed, so the getters return these fields and never re-read
            // the built address.
            _bParsed = true;

            string turl = protocol + "://";
            turl += _host;
            if (_port.IsSet()) turl += ":" + _port;
            // An empty path falls back to the default webgui path, and the field keeps that
            // default.
            if (!this._path.IsSet()) this._path = "/sap/bc/gui/sap/its/webgui";
            turl += _path;
            // Each path parameter is written only when set and is URL-encoded, so a value holding
            // ';' or '?' cannot cut the parameter short when ParsePathParam reads it back.
            if (_systemId.IsSet()) turl += ";~sysid=" + EncodingTools.EncodeUrl(_systemId);
            if (_service.IsSet()) turl += ";~service=" + EncodingTools.EncodeUrl(_service);
            if (_loginGroup.IsSet()) turl += ";~loginGroup=" + EncodingTools.EncodeUrl(_loginGroup);
            if (_messageServer.IsSet()) turl += ";~messageServer=" + EncodingTools.EncodeUrl(_messageServer);
            if (_rfcHostName.IsSet()) turl += ";~rfcHostName=" + EncodingTools.EncodeUrl(_rfcHostName);
            if (_connectString.IsSet()) turl += ";~connectString=" + EncodingTools.EncodeUrl(_connectString);
            if (_routeString.IsSet()) turl += ";~routeString=" + EncodingTools.EncodeUrl(_routeString);
            if (_sncName.IsSet()) turl += ";~sncNameR3=" + EncodingTools.EncodeUrl(_sncName);
            if (_sncQoP.IsSet()) turl += ";~sncQoPR3=" + EncodingTools.EncodeUrl(_sncQoP);
            if (_isLocal) turl += ";isLocal=true";

            // A '*' prefix followed by a space-separated params part is the form ParseWebguiUrl
            // splits back into transaction and DecodedParams.
            string param = "~transaction=";
            if (_decodedParams.IsSet())
            {
                param += "*" + EncodingTools.EncodeUrl(_transaction) + " " + EncodingTools.EncodeUrl(_decodedParams);
            }
            else
            {
                param += EncodingTools.EncodeUrl(_transaction);
            }
            param += "&~nosplash=1";

            if (_client.IsSet()) param += "&sap-client=" + EncodingTools.EncodeUrl(_client);
            if (_language.IsSet()) param += "&sap-language=" + EncodingTools.EncodeUrl(_language);
            if (_user.IsSet()) param += "&sap-user=" + EncodingTools.EncodeUrl(_user);
            string tUrlParam = WellavexUrl.ThemeToUrlParamValue(_theme);
            if (tUrlParam.IsSet())
                param += "&sap-theme=" + EncodingTools.EncodeUrl(tUrlParam);

            // param always holds at least the transaction and nosplash entries, so the query part
            // is always added.
            if (param.IsSet()) turl += "?" + param;

            // Url and PimpedUrl start equal. Only AdaptInternalUrl can make them differ later.
            this._url = PimpedUrl = turl;
        }

        /// <summary>
        /// Rebuilds PimpedUrl after a setter and leaves _url unchanged. It writes only the sysid,
        /// service, rfcHostName and isLocal path parameters; login group, message server, route
        /// string, connect string and SNC values are not written.
        /// </summary>
        private void AdaptInternalUrl()
        {
            string turl = _protocol + "://";
            turl += _host;
            if (_port.IsSet()) turl += ":" + _port;
            // Like the constructor, an empty path is set to the default path in the field itself.
            if (!this._path.IsSet()) this._path = "/sap/bc/gui/sap/its/webgui";
            turl += _path;
            if (_systemId.IsSet()) turl += ";~sysid=" + EncodingTools.EncodeUrl(_systemId);
            if (_service.IsSet()) turl += ";~service=" + EncodingTools.EncodeUrl(_service);
            if (_rfcHostName.IsSet()) turl += ";~rfcHostName=" + EncodingTools.EncodeUrl(_rfcHostName);
            if (_isLocal) turl += ";isLocal=true";

            string param = "~transaction=";
            if (_decodedParams.IsSet())
            {
                param += "*" + EncodingTools.EncodeUrl(_transaction) + " " + EncodingTools.EncodeUrl(_decodedParams);
            }
            else
            {
                param += EncodingTools.EncodeUrl(_transaction);
            }
            param += "&~nosplash=1";

            if (_client.IsSet()) param += "&sap-client=" + EncodingTools.EncodeUrl(_client);
            if (_language.IsSet()) param += "&sap-language=" + EncodingTools.EncodeUrl(_language);
            if (_user.IsSet()) param += "&sap-user=" + EncodingTools.EncodeUrl(_user);
            string tUrlParam = WellavexUrl.ThemeToUrlParamValue(_theme);
            if (tUrlParam.IsSet())
                param += "&sap-theme=" + EncodingTools.EncodeUrl(tUrlParam);

            if (param.IsSet()) turl += "?" + param;

            this.PimpedUrl = turl;
        }

        /// <summary>
        /// The address first given, or the one built by the part-based constructor. Setters never
        /// change it.
        /// </summary>
        public string Url {
            get {
                return _url;
            }
            private set
            {
                // Both copies start from the same string before parsing.
                _url = PimpedUrl = value;
                Parse();
            }
        }

        /// <summary>
        /// The address as currently built. It differs from Url once Host, Service, Transaction,
        /// Language or RfcHostName has been set.
        /// </summary>
        public string PimpedUrl { get; private set; }

        /// <summary>
        /// Addresses starting with this prefix, compared by case, are parsed as the older form. All
        /// others are parsed as webgui addresses.
        /// </summary>
        private const string WellavexPrefix = "wellavex://";

        private string _url;
        /// <summary>
        /// False only for instances built from a string that have not been parsed yet. Parse sets
        /// it once it has run.
        /// </summary>
        private bool _bParsed = false;
        private string _systemId = null;
        private string _host = null;
        /// <summary>
        /// The host held before the most recent change through the Host setter. A second change
        /// overwrites it with the host before that change.
        /// </summary>
        private string _originalHost = null;
        private string _port = null;
        /// <summary>
        /// Pre-set values survive parsing: ParseWebguiUrl reads ~service or ~instance only when
        /// this is still unset.
        /// </summary>
        private string _service = null;
        private string _transaction = null;
        /// <summary>
        /// For webgui addresses, this holds the text after the first space of the transaction
        /// value. For the older form, it holds the query pairs joined as 'name=value;name=value'.
        /// </summary>
        private string _decodedParams = null;
        private string _language = null;
        private string _client = null;
        private string _user = null;
        private Theme _theme = Theme.None;
        private string _nwbcContext = null;
        private string _protocol = null;
        /// <summary>
        /// WebGui path
        /// </summary>
        private string _path = null;
        private string _loginGroup = null;
        private string _routeString = null;
        private string _messageServer = null;
        private string _sncQoP = null;
        private string _sncName = null;
        private string _rfcHostName = null;
        private string _connectString = null;
        private bool _isLocal = false;
        private string _xappState = null;

        public string Protocol
        {
            get
            {
                // Each getter triggers the one-time parse first. Reading properties of a
                // string-built instance is therefore what fills the fields.
                Parse();
                return _protocol;
            }
        }

        public string Port
        {
            get
            {
                Parse();
                return _port;
            }
        }

        public string SystemId
        {
            get
            {
                Parse();
                return _systemId;
            }
        }

        public string Host
        {
            get
            {
                Parse();
                return _host;
            }
            set
            {
                // _originalHost changes only on a real change. Assigning the current host again
                // keeps the earlier record.
                if (_host != value)
                {
                    _originalHost = _host;
                }
                _host = value;
                // Only PimpedUrl is rebuilt; Url still shows the old host.
                AdaptInternalUrl();
            }
        }

        public string Path
        {
            get
            {
                Parse();
                return _path;
            }
        }

        public string Service
        {
            get
            {
                Parse();
                return _service;
            }
            set
            {
                // AdaptInternalUrl then writes the new value as ';~service=' in PimpedUrl, or
                // leaves it out when it is empty.
                _service = value;
                AdaptInternalUrl();
            }
        }

        public string Transaction
        {
            get
            {
                Parse();
                return _transaction;
            }
            set {
                // The new transaction is combined with the existing DecodedParams when PimpedUrl
                // is rebuilt.
                _transaction = value;
                AdaptInternalUrl();
            }
        }

        public string DecodedParams
        {
            get
            {
                Parse();
                return _decodedParams;
            }
        }

        public string Language
        {
            get
            {
                Parse();
                return _language;
            }
            set {
                _language = value;
                AdaptInternalUrl();
            }
        }

        public string Client
        {
            get
            {
                Parse();
                return _client;
            }
        }

        public string XappState
        {
            get
            {
                Parse();
                return _xappState;
            }
            set
            {
                // Stored only. The built address never contains it; it is read from the
                // sap-xapp-state-data query parameter.
                _xappState = value;
            }
        }

        public string User
        {
            get
            {
                Parse();
                return _user;
            }
        }

        public string NWBCContext
        {
            get
            {
                Parse();
                return _nwbcContext;
            }
            set
            {
                // Stored only. The built address never contains it; it is read from the
                // sap-nwbc-context query parameter.
                _nwbcContext = value;
            }
        }

        public Theme ThemeName
        {
            get
            {
                Parse();
                return _theme;
            }
        }

        public string LoginGroup
        {
            get
            {
                Parse();
                return _loginGroup;
            }
        }

        public string RouteString
        {
            get
            {
                Parse();
                return _routeString;
            }
        }

        public string MessageServer
        {
            get
            {
                Parse();
                return _messageServer;
            }
        }

        public string SncQoP
        {
            get
            {
                Parse();
                return _sncQoP;
            }
        }

        public string SncName
        {
            get
            {
                Parse();
                return _sncName;
            }
        }

        public string RfcHostName
        {
            get
            {
                Parse();
                return _rfcHostName;
            }
            set
            {
                // This is one of the routing values AdaptInternalUrl writes into PimpedUrl.
                _rfcHostName = value;
                AdaptInternalUrl();
            }
        }

        public string ConnectString
        {
            get
            {
                Parse();
                return _connectString;
            }
        }

        public bool IsLocal
        {
            get
            {
                Parse();
                return _isLocal;
            }
        }

        /// <summary>
        /// If the URL does not hold an explicit host this field may be used as replacement.
        /// That is the case for the /sap/bc/gui/... URLs
        /// </summary>
        public string GuiServiceHost { get; set; }


        /// <summary>
        /// Chooses the parser once, by prefix. A null address returns without setting _bParsed, so
        /// a later getter tries again.
        /// </summary>
        private void Parse()
        {
            if (_bParsed)
            {
                return;
            }
            if (_url == null)
            {
                return;
            }

            if (!_url.StartsWith(WellavexUrl.WellavexPrefix))
            {
                // interpret it as WebGUI
                ParseWebguiUrl();
            }
            else
            {
                // interpret it as a "real" wellavex url
                ParseOldWellavexUrl();
            }

            _bParsed = true;
        }

        /// <summary>
        /// Parse Wellavex URL that looks like this:
        /// http[s]://host:[port]/[sap/bc/gui/sap/]its/webgui;~sysid=[sid];~service=[service];~instance=32[server-number];~loginGroup=[login-group];~sncQop=[snc-qop];LANGUAGE=x?~transaction=*[transaction params] [backend params];~nosplash=1?sap-client=[batch_client];[optional params]
        /// </summary>
        /// <param name="url">Webgui URL</param>
        /// <returns>Value of param if it exists or null otherwise</returns>
        private static string ParsePathParam(string url, string paramName)
        {
            string value = null;
            paramName = ";" + paramName + "=";

            int pos = url.IndexOf(paramName);
            if (pos >= 0)
            {
                pos += paramName.Length;
                int end, i1 = url.IndexOf(';', pos), i2 = url.IndexOf('?', pos);
                if (i1 == -1)
                {
                    end = i2;
                }
                else if (i2 == -1)
                {
                    end = i1;
                }
                else
                {
                    // When both delimiters exist, the nearer one ends the value, so a value before
                    // the query cannot absorb the '?' part.
                    end = i2 < i1 ? i2 : i1;
                }
                value = (end >= 0) ? url.Substring(pos, end - pos) : url.Substring(pos);
            }
            if (value == null)
                return null;
            return EncodingTools.DecodeUrl(value);
        }

        /// <summary>
        /// Finds 'name=' ignoring case and takes the text up to the next '&amp;' or the end. For
        /// "~transaction=SU01&amp;sap-client=100" and "sap-client" it gives "100". It returns null
        /// when the name is absent, otherwise the decoded value.
        /// </summary>
        private static string ParseUrlParam(string urlParams, string paramName)
        {
            string value = null;
            paramName = paramName + "=";

            int pos = urlParams.IndexOf(paramName, System.StringComparison.OrdinalIgnoreCase);
            if (pos >= 0)
            {
                pos += paramName.Length;
                int end = urlParams.IndexOf('&', pos);
                value = (end >= 0) ? urlParams.Substring(pos, end - pos) : urlParams.Substring(pos);
            }
            if (value == null)
                return null;
            else
                return EncodingTools.DecodeUrl(value);
        }


        /// <summary>
        /// Parse Wellavex URL that looks like this:
        /// http[s]://host:[port]/[sap/bc/gui/sap/]its/webgui;~sysid=[sid];~service=[service];~instance=32[server-number];~loginGroup=[login-group];~sncQop=[snc-qop];LANGUAGE=x?~transaction=*[transaction params] [backend params];~nosplash=1?sap-client=[batch_client];[optional params]
        /// </summary>
        private void ParseWebguiUrl()
        {
            // Note:
            // URLEncoding.StandardDecode(<actual URL>) cannot be used here,
            // because account information may contain special characters that cannot be parsed/decoded at this point

            string message = _url.Replace("%7e", "~").Replace("%7E", "~");

            // These fields start empty rather than null. An address missing a part leaves them as
            // "", though ParsePathParam can set _systemId back to null.
            _systemId = "";
            _decodedParams = "";
            _host = "";
            _transaction = "";

            int pos;

            int ix = message.IndexOf("://");

            if (ix >= 0)
            {
                _protocol = message.Substring(0, ix);
                message = message.Substring(ix + 3);
                int colonIx = message.IndexOf(':');
                int slashIx = message.IndexOf('/');
                // A colon after the first slash, or no colon at all, means no port is present, and
                // the host ends at the first slash. In "host/p:x" the colon belongs to the path.
                if (colonIx < 0 || colonIx > slashIx)
                {
                    pos = message.IndexOf('/');
                    if (pos >= 0)
                    {
                        _host = message.Substring(0, pos);
                        message = message.Substring(pos);
                    }
                }
                else
                {
                    // With "host:8443/path", colonIx is 4 and endPort is 9. Port becomes "8443",
                    // host "host", and message keeps "/path" onward.
                    int endPort = message.IndexOf('/', colonIx + 1);
                    _port = (endPort >= 0) ? message.Substring(colonIx + 1, endPort - (colonIx + 1)) : "";
                    _host = message.Substring(0, colonIx);
                    message = message.Substring(endPort);

                }
            }

            // The path ends at the first '?' or ';'. When one of them is the first character (pos
            // 0), the whole remaining text is kept as the path.
            pos = message.IndexOfAny(new[] { '?', ';' });
            if (pos > 0)
            {
                _path = message.Substring(0, pos);
            }
            else
            {
                _path = message;
            }

            _systemId = WellavexUrl.ParsePathParam(message, "~sysid");
            if (!this._service.IsSet())
            {
                _service = WellavexUrl.ParsePathParam(message, "~service");
                if (!this._service.IsSet())
                {
                    // Some versions of the gateway add "instance" instead of "service".
                    // In this case the server instance has to be prefixed with "32".
                    string instance = WellavexUrl.ParsePathParam(message, "~instance");
                    if (instance.IsSet())
                    {
                        // An instance value "00" becomes service "3200".
                        _service = "32" + instance;
                    }
                }
            }
            _loginGroup = WellavexUrl.ParsePathParam(message, "~loginGroup");
            _routeString = WellavexUrl.ParsePathParam(message, "~routeString");
            _messageServer = WellavexUrl.ParsePathParam(message, "~messageServer");
            _sncQoP = WellavexUrl.ParsePathParam(message, "~sncQoPR3");
            _sncName = WellavexUrl.ParsePathParam(message, "~sncNameR3");
            _rfcHostName = WellavexUrl.ParsePathParam(message, "~rfcHostName");
            _connectString = WellavexUrl.ParsePathParam(message, "~connectString");
            // Any non-empty 'isLocal' value counts as true, including "false".
            _isLocal = WellavexUrl.ParsePathParam(message, "isLocal").IsSet();

            // read following http parameters
            pos = message.IndexOf('?');
            if (pos >= 0)
            {
                // Query parameters are read from the text after the first '?'. Without one,
                // language, client, user, theme, context and xapp state keep their defaults.
                string urlParams = message.Substring(pos + 1);

                string fullTransactionValue = ParseUrlParam(urlParams, "~transaction");
                if (fullTransactionValue.IsSet())
                {
                    // remove initial "*" indicating that the transaction is treated as a backend transaction and
                    // hence not sanitized by ITS
                    bool pragmaTransaction = fullTransactionValue[0] == '*';
                    if (pragmaTransaction)
                    {
                        fullTransactionValue = fullTransactionValue.Substring(1);
                    }
                    // split transaction and backend params by first space found
                    pos = fullTransactionValue.IndexOf(' ');
                    // After decoding, "*SE38 P1=1" yields transaction "SE38" and DecodedParams
                    // "P1=1". Without a space, the whole value is the transaction and
                    // DecodedParams stays "".
                    if (pos >= 0)
                    {
                        _transaction = fullTransactionValue.Substring(0, pos);
                        _decodedParams = fullTransactionValue.Substring(pos).Trim();
                    }
                    else
                    {
                        _transaction = fullTransactionValue;
                    }
                }
                _language = WellavexUrl.ParseUrlParam(urlParams, "sap-language");
                _client = WellavexUrl.ParseUrlParam(urlParams, "sap-client");
                // With no sap-theme parameter, ThemeFromString receives null and the theme becomes
                // Corbu.
                _theme = ThemeFromString(WellavexUrl.ParseUrlParam(urlParams, "sap-theme"));
                _nwbcContext = WellavexUrl.ParseUrlParam(urlParams, "sap-nwbc-context");
                _user = WellavexUrl.ParseUrlParam(urlParams, "sap-user");
                _xappState = WellavexUrl.ParseUrlParam(urlParams, "sap-xapp-state-data");
            }

        }

        /// <summary>
        /// Parse Wellavex URL that looks like this:
        /// wellavex://[hostname]:[servicename]/sidname/TA?param=value&amp;param2=value2 
        /// </summary>
        private void ParseOldWellavexUrl()
        {
            // Note:
            // URLEncoding.StandardDecode(<actual URL>) cannot be used here,
            // because account information may contain special characters that cannot be parsed/decoded at this point

            string message = _url.Substring(WellavexUrl.WellavexPrefix.Length); // remove "wellavex://"

            _systemId = "";
            _decodedParams = "";
            _transaction = "";

            // With no ':', pos is -1, so the host is "" and Substring(0) keeps the whole text. The
            // same holds for the service split below.
            int pos = message.IndexOf(':');
            _host = pos >= 0 ? message.Substring(0, pos) : "";
            message = message.Substring(pos + 1);
            // For "host:3200/SID/TX?a=1&b=2", the host is "host" and the service "3200". Then the
            // system id is "SID", the transaction "TX" and DecodedParams "a=1;b=2". Protocol, port
            // and path stay null for this form.
            pos = message.IndexOf('/');
            _service = pos >= 0 ? message.Substring(0, pos) : "";
            message = message.Substring(pos + 1);
            pos = message.IndexOf('/');
            // Without a second '/', the system id stays "" and everything left is the transaction
            // with its query.
            if (pos >= 0)
            {
                _systemId = message.Substring(0, pos);
                message = message.Substring(pos + 1);
            }

            pos = message.IndexOf('?');
            if (pos >= 0)
            {
                _transaction = message.Substring(0, pos);
                message = message.Substring(pos + 1);

                // Reads one 'name=value' pair per pass until no text is left. Pairs are split at
                // '=' and then at the next '&'.
                do
                {
                    int apos = message.IndexOf('=');

                    // A trailing empty remainder ends the loop normally. Leftover text without '='
                    // logs an error and stops, keeping the pairs already collected.
                    if (apos < 0)
                    {
                        if (!message.IsSet())
                            break;

                        Log.Error("'=' missing in URL: " + message);
                        return;
                    }

                    string name = message.Substring(0, apos).Trim();
                    message = message.Substring(apos + 1);

                    apos = message.IndexOf('&');
                    string val;
                    if (apos >= 0)
                    {
                        val = message.Substring(0, apos);
                        message = message.Substring(apos + 1);
                    }
                    else
                    {
                        val = message;
                        message = string.Empty;
                    }
                    val = val.Trim();
                    // Pairs with an empty value after trimming are dropped and logged at debug
                    // level, so "a=&b=2" gives "b=2".
                    if (val.Length > 0)
                    {
                        // The ';' separator goes only between pairs, never before the first one.
                        if (_decodedParams.Length > 0)
                        {
                            _decodedParams += ";";
                        }

                        _decodedParams += name;
                        _decodedParams += "=";
                        _decodedParams += val;
                    }
                    else
                    {
                        Log.Debug("Ignoring empty URL parameter '", val, "'\nURL:", _url);
                    }
                } while (message.Length > 0);
            }
            else
            {
                // Without a query, the rest of the text is the transaction and DecodedParams stays
                // "".
                _transaction = message;
            }
        }

        public override string ToString()
        {
            // Goes through the getters, so calling it on an unparsed instance runs the parse
            // first.
            return "TA:'" + this.Transaction + "', SystemID:" + this.SystemId + ",host:" + this.Host + ",service:" +
                   this.Service + ",decodedParams:" + this.DecodedParams;
        }

        public ItsParams ItsParamObject
        {
            // Each call returns a new snapshot object. It reads the fields directly without
            // calling Parse first.
            get
            {
                ItsParams resultItsParams = new ItsParams();
                {
                    resultItsParams.LoginGroup    = _loginGroup;
                    resultItsParams.MessageServer = _messageServer;
                    resultItsParams.RfcHostName   = _rfcHostName;
                    resultItsParams.RouteString   = _routeString;
                    resultItsParams.SncName       = _sncName;
                    resultItsParams.SncQoP        = _sncQoP;
                    resultItsParams.ConnectString = _connectString;

                    resultItsParams.IsLocal       = _isLocal;
                }
                return resultItsParams;
            }
        }
    }
}
