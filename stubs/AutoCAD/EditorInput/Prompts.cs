// Stand-in for AutoCAD's API (Autodesk.AutoCAD.EditorInput): prompt options, keywords and results.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>How a prompt ended.</summary>
public enum PromptStatus
{
    None = 5000,
    Modeless = 5027,
    Other = 5028,
    OK = 5100,
    Keyword = -5005,
    Cancel = -5002,
    Error = -5001,
}

/// <summary>A keyword: the name the code gets, the name typed, the name shown.</summary>
public class Keyword
{
    internal Keyword(string globalName, string localName, string displayName) =>
        (GlobalName, LocalName, DisplayName) = (globalName, localName, displayName);

    public string GlobalName { get; }
    public string LocalName { get; }
    public string DisplayName { get; }
}

/// <summary>The keywords of a prompt and the one Enter takes.</summary>
public class KeywordCollection : IEnumerable<Keyword>
{
    private readonly List<Keyword> _keywords = new();

    /// <summary>The keyword that Enter gives, or null.</summary>
    public string? Default { get; set; }

    public int Count => _keywords.Count;

    public Keyword this[int index] => _keywords[index];

    public void Add(string globalName) => Add(globalName, globalName, globalName);

    public void Add(string globalName, string localName) => Add(globalName, localName, localName);

    public void Add(string globalName, string localName, string displayName) =>
        _keywords.Add(new Keyword(globalName, localName, displayName));

    /// <summary>
    /// The keyword an input names: its full name, or its capital letters (the abbreviation), or else the one name it
    /// alone begins; any case, a leading '_' dropped. Null when none.
    /// </summary>
    internal Keyword? Match(string input)
    {
        input = input.Trim().TrimStart('_');
        if (input.Length == 0) return null;
        static string Abbreviation(string name) =>
            name.Any(char.IsUpper) ? new string(name.Where(char.IsUpper).ToArray()) : name[..1];
        var ic = StringComparison.OrdinalIgnoreCase;
        return _keywords.FirstOrDefault(k => k.LocalName.Equals(input, ic) || k.GlobalName.Equals(input, ic))
            ?? _keywords.FirstOrDefault(k => Abbreviation(k.LocalName).Equals(input, ic))
            ?? (_keywords.Where(k => k.LocalName.StartsWith(input, ic)).ToList() is [var only] ? only : null);
    }

    /// <summary>"[A/B]" for a message that doesn't show its keywords itself.</summary>
    internal string Display() => _keywords.Count == 0 ? "" : " [" + string.Join("/", _keywords.Select(k => k.DisplayName)) + "]";

    public IEnumerator<Keyword> GetEnumerator() => _keywords.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>What every prompt has: its message and keywords.</summary>
public abstract class PromptOptions
{
    /// <summary>
    /// Each global keyword here is also used as the typed and shown name, and the message is not
    /// read. AutoCAD instead takes those names from the bracketed list in the message and pairs
    /// them with these.
    /// </summary>
    protected PromptOptions(string message, string? globalKeywords = null)
    {
        Message = message;
        foreach (var k in (globalKeywords ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
    }

    public string Message { get; set; }
    public KeywordCollection Keywords { get; set; } = new();
}

public class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }
    public PromptKeywordOptions(string message, string globalKeywords) : base(message, globalKeywords) { }

    public bool AllowNone { get; set; }
}

public class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message) : base(message) { }

    public bool AllowSpaces { get; set; }
    public string DefaultValue { get; set; } = "";
    public bool UseDefaultValue { get; set; }
}

public class PromptIntegerOptions : PromptOptions
{
    public PromptIntegerOptions(string message) : base(message) { }
    public PromptIntegerOptions(string message, string globalKeywords) : base(message, globalKeywords) { }

    public bool AllowNone { get; set; }
    public bool AllowZero { get; set; } = true;
    public bool AllowNegative { get; set; } = true;
    public int LowerLimit { get; set; } = int.MinValue;
    public int UpperLimit { get; set; } = int.MaxValue;
    public int DefaultValue { get; set; }
    public bool UseDefaultValue { get; set; }
}

public class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }
    public PromptPointOptions(string message, string globalKeywords) : base(message, globalKeywords) { }

    public bool AllowNone { get; set; }
    public bool UseBasePoint { get; set; }
    public Point3d BasePoint { get; set; }
    public bool UseDashedLine { get; set; }
}

public class PromptEntityOptions : PromptOptions
{
    internal readonly List<(Type Type, bool ExactMatch)> Allowed = new();

    public PromptEntityOptions(string message) : base(message) { }
    public PromptEntityOptions(string message, string globalKeywords) : base(message, globalKeywords) { }

    public bool AllowNone { get; set; }
    internal string RejectMessage { get; private set; } = "";

    /// <summary>
    /// No call order is enforced here; AutoCAD throws from AddAllowedClass unless SetRejectMessage
    /// was called before it.
    /// </summary>
    public void SetRejectMessage(string message) => RejectMessage = message;

    /// <summary>Admits entities of this class (or derived ones unless <paramref name="exactMatch"/>); none added = any.</summary>
    public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
}

/// <summary>Options of a selection prompt.</summary>
public class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "\nSelect objects: ";
    public bool AllowDuplicates { get; set; }
    public KeywordCollection Keywords { get; } = new();

    /// <summary>Raised for a keyword typed at the prompt; a handler may throw to end the prompt.</summary>
    public event EventHandler<SelectionTextInputEventArgs>? KeywordInput;

    internal void OnKeywordInput(string input) => KeywordInput?.Invoke(this, new SelectionTextInputEventArgs(input));
}

public class SelectionTextInputEventArgs : EventArgs
{
    public SelectionTextInputEventArgs(string input) => Input = input;

    public string Input { get; }
}

public class PromptOpenFileOptions : PromptOptions
{
    public PromptOpenFileOptions(string message) : base(message) { }

    public string Filter { get; set; } = "";
    public bool AllowUrls { get; set; }
    public string InitialDirectory { get; set; } = "";
    public string InitialFileName { get; set; } = "";
}

public class PromptResult
{
    internal PromptResult(PromptStatus status, string stringResult = "") => (Status, StringResult) = (status, stringResult);

    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public class PromptIntegerResult : PromptResult
{
    internal PromptIntegerResult(PromptStatus status, int value = 0, string stringResult = "") : base(status, stringResult) => Value = value;

    public int Value { get; }
}

public class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value = default, string stringResult = "") : base(status, stringResult) => Value = value;

    public Point3d Value { get; }
}

public class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId id = default, Point3d picked = default, string stringResult = "")
        : base(status, stringResult) => (ObjectId, PickedPoint) = (id, picked);

    public ObjectId ObjectId { get; }
    public Point3d PickedPoint { get; }
}

public class PromptFileNameResult : PromptResult
{
    internal PromptFileNameResult(PromptStatus status, string stringResult = "") : base(status, stringResult) { }
}

public class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value = null) => (Status, Value) = (status, value!);

    public PromptStatus Status { get; }
    /// <summary>The selected objects (null unless OK).</summary>
    public SelectionSet Value { get; }
}
