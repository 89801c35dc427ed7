/*
 * Maps a plugin name to one shared instance. The name is prefixed with the plugin namespace,
 * resolved by reflection, created once and cached, so later calls with that name return the same
 * object.
 */
using System.Collections.Generic;

namespace XBook.Plugin
{
    public static class PluginFactory
    {
        private static readonly string NamespacePrefix = "XBook.Plugin.";

        private static Dictionary<string, PluginBase> Plugins = new Dictionary<string, PluginBase>();

        public static PluginBase Create(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                if (!Plugins.ContainsKey(name))
                {
                    System.Type type = System.Type.GetType(NamespacePrefix + name);
                    if (type == null)
                    {
                        // Unknown names are not cached, so each call repeats the lookup.
                        return null;
                    }
                    Plugins[name] = System.Activator.CreateInstance(type) as PluginBase;
                }
                return Plugins[name];
            }
            return null;
        }
    }
}
