using System.Collections.Generic;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// Extra parameters of an event's answer; the values are XML text, already encoded.
    /// </summary>
    public class EncodedParameterMap : Dictionary<string, string>
    {
    }
}
