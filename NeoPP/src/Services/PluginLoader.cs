/*
 * Finds plugin DLLs in the plugins folder under the data root. Each DLL is loaded into its own
 * AssemblyLoadContext, so its dependencies resolve from its own folder while the plugin interface
 * assembly stays shared with the host. Every concrete exported INeoPlugin type is created and
 * initialised with the host view that the caller's hostFor gives it. A plugin whose Initialize
 * throws is still listed, with Error set. A file that fails to load adds a message to Errors.
 */
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.Loader;
using NeoPP.Plugins;

namespace NeoPP.Services
{
    /// <summary>
    /// Pairs a plugin instance with the DLL it came from; Commands starts empty.
    /// </summary>
    public sealed class LoadedPlugin
    {
        public LoadedPlugin(INeoPlugin plugin, string path)
        {
            Plugin = plugin;
            Path = path;
            Commands = new List<(string, Action, string?)>();
        }

        public INeoPlugin Plugin { get; }
        public string Path { get; }
        public List<(string Header, Action Run, string? Shortcut)> Commands { get; }
        /// <summary>
        /// Holds the exception message when Initialize threw; otherwise null.
        /// </summary>
        public string? Error { get; set; }
    }

  

    /// <summary>
    /// Lädt Plugins aus dem Plugin-Ordner.
    /// </summary>
    public sealed class PluginLoader
    {
        public List<LoadedPlugin> Plugins { get; } = new();
        public List<string> Errors { get; } = new();

        /// <summary>Plugin-Ordner im Datenordner.</summary>
        public static string Folder => Path.Combine(AppPaths.Root, "plugins");

        /// <summary>
        /// Lädt alle Plugins; <paramref name="hostFor"/> liefert je Plugin die Host-Sicht,
        /// die es beim Initialisieren erhält.
        /// </summary>
        public void LoadAll(Func<LoadedPlugin, IEditorHost> hostFor)
        {
            Directory.CreateDirectory(Folder);
            // Accepts Name/Name.dll inside a subfolder, e.g. plugins/Foo/Foo.dll, as well as any
            // DLL placed directly in the folder.
            var candidates = Directory.EnumerateDirectories(Folder)
                .Select(d => Path.Combine(d, Path.GetFileName(d) + ".dll"))
                .Where(File.Exists)
                .Concat(Directory.EnumerateFiles(Folder, "*.dll"));
            foreach (var file in candidates)
            {
                try
                {
                    // A fresh context for each file keeps the dependency versions of different
                    // plugins apart.
                    var ctx = new PluginContext(file);
                    var asm = ctx.LoadFromAssemblyPath(Path.GetFullPath(file));
                    var types = asm.GetExportedTypes()
                        .Where(t => typeof(INeoPlugin).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false });

                    foreach (var type in types)
                    {
                        // Needs a public parameterless constructor. An exception here is caught
                        // below and skips the remaining types in that file.
                        var plugin = (INeoPlugin)Activator.CreateInstance(type)!;
                        var wrapper = new LoadedPlugin(plugin, file);
                        try { plugin.Initialize(hostFor(wrapper)); }
                        catch (Exception ex) { wrapper.Error = ex.Message; }
                        Plugins.Add(wrapper);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are prefixed with the file name only, not the full path.
                    Errors.Add($"{Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// AssemblyLoadContext: lädt die Plugin-DLL und ihre Abhängigkeiten aus dem
        /// eigenen Ordner. NeoPP.Plugins wird vom Host geteilt (nicht nachgeladen).
        /// </summary>
        private sealed class PluginContext : AssemblyLoadContext
        {
            private readonly AssemblyDependencyResolver _resolver;

            public PluginContext(string pluginPath) => _resolver = new AssemblyDependencyResolver(pluginPath);

            protected override Assembly? Load(AssemblyName name)
            {
                // geteilte Schnittstellen-DLL — sonst sind die Typen verschieden
                if (name.Name == "NeoPP.Plugins") return null;
                // Uses the plugin's deps.json next to its DLL. A null result lets the default
                // context resolve the name.
                var path = _resolver.ResolveAssemblyToPath(name);
                return path is not null ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
