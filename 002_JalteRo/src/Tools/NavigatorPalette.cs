using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using JalteRo.Core.Export;
using JalteRo.Cad;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>The ZALMEREL NAVIGATOR palette: the drawing's bill of quantities, refreshed when
/// the drawing may have changed. Show/hide is the KJTNAVIGATOR command.</summary>
public static class NavigatorPalette
{
    /// <summary>
    /// AutoCAD keys the palette's saved size and position on this Guid, so changing it loses the
    /// layout users have saved.
    /// </summary>
    static readonly Guid Id = new("5C1E7A34-0B8F-4E55-9C77-2B7F0A6D9E11");

    static PaletteSet? _set;
    static NavigatorControl? _control;

    /// <summary>The drawing may have changed since the last count (command ended, edited,
    /// or a different drawing is active).</summary>
    static bool _dirty = true;

    public static void Toggle()
    {
        if (_set is null) Create();
        // Create always assigns _set, so it is non-null here.
        _set!.Visible = !_set.Visible;
        // First appearance only: docked on the right once, after that it stays where it was left.
        if (_set.Visible)
        {
            if (!_docked)
            {
                _docked = true;
                // _docked is set before the attempt, so a Dock that throws is not retried and the
                // palette stays floating.
                try { _set.Dock = DockSides.Right; } catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            Schedule();
        }
    }

    static bool _docked;

    static void Create()
    {
        _control = new NavigatorControl();
        _control.SetTheme(IsDark());
        _control.CommandRequested += cmd =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // The two ^C characters cancel any running command first. The trailing space submits
            // the command.
            doc?.SendStringToExecute("\u0003\u0003_" + cmd + " ", true, false, true);
        };
        _control.SelectRequested += handles =>
        {
            // ids are not valid across documents or away from a writeable document: hand
            // the handles to the command, which resolves them in the document active then
            NavigatorCommands.PendingSelection = handles.ToList();
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                "\u0003\u0003_KJTNAVSELECT ", true, false, false);
        };
        _control.PreAbdEdited += OnPreAbdEdited;
        _control.PreAbdToggled += OnPreAbdToggled;
        _control.SlackRenamed += OnSlackRenamed;
        _control.ZoomRequested += (at, handle) =>
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            NavigatorCommands.PendingSelection = [handle];
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Invariant culture keeps "." as the decimal point, because a "," would be read as the
            // coordinate separator. The second string has no ^C so it does not cancel the queued
            // zoom; the handle is selected after zooming to a height of 30.
            doc?.SendStringToExecute($"\u0003\u0003_.ZOOM _C {at.X.ToString(inv)},{at.Y.ToString(inv)} 30 ", true, false, false);
            doc?.SendStringToExecute("_KJTNAVSELECT ", true, false, false);
        };

        _set = new PaletteSet("ZALMEREL NAVIGATOR", "KJTNAVIGATOR", Id)
        {
            Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton
                | PaletteSetStyles.ShowCloseButton,
            MinimumSize = new System.Drawing.Size(270, 320),
            DockEnabled = DockSides.Left | DockSides.Right,
        };
        _set.AddVisual("Quantities", _control);

        _set.StateChanged += (_, e) =>
        {
            if (e.NewState == StateEventIndex.Show) Schedule();
        };

        var docs = Application.DocumentManager;
        // This hooks documents opened after Create, while the loop below hooks those already open.
        docs.DocumentActivated += (_, e) => { Hook(e.Document); _dirty = true; Schedule(); };
        // Closed documents are dropped from Hooked so the set does not hold them.
        docs.DocumentToBeDestroyed += (_, e) => Hooked.Remove(e.Document);
        foreach (Document d in docs) Hook(d);

        SiteStore.Changed += () => { _dirty = true; Schedule(); };

        Application.SystemVariableChanged += (_, e) =>
        {
            if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
                _control?.SetTheme(IsDark());
        };
    }

    static readonly HashSet<Document> Hooked = [];

    static void Hook(Document? doc)
    {
        // Hooked.Add fails for a document already hooked, which prevents duplicate handlers.
        if (doc is null || !Hooked.Add(doc)) return;
        doc.CommandEnded += (_, _) => AfterCommand();
        doc.CommandCancelled += (_, _) => AfterCommand();
        doc.LispEnded += (_, _) => AfterCommand();

        // Database changes mark the count stale; the next command end refreshes it.
        var db = doc.Database;
        // These only mark the count stale. Reading the drawing is left to command end and idle
        // time, not done mid-edit.
        db.ObjectAppended += (_, _) => _dirty = true;
        db.ObjectErased += (_, _) => _dirty = true;
        db.ObjectModified += (_, _) => _dirty = true;
    }

    /// <summary>
    /// A command that changed nothing does not trigger a recount.
    /// </summary>
    static void AfterCommand() { if (_dirty) Schedule(); }

    static bool Showing => _set is { Visible: true };

    static void Schedule()
    {
        // _scheduled keeps Idle subscribed at most once, however many events fire before idle
        // time.
        if (_scheduled || !Showing) return;
        _scheduled = true;
        Application.Idle += OnIdle;
    }

    static bool _scheduled;

    static void OnIdle(object? sender, EventArgs e)
    {
        // Unsubscribing first makes each Schedule produce exactly one read.
        Application.Idle -= OnIdle;
        _scheduled = false;
        if (!Showing || _control is null) return;

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            _control.Show(null);
            return;
        }
        try
        {
            NavigatorSnapshot snap;
            // The palette runs outside any command, so the document has to be locked to read it.
            using (doc.LockDocument()) snap = NavigatorData.Read(doc);
            // _dirty is cleared only after a successful read. A failure leaves it set, so the next
            // command end tries again.
            _dirty = false;
            _control.Show(snap);
        }
        catch (System.Exception ex)
        {
            doc.Editor.WriteMessage(L.T("\nZALMEREL NAVIGATOR could not count: " + ex.Message,
                "\nZALMEREL NAVIGATOR tidak bisa menghitung: " + ex.Message));
        }
    }

    /// <summary>An edited pre ABD value, saved in the drawing's dictionary (a file that is
    /// reopened keeps it).</summary>
    static void OnPreAbdEdited(PreAbdEdit edit)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var v = edit.Value.Trim();
        if (edit.Kind == "extnum") { SetExtNumber(doc, edit.Key, v); return; }
        // Only "len" and "sling" must be metres. An empty value is always accepted and removes the
        // override, returning to the calculated value.
        var ok = v.Length == 0 || edit.Kind is not ("len" or "sling") || PreAbdValues.TryMeters(v, out _);
        if (!ok)
        {
            doc.Editor.WriteMessage(L.T($"\n'{v}' is not a length in meters (e.g. 1250) - not saved.",
                $"\n'{v}' bukan panjang dalam meter (mis. 1250) - tidak disimpan."));
            Schedule();
            return;
        }
        using (doc.LockDocument())
        {
            var db = doc.Database;
            var entry = SiteStore.ReadPreAbd(db) ?? NewEntry(db, doc.Name);
            // Every other kind, including "sling", is stored in SlingTotals.
            var dict = edit.Kind switch
            {
                "len" => entry.CableLengths,
                "type" => entry.CableTypes,
                "fdttype" => entry.FdtTypes,
                _ => entry.SlingTotals,
            };
            if (v.Length == 0) dict.Remove(edit.Key); else dict[edit.Key] = v;
            SiteStore.WritePreAbd(db, entry);
        }
        var what = edit.Kind switch { "sling" => "sling", "fdttype" => L.T("FDT type", "tipe FDT"), _ => L.T("cable", "kabel") };
        doc.Editor.WriteMessage(L.T(
            $"\nPRE ABD {what} {edit.Key}: {(v.Length > 0 ? v : "calculated")} (saved in the drawing).",
            $"\nPRE ABD {what} {edit.Key}: {(v.Length > 0 ? v : "hasil hitungan")} (disimpan di drawing)."));
    }

    /// <summary>The FDT number for a written ID, saved in the drawing: the next export
    /// does not ask for it again, and a number another ID already holds is refused.</summary>
    static void SetExtNumber(Document doc, string writtenId, string value)
    {
        if (!JalteRo.Licensing.LicenseHost.Allow(doc.Editor)) return;
        var db = doc.Database;
        var num = 0;
        // An empty value leaves num at 0, which removes the stored number. Zero, negative and
        // non-integer text is refused.
        if (value.Length > 0 && (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out num) || num <= 0))
        {
            doc.Editor.WriteMessage(L.T($"\n'{value}' is not an FDT number (e.g. 3) - not saved.",
                $"\n'{value}' bukan nomor FDT (mis. 3) - tidak disimpan."));
            Schedule();
            return;
        }
        using (doc.LockDocument())
        {
            var profile = ProfileStore.ForCommand(db);
            var scheme = DwgReader.ResolveScheme(db, profile);
            if (num > 0)
            {
                var taken = ExtFdtStore.Taken(DwgReader.AllFdtIds(db, profile),
                    ExtFdtStore.Read(db), scheme, writtenId)
                    .FirstOrDefault(t => t.number == num);
                // FirstOrDefault on tuples yields a default tuple with a null id when no
                // other ID holds num.
                if (taken.id is not null)
                {
                    doc.Editor.WriteMessage(L.T($"\nFDT {num} is already {taken.id} - not saved.",
                        $"\nFDT {num} sudah dipakai {taken.id} - tidak disimpan."));
                    Schedule();
                    return;
                }
            }
            ExtFdtStore.Set(db, writtenId, num);
        }
        doc.Editor.WriteMessage(num > 0
            ? L.T($"\n{writtenId} = FDT {num} (saved in the drawing).", $"\n{writtenId} = FDT {num} (disimpan di drawing).")
            : L.T($"\n{writtenId}: number removed - the next export asks again.",
                $"\n{writtenId}: nomor dihapus - ekspor berikutnya menanyakan lagi."));
        // The number is stored outside the pre ABD entry, so the count is marked stale explicitly
        // to show it.
        _dirty = true;
        Schedule();
    }

    /// <summary>A slack renamed from the navigator: the written name is kept on the block,
    /// exports and the cross-check use it from then on.</summary>
    static void OnSlackRenamed(string handle, string name)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null || !JalteRo.Licensing.LicenseHost.Allow(doc.Editor)) return;
        bool ok;
        using (doc.LockDocument()) ok = NavigatorCommands.NameSlack(doc.Database, handle, name);
        doc.Editor.WriteMessage(!ok ? L.T("\nThat slack is not in the drawing any more - not saved.",
                "\nSlack itu sudah tidak ada di drawing - tidak disimpan.")
            : name.Length > 0 ? L.T($"\nSlack name {name} kept on the block.", $"\nNama slack {name} disimpan di blok.")
            : L.T("\nSlack name removed: it gets its numbered name again.", "\nNama slack dihapus: kembali ke nama bernomor."));
        _dirty = true;
        Schedule();
    }

    static void OnPreAbdToggled(bool on)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        using (doc.LockDocument())
        {
            var db = doc.Database;
            var site = SiteStore.Read(db);
            // Site info is updated only when already set. The pre ABD entry is always written, and
            // is created if missing.
            if (site is not null && site.IsSet) { site.PreAbd = on; SiteStore.Write(db, site); }

            var entry = SiteStore.ReadPreAbd(db) ?? NewEntry(db, doc.Name);
            entry.PreAbdChecked = on;
            SiteStore.WritePreAbd(db, entry);
        }
    }

    /// <summary>A pre ABD entry for a drawing that never had one: the values cached for a
    /// drawing of that name, else a fresh entry whose pre ABD tick follows the file name.</summary>
    static PreAbdEntry NewEntry(Database db, string drawingPath) =>
        PreAbdCache.Get(Path.GetFileNameWithoutExtension(drawingPath))
        ?? new PreAbdEntry { PreAbdChecked = SiteInfo.PreAbdFromFileName(drawingPath) };

    static bool IsDark()
    {
        // COLORTHEME 0 is the dark theme. If it cannot be read, dark is assumed.
        try { return Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == 0; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return true; }
    }
}
