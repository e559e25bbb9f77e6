/*
 * Starts an executable directly, without the shell, and turns any start failure into a logged
 * error and a null result.
 */
using System;
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util
{
    public static class SystemUtil
    {
        /// <summary>
        /// Starts a program; null when it could not be started.
        /// </summary>
        public static Process StartProcessWithoutExceptions(string exe, string args)
        {
            try
            {
                // With UseShellExecute off, exe must name an executable, not a document or link.
                return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to start " + exe);
                return null;
            }
        }
    }
}
