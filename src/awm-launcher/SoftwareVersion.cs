using System;

namespace zalnetec.awm.launcher
{
    public class SoftwareVersion
    {
        public static readonly SoftwareVersion INVALID_VERSION = new SoftwareVersion(new Version(0, 0, 0, 0));

        private readonly Version version;

        private SoftwareVersion(Version version)
        {
            this.version = version;
        }

        public static SoftwareVersion FromString(string versionString)
        {
            Version version;
            // TryParse gives false for null or non-numeric text such as "awm", so every unreadable
            // input returns the same INVALID_VERSION instance.
            if (Version.TryParse(versionString, out version))
            {
                return new SoftwareVersion(version);
            }
            return INVALID_VERSION;
        }

        public override string ToString()
        {
            return version.ToString();
        }
    }
}
