/*
 * Exposes a readable and writable three-state setting for showing the Joule button.
 */
namespace com.sap.nw.nwbc.wellavex_com.api
{
    public interface IWellaVexAiJouleIntegration
    {
        TriStateMode ShowJouleButton { get; set; }
    }
}
