using System;
using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    public interface IWellavexEvent
    {
        /// <summary>
        /// The name of this event (e.g. "SessionCreate").
        /// (The name of the event is always the first named parameter in an event-string.)
        /// </summary>
        String GetEventName();

        /// <summary>
        /// Access to the current session id.
        /// </summary>
        string SessionId { get; set; }


        /// <summary>
        /// If this event has an attached hresult, this one is extracted into the result buffer.
        /// </summary>
        /// <param name="value">HRESULT.T.S_OK for example, or anything else.</param>
        /// <returns>Success.</returns>
        bool GetHR(out HRESULT.T value);
        /// <summary>
        /// Like GetHR, returns false when the event carries no such value.
        /// </summary>
        bool GetErrorDescription(out string value);

        /// <summary>
        /// Get a named string parameter from this event's parameter list.
        /// </summary>
        /// <param name="strParamName">The name of the parameter to retrieve.</param>
        /// <param name="value">The parameter's value on success.</param>
        /// <returns>Success</returns>
        bool GetValue(String strParamName, out String value);
        /// <summary>
        /// Get a named integer parameter from this event's parameter list.
        /// </summary>
        /// <param name="strParamName">The name of the parameter to retrieve.</param>
        /// <param name="value">The parameter's value on success.</param>
        /// <returns>Success.</returns>
        bool GetValue(String strParamName, out int value);
        /// <summary>
        /// Get a named integer parameter from this event's parameter list.
        /// </summary>
        /// <param name="strParamName">The name of the parameter to retrieve.</param>
        /// <param name="value">The parameter's value on success.</param>
        /// <returns>Success.</returns>
        bool GetValue(String strParamName, out UInt32 value);
        /// <summary>
        /// Get a named boolean parameter from this event's parameter list.
        /// Note: The parameter's value should be 0 or 1, any other text value is evaluated as FALSE without error.
        /// </summary>
        /// <param name="strParamName">The name of the parameter to retrieve.</param>
        /// <param name="value">The parameter's value on success.</param>
        /// <returns>Success.</returns>
        bool GetValue(String strParamName, out bool value);
        /// <summary>
        /// Get a named handle parameter from this event's parameter list.
        /// </summary>
        /// <param name="strParamName">The name of the parameter to retrieve.</param>
        /// <param name="value">The parameter's value on success.</param>
        /// <returns>Success.</returns>
        bool GetValue(String strParamName, out IntPtr value);
        /// <summary>
        /// Get an Enumerator for all (named) parameters.
        /// The (unnamed) event name and HR values are prepended to the map, before parsing.
        /// </summary>
        Dictionary<String, string>.Enumerator GetParamEnumerator();
    }
}
