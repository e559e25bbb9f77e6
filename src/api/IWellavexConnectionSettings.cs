/*
 * Read-only contract describing where and how a session connects: the target system and logon
 * data, what to start after logon, the parent window handle, and connection flags.
 */
using System;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    public interface IWellavexConnectionSettings
    {
        String GetSystemId();
        String GetHost();
        String GetService();
        String GetLanguage();
        String GetClient();
        String GetTransaction();
        String GetTransactionParameter();
        string GetShortcutParameter();

        String GetSaplogonSystemDescriptionName();
        String GetSaplogonSystemDescriptionUuid();

        IntPtr GetParentalHwnd();

        /// <summary>
        /// Unlike the getter methods above, these are properties, and they have no setters here.
        /// </summary>
        SncSsoLogonMode SncSsoMode { get; }
        Boolean ReuseConnection { get; }

        Boolean IsRemoteSystemCall();
        String GetXappState();

        Boolean IsGuiConnection { get; }
    } // IWellavexConnectionSettings
}
