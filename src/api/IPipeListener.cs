/*
 * Callbacks for pipe shutdown with a comment, and pipe startup with versions.
 */
namespace com.sap.nw.nwbc.wellavex_com.api
{
    public interface IPipeListener
    {
        void OnPipesShutdown(string comment);
        void OnPipeUpAndRunning(int protocolVersion, int productVersion);
    }
}
