/*
 * Runs one Block Editor session per document for a KOP style block and saves it or throws it away
 * when the editor closes. Begin stores the session in Pending, hooks the document's command
 * events, can show a floating panel, and queues -BEDIT for the style's block. OnCommandEnded saves
 * on BSAVE in Edit mode. On BCLOSE it calls Stop and leaves the rest to Finish on the next Idle.
 * Finish saves or names the block, or deletes it, and Again can rerun a command through the static
 * Resume state. A cancelled or failed BEDIT ends the session at once through OnCommandStopped.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using JalteRo.Cad;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

public static class KopStyleEditor
{
    /// <summary>
    /// The open panel, shared by all documents; ShowPanel closes any earlier one first, so at most
    /// one is open.
    /// </summary>
    private static object? _panel;

    public static void Begin(Document doc, KopEditSession s)
    {
        // The baseline signature is taken only when the session has none, so when Finish's Back
        // case calls Begin again, it keeps the first baseline that SaveIfChanged compares against.
        if (s.Signature.Length == 0)
            s.Signature = KopStyles.Signature(doc.Database, s.Style);
        // Handlers are attached only when this document has no pending session, so calling Begin
        // twice does not subscribe twice; Stop detaches them.
        if (!Pending.ContainsKey(doc))
        {
            doc.CommandEnded += OnCommandEnded;
            doc.CommandCancelled += OnCommandStopped;
            doc.CommandFailed += OnCommandStopped;
        }
        // Replaces any earlier session for this document.
        Pending[doc] = s;
        if (PluginEntry.HasUi) ShowPanel(doc, s);

        var ed = doc.Editor;
        ed.WriteMessage(s.Mode == KopStyleAction.Edit
            ? L.T($"\nKOP {s.From}: change it in the Block Editor, then click Save KOP in the ZALMEREL panel (or Close Block Editor > Save).",
                  $"\nKOP {s.From}: ubah di Block Editor, lalu klik Simpan KOP di panel ZALMEREL (atau Close Block Editor > Save).")
            : L.T("\nNew KOP: paste your logo, alamat and sign names from an older drawing (Ctrl+C there, Ctrl+V here), "
                + "then click Save KOP in the ZALMEREL panel. The name is asked then.",
                  "\nKOP baru: tempel logo, alamat dan nama tanda tangan dari drawing lama (Ctrl+C di sana, Ctrl+V di sini), "
                + "lalu klik Simpan KOP di panel ZALMEREL. Nama ditanyakan saat itu."));
        // Backslashes and quotes in the block name are escaped to fit inside the AutoLISP string,
        // and the command is queued to run after the current code returns.
        doc.SendStringToExecute(
            $"(command \"_.-BEDIT\" \"{KopStyleNames.BlockName(s.Style).Replace("\\", "\\\\").Replace("\"", "\\\"")}\")\n", true, false, false);
    }

    private static void OnCommandEnded(object? sender, CommandEventArgs e)
    {
        var doc = (Document)sender!;
        if (!Pending.TryGetValue(doc, out var s)) return;

        var name = e.GlobalCommandName.ToUpperInvariant();
        // In Edit mode BSAVE saves at once, but the session stays pending until BCLOSE.
        if (name == "BSAVE" && s.Mode == KopStyleAction.Edit)
            SaveIfChanged(doc, s);
        if (name != "BCLOSE") return;

        // Stop runs before Finish is deferred, so commands that run later no longer reach this
        // session.
        Stop(doc);
        // The handler removes itself, so Finish runs on a single Idle event; errors are written to
        // the command line and do not escape the Idle event.
        void OnIdle(object? o, EventArgs a) { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; try { Finish(doc, s); } catch (Exception ex) { doc.Editor.WriteMessage(L.T($"\nKOP could not be saved: {ex.Message}", $"\nKOP tidak bisa disimpan: {ex.Message}")); } }
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    private static void OnCommandStopped(object? sender, CommandEventArgs e)
    {
        var doc = (Document)sender!;
        if (!Pending.TryGetValue(doc, out var s)) return;
        // Only a cancelled or failed BEDIT ends the session; TrimStart turns "-BEDIT" into
        // "BEDIT". Other commands stopped during editing are ignored.
        if (!e.GlobalCommandName.TrimStart('-').Equals("BEDIT", StringComparison.OrdinalIgnoreCase)) return;

        Stop(doc);
        // Outside Edit mode the unnamed style block is removed from the drawing, as in Finish's
        // discard branch.
        if (s.Mode != KopStyleAction.Edit)
            using (doc.LockDocument()) KopStyles.RemoveFromDrawing(doc.Database, s.Style);
        doc.Editor.WriteMessage(L.T("\nThe Block Editor did not open - the KOP was not changed.",
                                    "\nBlock Editor tidak terbuka - KOP tidak berubah."));
    }

    private static void Stop(Document doc)
    {
        Pending.Remove(doc);
        doc.CommandEnded -= OnCommandEnded;
        doc.CommandCancelled -= OnCommandStopped;
        doc.CommandFailed -= OnCommandStopped;
        ClosePanel();
    }

    private static bool SaveIfChanged(Document doc, KopEditSession s)
    {
        var signature = KopStyles.Signature(doc.Database, s.Style);
        // Nothing is saved when the signature equals the baseline or is empty; for example,
        // baseline "A" and current "A" returns false.
        if (signature == s.Signature || signature.Length == 0) return false;
        try
        {
            using (doc.LockDocument()) KopStyles.SaveUser(doc.Database, s.Style);
            // Moving the baseline forward means a later BSAVE or BCLOSE with no further edits does
            // not save again, and Saved keeps Finish from reporting "nothing changed".
            s.Signature = signature;
            s.Saved = true;
            doc.Editor.WriteMessage(L.T($"\nKOP {s.Style} saved. The sheets of this drawing that use it show it already.",
                                        $"\nKOP {s.Style} tersimpan. Sheet di drawing ini yang memakainya sudah menampilkannya."));
            return true;
        }
        catch (Exception ex)
        {
            doc.Editor.WriteMessage(L.T($"\nKOP {s.Style} could not be saved: {ex.Message}",
                                        $"\nKOP {s.Style} tidak bisa disimpan: {ex.Message}"));
            return false;
        }
    }

    private static void Finish(Document doc, KopEditSession s)
    {
        // Idle may fire after the document has been closed.
        if (doc.IsDisposed) return;

        if (s.Mode == KopStyleAction.Edit)
        {
            // "Nothing changed" is shown only when neither this final check nor an earlier BSAVE
            // saved.
            if (!SaveIfChanged(doc, s) && !s.Saved)
                doc.Editor.WriteMessage(L.T($"\nKOP {s.Style}: nothing changed.", $"\nKOP {s.Style}: tidak ada perubahan."));
            Again(doc, s, s.Style);
            return;
        }
        // The existing names serve both to build a copy name that does not clash and as the taken
        // list for the name prompt.
        var known = KopStyles.All().Select(k => k.Name).ToList();
        // A Copy gets a suggested name built from its source style; a New starts with an empty
        // one.
        var suggested = s.Mode == KopStyleAction.Copy ? KopStyleNames.CopyName(s.From, known) : "";
        var (result, name) = AskName(doc, s, suggested, known);

        switch (result)
        {
            case KopNameResult.Save:
                using (doc.LockDocument())
                { KopStyles.RenameInDrawing(doc.Database, s.Style, name); KopStyles.SaveUser(doc.Database, name); }
                doc.Editor.WriteMessage(L.T($"\nKOP {name} saved on this PC.", $"\nKOP {name} tersimpan di PC ini."));
                Again(doc, s, name);
                break;
            case KopNameResult.Back:
                // Stop has already removed the session, so Begin hooks the events again and
                // reopens the Block Editor with the same session.
                Begin(doc, s);
                break;
            // Any other result discards the new block.
            default:
                using (doc.LockDocument()) KopStyles.RemoveFromDrawing(doc.Database, s.Style);
                doc.Editor.WriteMessage(L.T("\nNew KOP not saved.", "\nKOP baru tidak disimpan."));
                Again(doc, s, null);
                break;
        }
    }

    private static void Again(Document doc, KopEditSession s, string? select)
    {
        // Resume holds the command to rerun; when it is null, nothing follows.
        if (s.Resume is null) return;
        // Resume state left by another document is cleared; for the same document, HasSelection
        // and Selection are kept, and only Select is replaced.
        if (Resume.Doc != doc) Resume.Clear();
        Resume.Doc = doc;
        Resume.Select = select;
        // The underscore prefix runs the command under its global name.
        doc.SendStringToExecute("_" + s.Resume + "\n", true, false, false);
    }

    public static class Resume
    {
        public static Document? Doc { get; set; }
        public static bool HasSelection { get; set; }
        public static List<ObjectId>? Selection { get; set; }
        public static string? Select { get; set; }

        /// <summary>
        /// Resets all four members, as Again does when the document changes.
        /// </summary>
        public static void Clear()
        {
            Doc = null;
            HasSelection = false;
            Selection = null;
            Select = null;
        }
    }

    private static (KopNameResult Result, string Name) AskName(Document doc, KopEditSession s, string suggested, List<string> taken)
    {
        if (!PluginEntry.HasUi)
        {
            // Without UI, the suggested name is used, or else the first unused "NEW KOP n" with n
            // from 1 to 999; for example, with "NEW KOP 1" taken, the result is "NEW KOP 2". If
            // all 999 are taken, First throws.
            var fallback = suggested.Length > 0 ? suggested : Enumerable.Range(1, 999).Select(i => $"NEW KOP {i}").First(n => !taken.Contains(n));
            return (KopNameResult.Save, fallback);
        }
        return NameWindow(doc, s, suggested, taken);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static (KopNameResult Result, string Name) NameWindow(Document doc, KopEditSession s, string suggested, List<string> taken)
    {
        var hint = s.Mode == KopStyleAction.Copy
            ? L.T($"Copy of “{s.From}”. Type a name that tells the two apart.", $"Salinan “{s.From}”. Ketik nama yang membedakan keduanya.")
            : L.T("e.g. the company and the drafter. Letters, digits, spaces and - _ . ( ) & are fine.",
                  "mis. perusahaan dan drafter. Huruf, angka, spasi dan - _ . ( ) & boleh.");
        var dialog = new KopNameWindow(KopStyles.Preview(doc.Database, s.Style), suggested, KopNameMode.Save, taken, self: null, hint: hint);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog);
        // Read after the modal window closes.
        return (dialog.Result, dialog.NameText);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowPanel(Document doc, KopEditSession s)
    {
        ClosePanel();
        // The panel shows the style name in Edit mode and the source name otherwise; its commands
        // are sent after two Ctrl+C characters, which cancel any running command.
        var p = new KopEditPanel(s.Mode, s.Mode == KopStyleAction.Edit ? s.Style : s.From,
            command => doc.SendStringToExecute("\u0003\u0003" + command, true, false, false));
        try
        {
            var main = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow;
            // Places the panel 40 units in from the main window's right edge and 170 below its
            // top.
            p.Left = main.DeviceIndependentLocation.X + main.DeviceIndependentSize.Width - p.Width - 40;
            p.Top = main.DeviceIndependentLocation.Y + 170;
        }
        catch
        {
            // If the main window position can't be read, the panel is centred on screen.
            p.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        }
        _panel = p;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(p);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ClosePanel()
    { if (_panel is KopEditPanel p) p.Close(); _panel = null; }

    /// <summary>
    /// True only when BLOCKEDITLOCK is 0, that is, when the Block Editor is not locked.
    /// </summary>
    public static bool Allowed() => Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BLOCKEDITLOCK")) == 0;

    /// <summary>
    /// One session per document; a document with no entry here is ignored by both handlers.
    /// </summary>
    private static readonly Dictionary<Document, KopEditSession> Pending = new();
}
