namespace JalteRo.Core.Polyfills;

/// <summary>
/// The few framework helpers the core calls by this name.
/// </summary>
public static class Polyfill
{
    public static bool IsAsciiDigit(char c) => char.IsAsciiDigit(c);

    public static bool Contains(string s, char c) => s.Contains(c);

    public static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    public static void Move(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);
}
