namespace OdinNeverMisses
{
    /// <summary>
    /// Also used by both load messages in Plugin.
    /// </summary>
    internal static class PluginInfo
    {
        // Must match the [BepInPlugin] attribute.
        public const string Version = "1.0.1";
    }
}
