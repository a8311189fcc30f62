using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;

namespace JalteRo.Tests;

/// <summary>
/// Runs a command's body behind the licence gate: the method or lambda that its [CommandMethod] passes to
/// CommandScope.Run (or to a wrapper of its own that takes a Document and a state), with a CommandScope made
/// for the document, its prompts answered from <c>input</c> (one line an answer, "" is Enter). Returns the
/// command line it wrote. Tests that use it join <c>[Collection(CommandRunner.Collection)]</c>: the stand-in's
/// host (active document, input, output) is shared.
/// </summary>
public static class CommandRunner
{
    public const string Collection = "Commands";
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    public static string Run(Document doc, string command, params string[] input)
    {
        MethodInfo entry = Types().SelectMany(Methods)
            .Single(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => a.GlobalName.Equals(command, StringComparison.OrdinalIgnoreCase)));
        MethodInfo body = Body(entry);
        var scope = (CommandScope)Activator.CreateInstance(typeof(CommandScope), All, null, [doc], null)!;
        return Capture(() =>
        {
            object? target = body.IsStatic ? null : Activator.CreateInstance(body.DeclaringType!, true);
            // A body that takes (Document, state) gets the document and a fresh state object.
            object?[] args = body.GetParameters() is [_, { ParameterType: var state }] ? [doc, Activator.CreateInstance(state, true)] : [scope];
            using (scope) body.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }, input);
    }

    /// <summary>Runs <paramref name="body"/> with the host's prompts answered from <paramref name="input"/> (one line an
    /// answer, "" is Enter; what is left is dropped after it); returns the command line it wrote.</summary>
    public static string Capture(Action body, params string[] input)
    {
        var output = new StringWriter();
        TextWriter before = StandInHost.Output;
        StandInHost.Input.Clear();
        foreach (string line in input) StandInHost.Input.Enqueue(line);
        StandInHost.Output = output;
        try { body(); }
        finally
        {
            StandInHost.Output = before;
            StandInHost.Input.Clear();
        }
        return output.ToString();
    }

    // WPF can't load here: the plug-in's window types and their methods are skipped.
    private static IEnumerable<Type> Types()
    {
        try { return typeof(CommandScope).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
    }

    private static MethodInfo[] Methods(Type t)
    {
        try { return t.GetMethods(All); }
        catch (System.Exception e) when (e is TypeLoadException or FileNotFoundException) { return []; }
    }

    /// <summary>The method the entry's IL loads with ldftn (0xFE 0x06) that takes a CommandScope, or a Document and a state;
    /// else the one a method of the plug-in it calls (0x28) loads, as in <c>=&gt; Run(window: false)</c>.</summary>
    private static MethodInfo Body(MethodInfo entry) => Find(entry, 1) ?? throw new InvalidOperationException($"{entry.Name} passes no body to CommandScope.Run");

    private static MethodInfo? Find(MethodInfo entry, int depth)
    {
        byte[] il = entry.GetMethodBody()!.GetILAsByteArray()!;
        for (int i = 0; i + 5 < il.Length; i++)
        {
            if (il[i] != 0xFE || il[i + 1] != 0x06) continue;
            MethodBase? m;
            try { m = entry.Module.ResolveMethod(BitConverter.ToInt32(il, i + 2)); }
            catch (ArgumentException) { continue; }
            if (m is MethodInfo mi && (mi.GetParameters() is [{ ParameterType: var p }] && p == typeof(CommandScope)
                || mi.GetParameters() is [{ ParameterType: var d }, _] && d == typeof(Document))) return mi;
        }
        for (int i = 0; depth > 0 && i + 4 < il.Length; i++)
        {
            if (il[i] != 0x28) continue;
            MethodBase? m;
            try { m = entry.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1)); }
            catch (ArgumentException) { continue; }
            if (m is MethodInfo { IsAbstract: false } mi && mi.Module == entry.Module && Find(mi, depth - 1) is { } body) return body;
        }
        return null;
    }
}

[CollectionDefinition(CommandRunner.Collection, DisableParallelization = true)]
public class CommandCollection;

/// <summary>A user file a test's command may write (a settings file, a cache): its bytes, or its absence, kept at
/// construction and put back on Dispose (<c>using var _ = new KeptFile(path);</c>).</summary>
public sealed class KeptFile(string path) : IDisposable
{
    private readonly byte[]? _kept = File.Exists(path) ? File.ReadAllBytes(path) : null;

    public void Dispose()
    {
        if (_kept is null) File.Delete(path); else File.WriteAllBytes(path, _kept);
    }
}
