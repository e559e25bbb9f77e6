/*
 * Delegate types for handling received events, for answering an event by filling an encoded
 * parameter map passed by reference, and for fetching current AccSettings and appearance.
 */
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.settings;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    public delegate void EventAnsweredHandler(IWellavexEvent msg, ref EncodedParameterMap encodedParamMap);
    public delegate void EventResceivedHandler(IWellavexEvent msg);

    public delegate AccSettings GetCurrentAccSetting();
    public delegate WellavexEnvironment.WellavexAppearance GetWellavexAppearance();
}
