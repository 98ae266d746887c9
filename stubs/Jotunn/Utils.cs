// Small working replacement for Jotunn.Utils: the network compatibility attribute the plug-in carries.
using System;

namespace Jotunn.Utils
{
    /// <summary>How strictly a client's copy of the mod must match the server's; read by the host, nothing else.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }

    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 2,
    }

    public enum VersionStrictness
    {
        Minor = 2,
    }
}
