using System.Threading.Tasks;

namespace com.sap.nw.nwbc.wellavex_com.api
{
    /// <summary>
    /// IWellaVexLogonDialogListener
    /// A listener for WellaVex adding/modifying connection/shortcut entry events.
    /// </summary>
    public interface IWellaVexLogonDialogListener
    {
        /// <summary>
        /// These are asynchronous, so callers should await them before reading the saved entries.
        /// </summary>
        Task OnConnectionEntryCreated(IWellavexEvent msg);
        Task OnConnectionEntryModified(IWellavexEvent msg);
        Task OnShortcutEntryCreated(IWellavexEvent msg);
        Task OnShortcutEntryModified(IWellavexEvent msg);
    }
}
