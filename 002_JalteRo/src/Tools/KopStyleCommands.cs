/*
 * Implements the KJTKOPSTYLE window command and the -KJTKOPSTYLE prompt-driven command for
 * managing KOP styles. The window path reads the style of the first paper layout that holds a KOP
 * and matches it against the style library. It then shows a modal list whose rename, delete and
 * save callbacks report failures as message text, and hands the chosen action to Start to open an
 * editing session. The script path asks for a keyword and a name, checks the name, and calls
 * KopStyles directly. Both paths finish by creating a KopEditSession, or, when no editor is
 * available, by saving straight to the user library.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Text;
using JalteRo.Core.Summary;
using JalteRo.Profiles;
using System.Runtime.CompilerServices;

namespace JalteRo.Tools;

public class KopStyleCommands
{
    [CommandMethod("KJTKOPSTYLE")]
    public static void KopStyle()
    {
        CommandScope.Run("KOP", scope =>
        {
            if (!PluginEntry.HasUi) { scope.Write(L.T("KJTKOPSTYLE needs the AutoCAD window - use -KJTKOPSTYLE in scripts.", "KJTKOPSTYLE perlu window AutoCAD - pakai -KJTKOPSTYLE di script.")); return; }
            var doc = scope.Document;

            string? select = null;
            // Pending resume data is used only when it belongs to this document, and it is cleared
            // right away so it applies to just one run.
            if (KopStyleEditor.Resume.Doc == doc)
            {
                select = KopStyleEditor.Resume.Select;
                KopStyleEditor.Resume.Clear();
            }
            // This is the style of the first paper layout found to contain a KOP, which is not
            // necessarily the active layout.
            var current = CurrentSheetStyle(doc.Database, ProfileStore.ForCommand(doc.Database));

            // With no resume selection, the list opens on the drawing's current style.
            var (action, name) = ShowWindow(doc.Database, current, select ?? current);
            if (action != KopStyleAction.None) Start(doc, action, name, "KJTKOPSTYLE");
        });
    }

    [CommandMethod("-KJTKOPSTYLE")]
    public static void KopStyleScript()
    {
        CommandScope.Run("-KJTKOPSTYLE", scope =>
        {
            var ed = scope.Editor;
            var db = scope.Document.Database;
            var p = ProfileStore.ForCommand(db);
            scope.Write(L.T("KOPs: ", "KOP: ") + string.Join(", ", KopStyles.All().Select(s => s.BuiltIn ? s.Name + "*" : s.Name)) + L.T("  (* built-in)", "  (* bawaan)"));
            var r = ed.GetKeywords(new PromptKeywordOptions(L.T("\nKOP [New/Sheet/Edit/Rename/Delete]", "\nKOP [New/Sheet/Edit/Rename/Delete]"), "New Sheet Edit Rename Delete") { AllowNone = true });
            // With AllowNone, pressing Enter gives a non-OK status, and the command stops here
            // without asking for a name.
            CommandScope.Check(r.Status); if (r.Status != PromptStatus.OK) return;

            // Local prompt helper that accepts spaces and returns the reply with surrounding
            // whitespace trimmed.
            string S(string msg)
            {
                var q = ed.GetString(new PromptStringOptions(msg) { AllowSpaces = true });
                CommandScope.Check(q.Status);
                return q.StringResult.Trim();
            }

            var name = S(L.T("\nKOP name: ", "\nNama KOP: "));
            var taken = KopStyles.All().Select(s => s.Name).ToList();
            // Only New and Sheet create a new name, so only they are checked against the names
            // already taken.
            if (r.StringResult is "New" or "Sheet")
            {
                var p1 = KopStyleNames.Problem(name, taken);
                if (p1 is not null) { scope.Write(p1); return; }
            }
            switch (r.StringResult)
            {
                case "Delete":
                    if (KopStyles.IsBuiltIn(name)) { scope.Write(L.T("A built-in KOP can't be deleted.", "KOP bawaan tidak bisa dihapus.")); return; }
                    KopStyles.DeleteUser(name);
                    scope.Write(L.T("KOP " + KopStyleNames.Clean(name) + " deleted.", "KOP " + KopStyleNames.Clean(name) + " dihapus.")); break;
                case "Rename":
                    var to = S(L.T("\nNew name: ", "\nNama baru: "));
                    // The old name is passed as well, so the check can treat that name differently
                    // when it validates the target.
                    var p2 = KopStyleNames.Problem(to, taken, name);
                    if (p2 is not null) { scope.Write(p2); return; }
                    KopStyles.RenameUser(name, to, db);
                    scope.Write(L.T($"KOP {KopStyleNames.Clean(name)} renamed to {KopStyleNames.Clean(to)}.", $"KOP {KopStyleNames.Clean(name)} diganti nama menjadi {KopStyleNames.Clean(to)}."));
                    break;
                case "New":
                    // An empty reply falls back to starting from BLANK.
                    var start = S(L.T("\nStart from <BLANK>: ", "\nMulai dari <BLANK>: "));
                    KopStyles.CreateInDrawing(db, name, start.Length > 0 ? start : "BLANK");
                    SaveOrEdit(scope, KopStyleNames.Clean(name), KopStyleAction.Edit);
                    break;
                case "Sheet":
                    // A Sheet copy requires the active layout to be a paper layout that contains a
                    // KOP.
                    var sheet = CurrentSheetWithKop(db, p);
                    if (sheet is null) { scope.Write(L.T("The current layout has no KOP - switch to an FDT sheet first.", "Layout aktif tidak punya KOP - pindah ke sheet FDT dulu.")); return; }
                    KopStyles.CreateInDrawing(db, name, null, sheet, p);
                    SaveOrEdit(scope, KopStyleNames.Clean(name), KopStyleAction.Edit);
                    break;
                // The keyword list allows five replies and four are handled above, so this branch
                // is Edit.
                default:
                    if (KopStyles.IsBuiltIn(name)) { scope.Write(L.T("A built-in KOP can't be changed - make a copy of it.", "KOP bawaan tidak bisa diubah - buat salinannya.")); return; }
                    KopStyles.Ensure(db, name);
                    SaveOrEdit(scope, KopStyleNames.Clean(name), KopStyleAction.Edit);
                    break;
            }
        });
    }

    /// <summary>
    /// When the AutoCAD window is present and the editor is allowed, an edit session starts with
    /// Style and From both set to the same name. Otherwise the drawing's block is saved to the user
    /// library at once.
    /// </summary>
    private static void SaveOrEdit(CommandScope scope, string name, KopStyleAction mode)
    {
        if (PluginEntry.HasUi && KopStyleEditor.Allowed())
            KopStyleEditor.Begin(scope.Document, new KopEditSession { Mode = mode, Style = name, From = name });
        else
        {
            KopStyles.SaveUser(scope.Document.Database, name);
            scope.Write(L.T("KOP " + name + " saved (no Block Editor here - change it in AutoCAD with KJTKOPSTYLE > Edit).", "KOP " + name + " tersimpan (tidak ada Block Editor di sini - ubah di AutoCAD dengan KJTKOPSTYLE > Ubah)."));
        }
    }

    /// <summary>
    /// An Edit works on the named style's block in place. Any other action builds a scratch "_NEW_"
    /// block from the chosen style, with From keeping the source name. The resume value is the
    /// command name stored for later resumption.
    /// </summary>
    public static void Start(Document doc, KopStyleAction action, string? name, string? resume)
    {
        var db = doc.Database;
        KopEditSession session;
        if (action == KopStyleAction.Edit)
        {
            KopStyles.Ensure(db, name!);
            session = new KopEditSession { Mode = action, Style = name!, From = name!, Resume = resume };
        }
        else
        {
            KopStyles.CreateInDrawing(db, "_NEW_", name!);
            session = new KopEditSession { Mode = action, Style = "_NEW_", From = name!, Resume = resume };
        }
        KopStyleEditor.Begin(doc, session);
    }

    /// <summary>
    /// Builds the window's list from every library style. OnSheets marks the style that matched the
    /// drawing. If the drawing's style has a block but no library match, a DrawingOnly entry is
    /// inserted at the top.
    /// </summary>
    public static List<KopItem> Items(Database db, string? current, string? currentOnPc)
    {
        var pictures = KopStyles.Previews();
        var items = KopStyles.All().Select(i => new KopItem
        {
            Name = i.Name,
            Kind = i.BuiltIn ? KopKind.BuiltIn : KopKind.Mine,
            Preview = pictures.TryGetValue(i.Name, out var pv) ? pv : null,
            Saved = i.Saved,
            OnSheets = currentOnPc is not null && i.Name.Equals(currentOnPc, StringComparison.OrdinalIgnoreCase),
        }).ToList();

        if (!string.IsNullOrEmpty(current) && currentOnPc is null && KopStyles.HasBlock(db, current))
            items.Insert(0, new KopItem
            {
                Name = KopStyleNames.Clean(current),
                Kind = KopKind.DrawingOnly,
                Preview = KopStyles.Preview(db, current),
                OnSheets = true,
            });
        return items;
    }

    /// <summary>
    /// Matching prefers the id stamped in the drawing and falls back to a case-insensitive match on
    /// the cleaned name.
    /// </summary>
    public static (string? Name, bool Drifted) Match(Database db, string? current)
    {
        if (string.IsNullOrEmpty(current)) return (null, false);
        var (id, saved) = KopStyles.StampIn(db, current);
        var all = KopStyles.All();
        var byId = id.Length > 0 ? all.FirstOrDefault(s => s.Id == id) : null;
        var result = byId ?? all.FirstOrDefault(s => s.Name.Equals(KopStyleNames.Clean(current), StringComparison.OrdinalIgnoreCase));
        if (result is null) return (null, false);
        // Drift needs an id match on a user style whose library save time is more than one second
        // later than the stamp. For example, a stamp at 100 s and a save at 102 s drift, while a
        // save at 100.5 s does not.
        var drifted = byId is not null && !result.BuiltIn && result.Saved is { } s && saved is { } w && s > w.AddSeconds(1);
        // An id match under a different name also counts as drift, which covers a style renamed in
        // the library.
        if (byId is not null && !byId.Name.Equals(KopStyleNames.Clean(current), StringComparison.OrdinalIgnoreCase)) drifted = true;
        return (result.Name, drifted);
    }

    /// <summary>
    /// Walks the layout dictionary in entry order, skipping model space. It returns the style name
    /// of the first KOP found, or null when no layout has one.
    /// </summary>
    private static string? CurrentSheetStyle(Database db, Profiles.ToolProfile p)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var layout = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
            if (layout.ModelType) continue;
            var kop = KopLayout.FindKop(tr, layout.BlockTableRecordId, p);
            if (kop is not null)
                return KopStyleNames.StyleOf(KopLayout.BlockName(tr, kop));
        }
        return null;
    }

    /// <summary>
    /// Returns the active layout's name only if it is not Model and its space contains a KOP.
    /// </summary>
    private static string? CurrentSheetWithKop(Database db, Profiles.ToolProfile p)
    {
        var current = LayoutManager.Current.CurrentLayout;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var space = SummaryLayout.Space(tr, db, current);
        if (space is { } id && !current.Equals("Model", StringComparison.OrdinalIgnoreCase)
                       && KopLayout.FindKop(tr, id, p) is not null)
            return current;
        return null;
    }

    /// <summary>
    /// These factories adapt library operations into window callbacks that return null on success
    /// or the exception message on failure.
    /// </summary>
    public static Func<string, string, string> RenameFor(Database db) =>
        (from, to) => Try(() => KopStyles.RenameUser(from, to, db));

    public static Func<string, string> DeleteFor() =>
        name => Try(() => KopStyles.DeleteUser(name));

    public static Func<string, string> SaveToMineFor(Database db) =>
        name => Try(() => KopStyles.SaveUser(db, name));

    /// <summary>
    /// Any exception is caught and turned into its message, so a failed operation reports text
    /// instead of ending the command.
    /// </summary>
    private static string? Try(Action a)
    {
        try { a(); return null; }
        catch (System.Exception e) { return e.Message; }
    }

    /// <summary>
    /// The item delegate calls Match again on each refresh. When the preselection is the drawing's
    /// raw style name, it is replaced by its library match. Anything other than a true dialog
    /// result becomes no action.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (KopStyleAction Action, string Name) ShowWindow(Database db, string? current, string select)
    {
        var match = Match(db, current).Name;
        var win = new KopStyleWindow(
            () => Items(db, current, Match(db, current).Name),
            RenameFor(db), DeleteFor(), SaveToMineFor(db),
            editorAllowed: KopStyleEditor.Allowed(),
            select: select == current && match is not null ? match : select);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) != true
            ? (KopStyleAction.None, "")
            : (win.Action, win.StyleName);
    }
}

/// <summary>
/// State carried through an editing session: Mode and Resume come from the starting command. Style
/// is the block being edited ("_NEW_" for copies), and From is the style it came from. Saved and
/// Signature stay settable after creation, unlike the init-only members.
/// </summary>
public sealed class KopEditSession
{
    public KopStyleAction Mode { get; init; }
    public string Style { get; init; } = "";
    public string From { get; init; } = "";
    public string? Resume { get; init; }
    public bool Saved { get; set; }
    public string Signature { get; set; } = "";
}
