/*
 * The constants that the mod loader's build props would generate for this plug-in.
 */
namespace LakeNoodle;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "alravio.lakenoodle";
    public const string PLUGIN_NAME = "LakeNoodle";
    public const string PLUGIN_VERSION = "1.0.11";
}
