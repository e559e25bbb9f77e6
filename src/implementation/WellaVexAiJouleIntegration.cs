/*
 * Carries one settable tri-state value, ShowJouleButton, behind the IWellaVexAiJouleIntegration
 * interface, with no logic of its own.
 */
using System.Windows.Forms;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
    public class WellaVexAiJouleIntegration: IWellaVexAiJouleIntegration
    { 
        /// <summary>
        /// Nothing assigns this here, so it starts at the default value of TriStateMode until a
        /// caller sets it.
        /// </summary>
        public TriStateMode ShowJouleButton { get; set; }
    }
}
