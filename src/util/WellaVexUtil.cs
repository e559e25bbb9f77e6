using System;
using com.sap.nw.nwbc.wellavex_com.api;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// Where the GUI program is installed and which version it is.
    /// </summary>
    public static class WellaVexUtil
    {
        /// <summary>
        /// The registry key of the machine that names the installation folder.
        /// </summary>
        public const string InstallationKey = "SOFTWARE\\Wellavex";
        public const string InstallationValue = "InstallDir";

        /// <summary>
        /// The installation folder; null when the GUI program is not registered.
        /// </summary>
        public static string WellaVexDir
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(InstallationKey))
                {
                    return key?.GetValue(InstallationValue) as string;
                }
            }
        }

        /// <summary>
        /// The installed version, read from the file version "major.minor.patchLevel.build" of the
        /// installed files; 0 and 0 when none is installed.
        /// </summary>
        public static void GetWellaVexVersion(out int major, out int patchLevel)
        {
            major = 0;
            patchLevel = 0;
            string[] parts = (WellavexEnvironment.WellaVexVersion ?? "").Split('.');
            if (parts.Length >= 3)
            {
                int.TryParse(parts[0], out major);
                int.TryParse(parts[2], out patchLevel);
            }
        }

        public static bool IsRequiredWellavexVersionInstalled
        {
            get
            {
                GetWellaVexVersion(out int major, out int patchLevel);
                return major > WellavexEnvironment.MinWellavexVersion
                    || (major == WellavexEnvironment.MinWellavexVersion && patchLevel >= WellavexEnvironment.MinWellavexPatchlevel);
            }
        }
    }
}
