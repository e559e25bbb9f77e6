namespace com.sap.nw.nwbc.util.trace.ambit
{
    public static class Ambits
    {
        /// <summary>
        /// Marker of the trace written by this component.
        /// </summary>
        public class WellaVex
        {
        }
    }
}
