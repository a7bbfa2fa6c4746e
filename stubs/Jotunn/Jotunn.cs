// A plain stand-in for the Jotunn modding library, written for this project (not Jotunn's code):
// the library's plug-in (so dependants load after it), the network compatibility attribute and the
// configuration manager attributes. With one local peer there is no handshake to enforce.
using System;
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn", ModName = "Jotunn", Version = "2.30.2";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

/// <summary>Display hints a plug-in attaches to a config entry; IsAdminOnly marks server-synchronized ones.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
