using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb;

/// <summary>
/// Where the HPDB module lives and how we reach it.
/// </summary>
public static class HpdbHost
{
    /// <summary>
    /// Set only after a successful load. A throw leaves it null, so the next access tries again.
    /// </summary>
    private static IHpdbGenerator? _generator;

    public static string Folder =>
        Path.Combine(Path.GetDirectoryName(typeof(HpdbHost).Assembly.Location)!, "hpdb");

    public static IHpdbGenerator Generator
    {
        get
        {
            HpdbOptions.NominatimUrl = JalteRo.Settings.ToolSettings.Current.NominatimUrl;
            if (_generator is not null) return _generator;
            var dll = Path.Combine(Folder, "JalteRo.Hpdb.dll");
            // Checked first so a missing module gives an install message rather than a loader
            // error.
            if (!File.Exists(dll))
                throw new FileNotFoundException(
                    "HPDB module not installed (hpdb\\JalteRo.Hpdb.dll missing) - reinstall JALTERO.",
                    dll);
            // The context is not collectible, so the module stays loaded for the process and the
            // cached generator stays valid.
            var context = new HpdbLoadContext(dll);
            var assembly = context.LoadFromAssemblyPath(dll);
            // throwOnError raises on a missing type. The cast fails unless the type implements
            // IHpdbGenerator from the same Core the host loaded.
            _generator = (IHpdbGenerator)Activator.CreateInstance(
                assembly.GetType("JalteRo.Hpdb.HpdbGenerator", throwOnError: true)!)!;
            return _generator;
        }
    }

    /// <summary>
    /// Isolated load context for the module. Resolves the module's own dependencies from
    /// the hpdb directory; JalteRo.Core is left to the host so both share it.
    /// </summary>
    private sealed class HpdbLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public HpdbLoadContext(string mainPath) : base("JalteRo.Hpdb", isCollectible: false)
        {
            _resolver = new AssemblyDependencyResolver(mainPath);
        }

        protected override Assembly? Load(AssemblyName name)
        {
            // Share the host's Core - the binding in the module is by this contract.
            if (name.Name == "JalteRo.Core") return null;
            // Other names come from the module's dependency file. Null falls back to the default
            // context.
            var path = _resolver.ResolveAssemblyToPath(name);
            return path is null ? null : LoadFromAssemblyPath(path);
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            // Zero hands the name to the runtime's default native probing.
            return path is null ? nint.Zero : LoadUnmanagedDllFromPath(path);
        }
    }
}
