/*
 * Holds the patch and auth server settings read from realmlist XML; an unparsable launcher version
 * reads as 0.0.0.
 */
using System;

namespace EchoesLauncher.Common
{
    [Serializable]
    public class Realmlist
    {
        public string PatchServer;
        public string PatchUser;
        public string PatchPass;
        public string AuthServer;
        public string LauncherVersion;

        public Version LatestLauncherVersion => Version.TryParse(LauncherVersion, out var v) ? v : new Version("0.0.0");
    }
}
