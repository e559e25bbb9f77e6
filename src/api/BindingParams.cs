namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// Option identifiers for batch and RFC connection settings. Each member's number is its
    /// position in the list (the first is 0, the last is 25), so inserting or reordering members
    /// changes the numbers of every member after it.
    /// </summary>
    public class BindingParams
    {
        /// <summary>
        /// Any code that stores or exchanges these identifiers as integers depends on this order.
        /// Append new members at the end to keep existing numbers.
        /// </summary>
        public enum BPARAM_ID
        {
            BPARM_ID_BATCH_LOGIN_MODULE_NAME, // name of batch login module
            BPARM_ID_BATCH_LOGIN_NAME, // name of user for batch login
            BPARM_ID_BATCH_LOGIN_PWD, // password for user for batch login
            BPARM_ID_BATCH_LOGIN_PROPS, // properties for batch login
            BPARM_ID_BATCH_CT_ENABLED, // enable batch container tracking
            BPARM_ID_BATCH_OP_TIMEOUT, // operation timeout for batch connections (RFC backend)
            BPARM_ID_APPL_SERVER, // application server host name ...
            BPARM_ID_APPL_TIMEOUT, // idle timeout in seconds for all connections
            BPARM_ID_BATCH_UPDATE_TYPE, // type of batch update (RFC backend)
            BPARM_ID_BATCH_COUNTER_FILE, // file name for (RFC) batch counter
            BPARM_ID_BATCH_USER_NAME, // server account used for RFC batch login
            BPARM_ID_BATCH_LANGUAGE, // short language for RFC batch login
            BPARM_ID_RFC_TRFC_CLIENT, // RFC client used for tunneling
            BPARM_ID_BATCH_SERVER, // server used by batch connections
            BPARM_ID_BATCH_SERVICE, // service used by batch connections
            BPARM_ID_BATCH_APPL_TIMEOUT, // idle timeout in seconds for batch connections
            BPARM_ID_BATCH_STICKYHTTP, // HTTP STICKY mode used for batch connections
            BPARM_ID_KEEPALIVE_METHOD, // the method to do keep-alive connenction
            BPARM_ID_BATCH_PROXY_HOST, // the batch proxy host
            BPARM_ID_BATCH_PROXY_SERVICE, // the batch proxy service
            BPARM_ID_BATCH_REAL_SERVER, // the batch real server host
            BPARM_ID_BATCH_REAL_SERVICE, // the batch real server service
            BPARM_ID_BATCH_SNC_NAME, // the SNC batch name for RFC or BPS
            BPARM_ID_BATCH_SNC_MODE, // the SNC batch mode for RFC or BPS
            BPARM_ID_BATCH_SSO, // Whether to allow single sign-on for batch connections
            BPARM_ID_BATCH_SAP_SUFFIX // set batch SAP suffix
        }
    }
}
