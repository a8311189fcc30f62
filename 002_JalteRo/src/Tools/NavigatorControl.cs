/*
 * Builds a WPF side panel that shows the counts in a NavigatorSnapshot: site info, pole counts,
 * cable and sling lengths, routes, duplicate IDs, or a Sub Feeder view when the snapshot carries
 * one. Each change clears the root DockPanel and rebuilds the whole tree in Render. That covers a
 * new snapshot through Show, a theme switch, a scope change and the Total / By FDT switch, so only
 * the fields keep state between builds. The panel changes no PRE ABD value, slack name or
 * selection itself. Clicks and typed values leave through the events, and the new figures arrive
 * through a later Show. Each number drawn is stored in _now under a string key, and Show moves
 * that set into _prev so the next build can print a +/- change beside numbers that moved.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

/// <summary>
/// Panel samping PROJECT NAVIGATOR: info SITE, jumlah total / per FDT; klik angka memilih objeknya.
/// </summary>
public sealed class NavigatorControl : UserControl
{
    /// <summary>
    /// Invariant culture, so counts and lengths print with "." decimals and "," group separators
    /// whatever the machine's locale; for example 1234.6 formatted with "#,0" gives "1,235".
    /// </summary>
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// The panel's only content; Render empties and refills it. Child order matters: the docked
    /// parts (site card top, footer bottom, scope bar top) are added before the ScrollViewer, which
    /// as the last child fills the rest.
    /// </summary>
    readonly DockPanel _root = new();
    /// <summary>
    /// Last snapshot passed to Show; while it is null Render draws only the hint text.
    /// </summary>
    NavigatorSnapshot? _snap;
    /// <summary>Ruang: null = total, atau nomor FDT.</summary>
    int? _scope;              // null = total, atau nomor FDT
    /// <summary>
    /// true = matrix with every FDT side by side, false = a single column for the total or for the
    /// FDT in _scope.
    /// </summary>
    bool _byFdt;
    /// <summary>
    /// Drawing path of the previous snapshot, "" after a null one, so the next real drawing always
    /// counts as a new drawing in Show.
    /// </summary>
    string _lastDrawing = "";
    /// <summary>
    /// Numbers from the refresh before the current one, under the keys Number uses; the base for
    /// the +/- change badges.
    /// </summary>
    Dictionary<string, double> _prev = new();
    /// <summary>
    /// Numbers written by the current build. Builds not started by Show (theme, scope bar, ByFdt)
    /// leave _prev alone, so the same change badges stay visible until the next refresh.
    /// </summary>
    Dictionary<string, double> _now = new();
    bool _dark = true;

    // palet per-tema (isi SetTheme sebelum Render - lihat konstruktor)
    Brush Bg = null!, Bg2 = null!, Fg = null!, Sub = null!, Sep = null!,
          InputBg = null!, BorderB = null!, Accent = null!, Flag = null!, Typed = null!,
          Up = null!, Down = null!, Hover = null!;

    /// <summary>Minta perintah dijalankan (KJTNAVAREA, KJTSITEINFO).</summary>
    public event Action<string>? CommandRequested;
    /// <summary>Minta objek dipilih (handle hex).</summary>
    public event Action<IReadOnlyList<string>>? SelectRequested;
    /// <summary>PRE ABD diisi: kind (len/sling/type/fdttype/extnum),
    /// kunci (LINE / FDT / ID FDT), nilai ("" = hapus).</summary>
    public event Action<PreAbdEdit>? PreAbdEdited;
    /// <summary>PRE ABD dinyalakan / dimatikan dari panel (centang "PRE ABD").</summary>
    public event Action<bool>? PreAbdToggled;
    /// <summary>Nama slack existing diketik di panel (handle, nama; "" = hapus).</summary>
    public event Action<string, string>? SlackRenamed;
    /// <summary>Tombol ⌖: zoom ke titik + pilih objeknya (handle).</summary>
    public event Action<Core.Export.XY, string>? ZoomRequested;

    /// <summary>
    /// SetTheme(true) fills every brush field and draws the empty-snapshot hint, so the panel
    /// starts dark. The builders read the brushes without null checks, so this call must stay ahead
    /// of any Render.
    /// </summary>
    public NavigatorControl()
    {
        Content = _root;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 12;
        SetTheme(true);
    }

    /// <summary>Palet panel mengikuti tema ribbon (terang / gelap).</summary>
    public void SetTheme(bool dark)
    {
        // Parses "#RRGGBB" through BrushConverter, making a new brush for each field on every
        // theme switch.
        static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
        _dark = dark;
        Bg      = B(dark ? "#3B4453" : "#F6F7F8");
        Bg2     = B(dark ? "#323946" : "#E8EAED");
        Fg      = B(dark ? "#EEF1F5" : "#1C2027");
        Sub     = B(dark ? "#AAB3C0" : "#5D6571");
        Sep     = B(dark ? "#2A2F38" : "#D0D4DA");
        InputBg = B(dark ? "#2A3039" : "#FFFFFF");
        BorderB = B(dark ? "#252A32" : "#C4C9D1");
        Accent  = B("#0696D7");
        Flag    = B(dark ? "#FFB454" : "#A35F00");
        Typed   = B(dark ? "#64C3FF" : "#0A6FB0");
        Up      = B(dark ? "#3CCF7A" : "#1D7A45");
        Down    = B(dark ? "#FF7B7F" : "#B42318");
        Hover   = B(dark ? "#4B566A" : "#DCEBF7");
        // Only the control's own background and text colour change in place. Every element already
        // built still holds the old brushes, which is why a full Render follows.
        Background = Bg;
        Foreground = Fg;
        Render();
    }

    /// <summary>
    /// Setting either property rebuilds the panel. Scope holds an FDT number, not a list position;
    /// the single-FDT cable view looks that number up in the snapshot's FDT list.
    /// </summary>
    public int? Scope { get => _scope; set { _scope = value; Render(); } }
    public bool ByFdt  { get => _byFdt;  set { _byFdt  = value; Render(); } }

    /// <summary>Dipanggil palet tiap kali drawing berfokus atau hitungan berubah.</summary>
    public void Show(NavigatorSnapshot? snap)
    {
        // With a new drawing or no snapshot, both maps start empty, so no badge compares two
        // different drawings. With the same drawing, the numbers of the last build become the
        // baseline; for example a cable total of 850 before and 910 now shows "+60".
        if (snap is null || snap.DrawingPath != _lastDrawing)
        {
            _prev = new();
            _now = new();
        }
        else
        {
            _prev = _now;
        }
        // A scope whose FDT number is absent from the snapshot (another drawing, or this one after
        // the FDT was deleted or renumbered) is cleared. The single-FDT view in Cables looks the
        // FDT up with First, which needs the number to be present.
        if (snap is { } s && _scope is { } sc && (s.Quantities is null || s.Quantities.Fdts.All(f => f.Num != sc)))
            _scope = null;   // pindah drawing: FDT nomor sama belum tentu hadir
        // Fresh map, filled by the Number calls of the Render below.
        _now = new();
        _lastDrawing = snap?.DrawingPath ?? "";
        _snap = snap;
        Render();
    }

    void Render()
    {
        // Nothing from the earlier tree survives, and every click handler attached to it goes with
        // it.
        _root.Children.Clear();
        if (_snap is null)
        {
            _root.Children.Add(Pad(Text(L.T("Open a drawing to see its quantities.",
                "Buka drawing untuk melihat jumlahnya."), Sub), 12, 4));
            return;
        }

        // Site card and footer appear in every state that has a snapshot, even before the MASTER
        // area is chosen.
        var site = SiteCard(_snap.Site);
        DockPanel.SetDock(site, Dock.Top);
        _root.Children.Add(site);

        var foot = Footer();
        DockPanel.SetDock(foot, Dock.Bottom);
        _root.Children.Add(foot);

        // Without a chosen area the body is only the explanation and a button asking the host to
        // run KJTNAVAREA; no scope bar and no counts are built.
        if (!_snap.AreaChosen)
        {
            // area MASTER belum dipilih: navigator hanya menghitung di dalamnya
            var why = new StackPanel { Margin = new Thickness(12) };
            why.Children.Add(Text(L.T("Which copy is the MASTER?", "Salinan mana yang MASTER?"), Fg, true));
            why.Children.Add(Wrap(Text(L.T("The drawing holds the design twice (MASTER + ANNOTATION). " +
                "Pick the MASTER area once - it is saved in the drawing and the navigator counts only inside it.",
                "Drawing berisi desain dua kali (MASTER + ANNOTATION). " +
                "Pilih area MASTER sekali - disimpan di drawing dan navigator hanya menghitung di dalamnya."), Sub)));
            why.Children.Add(ActionButton(L.T("Pick MASTER area", "Pilih area MASTER"), () => CommandRequested?.Invoke("KJTNAVAREA"), true, 0, 10));
            _root.Children.Add(why);
            return;
        }

        // Sub Feeder hadir: baris SF menggantikan pilihan total / per FDT
        var sf = _snap.Sf;
        // A Sub Feeder snapshot swaps the Total / By FDT bar for its own header, so no scope can
        // be picked in that view.
        var scopeBar = sf is not null ? SfBar(sf) : ScopeBar();
        DockPanel.SetDock(scopeBar, Dock.Top);
        _root.Children.Add(scopeBar);

        var body = new StackPanel();
        // Horizontal scrolling only in the by-FDT matrix, whose column count grows with the number
        // of FDTs; the other views fit the panel width.
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = _byFdt ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled };
        _root.Children.Add(scroll);

        // A counting error ends the body after its message; duplicates and quantities are not
        // drawn.
        if (_snap.Error is not null)
        {
            body.Children.Add(Pad(Wrap(Text(L.T("Could not count: ", "Tidak bisa menghitung: ") + _snap.Error, Flag)), 10, 4));
            return;
        }
        // The duplicate list comes first in the body, above both the SF view and the FDT
        // quantities.
        if (_snap.Duplicates.Count > 0) body.Children.Add(Duplicates(_snap.Duplicates));

        if (sf is not null)
        {
            SfView(body, sf);
            return;
        }

        var q = _snap.Quantities;
        // Missing quantities and an FDT list with no entries give the same message.
        if (q is null || q.Fdts.Count == 0)
        {
            body.Children.Add(Pad(Wrap(Text(L.T("No FDT in the counted area - nothing to count.",
                "Tidak ada FDT di area hitungan - tidak ada yang dihitung."), Sub)), 10, 4));
            return;
        }

        // The matrix lists every FDT and ignores _scope; the single-column view passes _scope
        // (null = total) to both sections.
        if (_byFdt) body.Children.Add(Matrix(q, _snap.Pre));
        else { body.Children.Add(Poles(q, _scope)); body.Children.Add(Cables(q, _snap.Pre, _scope)); }
    }

    FrameworkElement SiteCard(Core.Summary.SiteInfo? site)
    {
        var sp = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };

        // baris judul: SITE + PRE ABD? + link ✎ di kanan
        var head = new DockPanel();
        // Link text follows whether site info is set; either way the click asks the host to run
        // KJTSITEINFO.
        var edit = Link(site?.IsSet == true ? L.T("✎ edit", "✎ ubah") : L.T("✎ enter", "✎ isi"),
            delegate { CommandRequested?.Invoke("KJTSITEINFO"); });
        // The right-docked link is added before the left stack because a DockPanel docks children
        // in order and its last child fills what remains.
        DockPanel.SetDock(edit, Dock.Right);
        head.Children.Add(edit);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(Small("SITE", Sub, true));
        // The badge reflects PRE ABD as reported in the snapshot, not any local toggle state.
        if (_snap?.Pre.On == true) left.Children.Add(Badge("PRE ABD"));
        head.Children.Add(left);
        sp.Children.Add(head);

        if (site?.IsSet != true)
        {
            // belum ada info SITE: undang mengetik
            sp.Children.Add(Wrap(Text(L.T("No site info yet - AREA, OLT NAME and OLT ID are typed once " +
                "and saved in the drawing.",
                "Belum ada info site - AREA, OLT NAME dan OLT ID diketik sekali dan disimpan di drawing."), Sub)));
        }
        else
        {
            // KeyValue prints "-" for an empty field, so every row keeps its place.
            sp.Children.Add(KeyValue("AREA", site.Area));
            sp.Children.Add(KeyValue("OLT NAME", site.OltName));
            sp.Children.Add(KeyValue("OLT ID", site.OltId, mono: true));
            // POP / CITY / CLUSTER di bawah "Lainnya"
            if (site.PopCode.Length + site.City.Length + site.Cluster.Length > 0)
            {
                // Built only when at least one of POP, CITY and CLUSTER is non-empty; an Expander
                // starts collapsed.
                var more = new Expander
                {
                    Header = Small(L.T("More", "Lainnya"), Sub),
                    Foreground = Fg,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                var mp = new StackPanel();
                mp.Children.Add(KeyValue("POP", site.PopCode));
                mp.Children.Add(KeyValue("CITY", site.City));
                mp.Children.Add(KeyValue("CLUSTER", site.Cluster));
                more.Content = mp;
                sp.Children.Add(more);
            }
        }
        // Bottom border only, as a divider between the card and the scope bar.
        return new Border
        {
            Child = sp, BorderBrush = Sep, BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    FrameworkElement ScopeBar()
    {
        // The segment pair is docked right and added first; the second child, the combo or an
        // empty TextBlock, fills the rest and pushes the pair to the edge.
        var grid = new DockPanel { Margin = new Thickness(10, 6, 10, 6), LastChildFill = true };
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        // The segments set the field and rebuild, the same effect as the ByFdt setter.
        seg.Children.Add(SegButton("Total", !_byFdt, delegate { _byFdt = false; Render(); }));
        seg.Children.Add(SegButton(L.T("By FDT", "Per FDT"), _byFdt, delegate { _byFdt = true; Render(); }));
        DockPanel.SetDock(seg, Dock.Right);
        grid.Children.Add(seg);

        // The FDT combo only exists in the total view and when quantities were counted.
        if (!_byFdt && _snap?.Quantities is { } q)
        {
            var combo = new ComboBox { MinWidth = 100, Height = 22, FontSize = 11 };
            combo.Items.Add(L.T($"All FDT ({q.Fdts.Count})", $"Semua FDT ({q.Fdts.Count})"));
            foreach (var f in q.Fdts) combo.Items.Add("FDT " + f.Num.ToString(Ci) + "  " + f.Id);
            // Index 0 is "All FDT" and the FDT at position i of q.Fdts sits at i + 1; scope 7
            // stored at position 2 gives index 3. A number FindIndex cannot find yields -1 + 1 =
            // 0, the All entry. The index is set before the handler is attached, so building the
            // combo raises no change.
            combo.SelectedIndex = _scope is { } s ? q.Fdts.FindIndex(f => f.Num == s) + 1 : 0;
            combo.SelectionChanged += (_, _) =>
            {
                // Reverse of the mapping above. _prev is emptied so the numbers of the newly
                // picked scope show no badges measured against the old scope.
                _scope = combo.SelectedIndex <= 0 ? null : q.Fdts[combo.SelectedIndex - 1].Num;
                _prev = new();
                Render();
            };
            grid.Children.Add(combo);
        }
        else grid.Children.Add(new TextBlock());   // dorong seg ke kanan

        return new Border
        {
            Child = grid, BorderBrush = Sep, BorderThickness = new Thickness(0, 0, 0, 1), Background = Bg2,
        };
    }

    FrameworkElement Footer()
    {
        var sp = new StackPanel { Margin = new Thickness(10, 5, 10, 6) };
        // The copies warning is shown only while counting the whole drawing. _snap is non-null
        // here because Render returns before calling Footer when it is null.
        if (_snap!.CopiesWarning is { } warn && _snap.WholeDrawing)
            sp.Children.Add(Wrap(Small("⚠ " + warn, Flag)));
        if (_snap.AreaChosen)
        {
            var grid = new StackPanel { Orientation = Orientation.Horizontal };
            grid.Children.Add(Small(L.T("Counting in: ", "Menghitung di: "), Sub));
            // Tells which area the counts come from; the "change" link runs the same KJTNAVAREA
            // command as the pick button.
            grid.Children.Add(Small(_snap.WholeDrawing ? L.T("whole drawing", "seluruh drawing") : L.T("MASTER area", "area MASTER"), Fg, true));
            grid.Children.Add(Small(" · ", Sub));
            grid.Children.Add(Link(L.T("change", "ubah"), delegate { CommandRequested?.Invoke("KJTNAVAREA"); }, true));
            sp.Children.Add(grid);
            // The time is taken when the panel is built, so a rebuild for a theme or scope change
            // also moves it forward without a new count.
            if (_snap.Quantities is not null)
                sp.Children.Add(Small(L.T($"Updated {DateTime.Now:HH:mm:ss} · {_snap.Milliseconds} ms",
                    $"Diperbarui {DateTime.Now:HH:mm:ss} · {_snap.Milliseconds} ms"), Sub));
        }
        return new Border
        {
            Child = sp, BorderBrush = Sep, BorderThickness = new Thickness(0, 1, 0, 0), Background = Bg2,
        };
    }

    // section POLES
    FrameworkElement Poles(Quantities q, int? f)
    {
        var sp = new StackPanel();
        // Pole counts never take PRE ABD values, so no PreAbdValues reaches this section.
        sp.Children.Add(Section(L.T("POLES", "TIANG"), L.T("from the drawing · no PRE ABD", "dari drawing · tanpa PRE ABD")));
        var g = NewGrid(2);
        // Group rows carry the subtotal, and the detail rows after them come from
        // Quantities.PoleRows split on the Existing flag.
        GroupRow(g, L.T("New", "Baru"), q.NewPoles(f));
        foreach (var (key, label, _) in Quantities.PoleRows.Where(r => !r.Existing))
            PoleRow(g, q, key, label, f, false);
        GroupRow(g, L.T("Existing", "Existing"), q.ExistingPoles(f));
        foreach (var (key, label, _) in Quantities.PoleRows.Where(r => r.Existing))
            PoleRow(g, q, key, label, f, false);
        // The flagged block and its detail rows appear only when the scope has at least one
        // flagged pole.
        var flagged = q.FlaggedPoles(f);
        if (flagged > 0)
        {
            GroupRow(g, "⚠ Check these", flagged, Flag);
            foreach (var (key, label) in Quantities.FlagRows) PoleRow(g, q, key, label, f, flag: true);
        }
        // Poles on no FDT's cables belong to no FDT, so they are listed and added only in the
        // total view.
        if (!f.HasValue && q.PolesOnNoFdt > 0)
            AddCells(g, Text(L.T("⚠ On no FDT's cables", "⚠ Tidak di kabel FDT mana pun"), Flag),
                Number("nofdt", q.PolesOnNoFdt, null, Flag));
        // Example: 10 new, 4 existing, 1 flagged and 2 on no FDT give 17 in the total view; one
        // FDT with the first three figures gives 15. The key becomes "allpoles" for the total and
        // "allpoles7" for FDT 7.
        AddCells(g, Text(L.T("All poles", "Semua tiang"), Fg, true),
            Number("allpoles" + f, q.NewPoles(f) + q.ExistingPoles(f) + flagged + (!f.HasValue ? q.PolesOnNoFdt : 0), null, Fg, false, true),
            topLine: true);
        sp.Children.Add(Pad(g, 10, 0));

        // tiang baru tanpa ukuran: tombol pilih 1 klik
        var nns = q.Poles("NEW_NOSIZE", f);
        // The button selects the new poles without a size in the current scope, the same handles
        // as clicking their number.
        if (nns > 0)
        {
            sp.Children.Add(ActionButton(L.T($"Select the {nns} unsized", $"Pilih {nns} tanpa ukuran"),
                () => SelectRequested?.Invoke(Handles(q, "NEW_NOSIZE", f)), false, 10, 2));
            sp.Children.Add(Pad(Wrap(Small(L.T("then Auto Layer puts them on 7-4 / 7-3 / 7-2.5 by position.",
                "lalu Auto Layer menaruhnya di 7-4 / 7-3 / 7-2.5 menurut posisi."), Sub)), 10, 0));
        }
        return sp;
    }

    /// <summary>
    /// Key pattern "p:KEY:FDT", with an empty FDT part in the total view ("p:KEY:"), so totals and
    /// single FDTs keep separate badge baselines. Zero counts are drawn dimmed.
    /// </summary>
    void PoleRow(Grid g, Quantities q, string key, string label, int? f, bool flag)
    {
        var n = q.Poles(key, f);
        AddCells(g, Text(label, flag ? Flag : Fg),
            Number($"p:{key}:{f}", n, Handles(q, key, f), flag ? Flag : Fg, dim: n == 0));
    }

    /// <summary>
    /// In an FDT view the (number, key) pair is looked up in FdtPoleHandles, in the total view the
    /// key in PoleHandles. A missing entry gives an empty list, and Number leaves a number with no
    /// handles unclickable.
    /// </summary>
    static IReadOnlyList<string> Handles(Quantities q, string key, int? f) =>
        f is { } num ? q.FdtPoleHandles.GetValueOrDefault((num, key)) ?? new() :
        q.PoleHandles.GetValueOrDefault(key) ?? new();

    // section CABLE & SLING (+ nilai PRE ABD per baris)
    FrameworkElement Cables(Quantities q, PreAbdValues pre, int? f)
    {
        // Two branches share the grid and the short-value warning: the total view with one row per
        // cable type, and the single-FDT view with the FDT type and one row per LINE where PRE ABD
        // values are typed.
        var sp = new StackPanel();
        var head = Section(L.T("CABLE & SLING (m)", "KABEL & SLING (m)"), null);
        // ikon toggle PRE ABD di baris judul: centang = PRE ABD aktif
        var toggle = new CheckBox
        {
            Content = Small("PRE ABD", Fg, true),
            IsChecked = pre.On, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L.T("PRE ABD values for cable, sling and the FDT type " +
                "(poles always come from the drawing). Leave a value empty to use the calculated one.",
                "Nilai PRE ABD untuk kabel, sling dan tipe FDT (tiang selalu dari drawing). " +
                "Kosongkan nilai untuk memakai hasil hitungan."),
        };
        // The checkbox only reports the new state to the host; the columns of this build follow
        // pre.On from the snapshot.
        toggle.Click += delegate { PreAbdToggled?.Invoke(toggle.IsChecked == true); };
        // Section returns a DockPanel whose only child is the title stack. The toggle is inserted
        // in front of it because the last child fills and ignores its Dock, so appended it would
        // take the title's place.
        DockPanel.SetDock(toggle, Dock.Right);
        ((DockPanel)head).Children.Insert(0, toggle);
        sp.Children.Add(head);
        // A third column only when PRE ABD is on. In a two-column grid AddCells drops the third
        // cell, so the null third arguments below are also harmless.
        var g = NewGrid(pre.On ? 3 : 2);
        // Header row: empty label cell, "Calc" and, with PRE ABD on, "PRE ABD".
        AddCells(g, Small("", Sub), Small(L.T("Calc", "Hitung"), Sub, true, true),
            pre.On ? Small("PRE ABD", Sub, true, true) : null);

        // cakupan nilai mengikuti pilihan FDT (semua / satu FDT)
        var calc = new PreAbdValues();     // nilai hitungan (tanpa PRE ABD)
        // Total view: the calc object stands for the figures without PRE ABD, pre for the typed
        // ones.
        if (f is null)
        {
        foreach (var t in Quantities.CableTypes)
        {
            // n counts lines of type t under the PRE ABD types. A row is skipped only when neither
            // the PRE ABD nor the calculated types give any line of t, so a type reached only by
            // retyping still appears.
            var n = q.CableLines(t, null, pre);
            if (n == 0 && q.CableLines(t, null, calc) == 0) continue;
            var label = new TextBlock();
            label.Inlines.Add(new Run(t) { Foreground = Fg });
            // The English text adds "s" unless n is 1 ("1 line", "3 lines"); the Indonesian text
            // has no plural form.
            label.Inlines.Add(new Run(L.T($"  {n} line{(n == 1 ? "" : "s")}", $"  {n} line"))
                { Foreground = Sub, FontSize = 10 });
            // Both columns select the lines whose PRE ABD type is t, even in the calculated
            // column.
            var lines = q.Lines(null).Where(l => pre.Type(l) == t).SelectMany(l => l.Handles).ToList();
            AddCells(g, label,
                Number("cc:" + t, q.Cable(t, null, calc), lines, Fg),
                pre.On ? Number("cu:" + t, q.Cable(t, null, pre), lines, Typed) : null);
        }
        AddCells(g, Text(L.T("Cable total", "Total kabel"), Fg, true),
            Number("ct", q.CableTotal(null, calc), null, Fg, false, true),
            pre.On ? Number("ctu", q.CableTotal(null, pre), null, Typed, false, true) : null, topLine: true);

        // Sling handles of every FDT, so clicking the total sling selects all of them.
        var allSling = q.Fdts.SelectMany(x => x.SlingHandles).ToList();
        AddCells(g, Text("Sling wire", Fg),
            Number("sc", q.Sling(null, calc), allSling, Fg),
            pre.On ? Number("su", q.Sling(null, pre), allSling, Typed) : null);
        // Route rows close the grid with the same calc / PRE ABD column pair.
        RouteRows(g, q, pre, calc, null);
        sp.Children.Add(Pad(g, 10, 0));
        // With PRE ABD on, the total view only points to the FDT pick, because values are typed
        // per LINE in the single-FDT view.
        if (pre.On) sp.Children.Add(Pad(Wrap(Small(L.T(
            "Pick one FDT above to type the PRE ABD values per LINE.",
            "Pilih satu FDT di atas untuk mengetik nilai PRE ABD per LINE."), Sub)), 10, 2));
        }
        else
        {
        // ---- satu FDT: tipe FDT + baris per LINE
        var fdt = q.Fdts.First(x => x.Num == f);
        // FDT sendiri di titik FDT lain: nomornya diketik di sini
        if (Core.Ids.ExtFdt.IsExt(fdt.Id))
            AddCells(g, Text(L.T("Own FDT number", "Nomor FDT sendiri"), Fg), ExtNumberBox(fdt));
        // FDT TYPE row: the middle cell is the automatic type, the third the PRE ABD combo.
        var typeLabel = new TextBlock();
        typeLabel.Inlines.Add(new Run("FDT TYPE") { Foreground = Fg });
        typeLabel.Inlines.Add(new Run($"  {fdt.Fats} FAT") { Foreground = Sub, FontSize = 10 });
        AddCells(g, typeLabel, Small(fdt.AutoFdtType, Fg, false, true, 2),
            pre.On ? FdtTypeCombo(fdt, q, pre) : null);
        // One row per LINE of this FDT, with its FAT count in the label.
        foreach (var ln in fdt.Lines)
        {
            var label = new StackPanel();
            var lineHead = new TextBlock();
            lineHead.Inlines.Add(new Run("LINE " + ln.Letter) { Foreground = Fg });
            lineHead.Inlines.Add(new Run($"  {ln.Fats} FAT") { Foreground = Sub, FontSize = 10 });
            label.Children.Add(lineHead);
            // With PRE ABD on the label carries the type combo instead of the plain automatic
            // type.
            if (pre.On) label.Children.Add(TypeCombo(ln, pre));
            else label.Children.Add(Small(ln.AutoType, Sub));
            // The PRE ABD box is keyed by the LINE key and starts with the stored length, or empty
            // when none is stored; isShort comes from pre.Short for that LINE.
            AddCells(g, label,
                Number("lc:" + ln.Key, ln.Calculated, ln.Handles, Fg),
                pre.On ? PreBox("len", ln.Key, pre.CableLengths.TryGetValue(ln.Key, out var len) ? len : null,
                    pre.Short(ln), ln.Calculated) : null);
        }
        // Keys end with the FDT number ("ct7"), so single-FDT totals never share a badge baseline
        // with the total view's "ct".
        AddCells(g, Text(L.T("Cable total", "Total kabel"), Fg, true),
            Number("ct" + f, q.CableTotal(f, calc), null, Fg, false, true),
            pre.On ? Number("ctu" + f, q.CableTotal(f, pre), null, Typed, false, true) : null, topLine: true);

        // sling: isi = total FDT ini, dibagi ke LINE menurut rasio
        var slingLabel = new StackPanel();
        // The extra caption says the typed sling is a total for the FDT that gets split over its
        // LINEs.
        slingLabel.Children.Add(Text("Sling wire", Fg));
        if (pre.On) slingLabel.Children.Add(Small(L.T("split over the LINEs by ratio",
            "dibagi ke LINE menurut rasio"), Sub));
        // The sling box is keyed by the FDT key, the LINE boxes by LINE keys, and each sends its
        // own kind ("sling" / "len").
        AddCells(g, slingLabel,
            Number("sc" + f, fdt.Sling, fdt.SlingHandles, Fg),
            pre.On ? PreBox("sling", fdt.Key, pre.SlingTotals.TryGetValue(fdt.Key, out var sg) ? sg : null,
                pre.SlingShort(fdt), fdt.Sling) : null);
        // Route rows for this FDT only, keyed by its number.
        RouteRows(g, q, pre, calc, f);
        sp.Children.Add(Pad(g, 10, 0));
        if (pre.On) sp.Children.Add(Pad(Wrap(Small(L.T(
            "Leave a value empty to use the calculated one. Saved in the drawing; Export KMZ uses the same values.",
            "Kosongkan nilai untuk memakai hasil hitungan. Disimpan di drawing; Ekspor KMZ memakai nilai yang sama."), Sub)), 10, 2));
        }
        // PRE ABD lebih pendek dari drawing: baris peringatan
        var shortCount = q.ShortPreAbd(f, pre);
        // Counts short PRE ABD values in the current scope, in both branches. English plural: 1
        // gives "value is", 3 gives "values are".
        if (shortCount > 0)
            sp.Children.Add(new Border
            {
                Margin = new Thickness(10, 4, 10, 8), Padding = new Thickness(6, 3, 6, 3),
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(Color.FromArgb(40, 240, 160, 32)),
                Child = Wrap(Small(L.T(
                    $"⚠ {shortCount} PRE ABD value{(shortCount > 1 ? "s are" : " is")} shorter than the drawing",
                    $"⚠ {shortCount} nilai PRE ABD lebih pendek dari drawing"), Flag)),
            });
        return sp;
    }

    // baris AERIAL ROUTE + TOTAL ROUTE; total rute = aerial + rute duct dari Design Summary
    void RouteRows(Grid g, Quantities q, PreAbdValues pre, PreAbdValues calc, int? f)
    {
        // Key suffix is the FDT number or "" for the total, giving "ar7" and "ar", "tr7" and "tr".
        var key = f is { } num ? num.ToString(Ci) : "";
        var aLabel = Text(L.T("Aerial route", "Rute aerial"), Fg);
        aLabel.ToolTip = L.T("All cable, as the DESIGN SUMMARY's TOTAL AERIAL ROUTE.",
            "Semua kabel, sama dengan TOTAL AERIAL ROUTE di DESIGN SUMMARY.");
        // Aerial route: calculated column from calc, PRE ABD column from pre.
        AddCells(g, aLabel, Number("ar" + key, q.AerialRoute(f, calc), null, Fg),
            pre.On ? Number("aru" + key, q.AerialRoute(f, pre), null, Typed) : null, topLine: true);
        // The duct route is read with pre only and is used only for the tooltip wording.
        var duct = q.DuctRoute(f, pre);
        var tLabel = Text(L.T("Total route", "Total rute"), Fg, true);
        // Duct length in whole metres, e.g. 120.4 shows as "120"; at zero the tooltip asks for it
        // to be typed in Design Summary instead.
        tLabel.ToolTip = duct > 0
            ? L.T("Aerial route + " + duct.ToString("0", Ci) + " m duct route typed in Design Summary (TOTAL ROUTE LENGTH).",
                "Rute aerial + " + duct.ToString("0", Ci) + " m rute duct yang diketik di Design Summary (TOTAL ROUTE LENGTH).")
            : L.T("Aerial route + duct route (type the duct route in Design Summary), as the DESIGN SUMMARY's TOTAL ROUTE LENGTH.",
                "Rute aerial + rute duct (ketik rute duct di Design Summary), sama dengan TOTAL ROUTE LENGTH di DESIGN SUMMARY.");
        // Total route as the bold closing row of the section.
        AddCells(g, tLabel, Number("tr" + key, q.TotalRoute(f, calc), null, Fg, false, true),
            pre.On ? Number("tru" + key, q.TotalRoute(f, pre), null, Typed, false, true) : null);
    }

    /// <summary>Combo tipe kabel per baris LINE: "auto" = dari jumlah FAT,
    /// atau pilih salah satu tipe kabel.</summary>
    FrameworkElement TypeCombo(Core.Summary.LineQuantity l, PreAbdValues pre)
    {
        // Narrow combo that sits under the LINE label inside the first column.
        var combo = new ComboBox { FontSize = 10, Height = 20, Margin = new Thickness(0, 1, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        // Item 0 is the automatic type, items 1 and on follow Quantities.CableTypes in order.
        combo.Items.Add(l.AutoType + " (auto)");
        foreach (var t in Quantities.CableTypes) combo.Items.Add(t);
        var cur = pre.CableTypes.GetValueOrDefault(l.Key, "");
        // A stored type that is one of CableTypes maps to its position + 1, so position 2 gives
        // index 3. An empty or unknown stored type selects item 0.
        combo.SelectedIndex = cur.Length > 0 && Quantities.CableTypes.Contains(cur)
            ? Quantities.CableTypes.ToList().IndexOf(cur) + 1 : 0;
        // Attached after the index is set, so building the combo sends nothing. Picking item 0
        // sends "" for this LINE key, otherwise the chosen type name.
        combo.SelectionChanged += (_, _) => PreAbdEdited?.Invoke(
            new PreAbdEdit("type", l.Key, combo.SelectedIndex <= 0 ? "" : (string)combo.SelectedItem!));
        return combo;
    }

    /// <summary>Tipe FDT PRE ABD per FDT; "auto" = dari jumlah FAT.</summary>
    FrameworkElement FdtTypeCombo(Core.Summary.FdtQuantity f, Quantities q, PreAbdValues pre)
    {
        // Right-aligned combo for the PRE ABD column of the FDT TYPE row.
        var combo = new ComboBox
        {
            FontSize = 10, Height = 20, MinWidth = 64,
            Margin = new Thickness(4, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Right,
            ToolTip = L.T("PRE ABD FDT type: used by the DESIGN SUMMARY (TOTAL FDT 48C / 72C), Export KMZ, BOQ and MANCORE. Auto = from the FAT count.",
                "Tipe FDT PRE ABD: dipakai DESIGN SUMMARY (TOTAL FDT 48C / 72C), Ekspor KMZ, BOQ dan MANCORE. Auto = dari jumlah FAT."),
        };
        combo.Items.Add(L.T("auto", "auto"));
        // tipe tersimpan yang tak ada di pilihan tetap ditampilkan
        var types = q.FdtTypeOptions.ToList();
        // Stored PRE ABD FDT type for this FDT key, "" when none.
        var typed = pre.FdtTypes.GetValueOrDefault(f.Key, "");
        // Case-insensitive check; a stored type missing from FdtTypeOptions is appended so the
        // combo can still show it.
        if (typed.Length > 0 && !types.Contains(typed, StringComparer.OrdinalIgnoreCase))
            types.Add(typed);
        foreach (var t in types) combo.Items.Add(t);
        // The stored type is in the list by now, so the lookup finds it; stored types land at
        // position + 1 after "auto".
        combo.SelectedIndex = typed.Length > 0
            ? types.FindIndex(t => t.Equals(typed, StringComparison.OrdinalIgnoreCase)) + 1 : 0;
        // Blue text marks a typed FDT type, the same colour as typed numbers.
        if (typed.Length > 0) combo.Foreground = Typed;
        // Sends kind "fdttype" with the FDT key; "auto" sends "".
        combo.SelectionChanged += (_, _) => PreAbdEdited?.Invoke(
            new PreAbdEdit("fdttype", f.Key,
                combo.SelectedIndex <= 0 ? "" : (string)combo.SelectedItem!));
        return combo;
    }

    /// <summary>Kotak nomor FDT sendiri: FDT yang berdiri di titik FDT lain;
    /// tiang dan FAT-nya dinamai menurut nomor ini.</summary>
    FrameworkElement ExtNumberBox(Core.Summary.FdtQuantity f)
    {
        // Starts with the FDT's current number, right-aligned in the typed colour.
        var box = new TextBox
        {
            Text = f.Num.ToString(Ci),
            Width = 64, FontSize = 11, TextAlignment = TextAlignment.Right,
            Background = InputBg, Foreground = Typed, BorderBrush = BorderB,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = L.T(
                f.Id + " stands on the spot of " + Core.Ids.ExtFdt.HostId(f.Id) +
                " but is an FDT of its own: its poles and FATs are named after this number (poles start again at 001).",
                f.Id + " berdiri di titik " + Core.Ids.ExtFdt.HostId(f.Id) +
                " tetapi FDT sendiri: tiang dan FAT-nya dinamai menurut nomor ini (tiang mulai lagi dari 001)."),
        };
        // Text last sent; a commit that matches it (after trimming) is skipped.
        var start = box.Text;
        void Commit()
        {
            // Pressing Enter commits and then the later focus loss finds nothing new, so each
            // change goes out once.
            if (box.Text.Trim() == start.Trim()) return;
            start = box.Text;
            // Keyed by the FDT ID, not the FDT key used by the other PRE ABD edits.
            PreAbdEdited?.Invoke(new PreAbdEdit("extnum", f.Id, box.Text.Trim()));
        };
        box.LostKeyboardFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            // Other keys pass through; Enter is marked handled after the commit so it goes no
            // further.
            if (e.Key != Key.Enter) return;
            Commit();
            e.Handled = true;
        };
        return box;
    }

    /// <summary>Kotak angka PRE ABD per baris: isi kosong = nilai hitungan,
    /// diisi = nilai tersimpan (biru), lebih pendek dari drawing = oranye. Enter / ganti fokus = simpan;
    /// kosongkan + simpan = hapus nilai.</summary>
    FrameworkElement PreBox(string kind, string key, double? value, bool isShort, double calculated)
    {
        // Stored values print with up to two decimals, e.g. 120.456 as "120.46" and 120 as "120".
        // Colour order: short (orange) wins over stored (blue) over empty (plain).
        var box = new TextBox
        {
            Text = value?.ToString("0.##", Ci) ?? "",
            Width = 64, FontSize = 11, TextAlignment = TextAlignment.Right,
            Background = isShort ? new SolidColorBrush(Color.FromArgb(40, 240, 160, 32)) : InputBg,
            Foreground = isShort ? Flag : value is not null ? Typed : Fg,
            BorderBrush = isShort ? Flag : BorderB,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 0, 0, 0),
            ToolTip = isShort
                ? (L.T("Shorter than the drawing (" + calculated.ToString("0", Ci) + " m)",
                    "Lebih pendek dari drawing (" + calculated.ToString("0", Ci) + " m)"))
                : L.T("Leave empty to use the calculated length",
                    "Kosongkan untuk memakai panjang hasil hitungan"),
        };
        // Same commit rule as the FDT number box: trimmed text against the last sent text, on
        // Enter or focus loss; sending "" clears the stored value.
        var start = box.Text;
        void Commit()
        {
            if (box.Text.Trim() == start.Trim()) return;
            start = box.Text;
            PreAbdEdited?.Invoke(new PreAbdEdit(kind, key, box.Text.Trim()));
        };
        box.LostKeyboardFocus += (_, _) => Commit();
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Commit();
            e.Handled = true;
        };
        return box;
    }

    // ---------------- matriks per FDT ----------------
    FrameworkElement Matrix(Quantities q, PreAbdValues pre)
    {
        // Columns: label, one per FDT, then ALL; three FDTs give five columns.
        var cols = q.Fdts.Count + 2;    // label + FDT + ALL
        var g = NewGrid(cols);
        var header = new List<FrameworkElement> { Small("", Sub) };
        // FDT numbers padded to three digits, so FDT 7 heads its column as "FDT 007".
        header.AddRange(q.Fdts.Select(f => (FrameworkElement)Small($"FDT {f.Num:D3}", Sub, true, true)));
        header.Add(Small(L.T("ALL", "SEMUA"), Sub, true, true));
        AddCells(g, header.ToArray());

        // Subtotal row. value(f.Num) fills each FDT cell and value(null) the ALL cell; per-FDT
        // cells use brush or Sub, ALL uses brush or Fg.
        void Row(string label, Func<int?, int> value, Brush? brush = null)
        {
            var cells = new List<FrameworkElement> { Small(label.ToUpperInvariant(), brush ?? Sub, true) };
            cells.AddRange(q.Fdts.Select(f => (FrameworkElement)Small(value(f.Num).ToString(Ci), brush ?? Sub, true, true)));
            cells.Add(Small(value(null).ToString(Ci), brush ?? Fg, true, true));
            AddCells(g, cells.ToArray());
        }
        // Detail pole row with clickable counts per FDT and in ALL. Flagged rows turn orange only
        // where the count is above zero; zeros are dimmed.
        void PoleMatrixRow(string key, string label, bool flag)
        {
            var cells = new List<FrameworkElement> { Text(label, flag ? Flag : Fg) };
            cells.AddRange(q.Fdts.Select(f =>
            {
                var n = q.Poles(key, f.Num);
                return Number($"m:{key}:{f.Num}", n, Handles(q, key, f.Num),
                    flag && n > 0 ? Flag : Fg, dim: n == 0);
            }));
            var all = q.Poles(key, null);
            cells.Add(Number($"m:{key}", all, Handles(q, key, null), flag && all > 0 ? Flag : Fg, dim: all == 0, bold: true));
            AddCells(g, cells.ToArray());
        }

        // q.NewPoles and q.ExistingPoles are passed as methods taking an FDT number, or null for
        // the total.
        Row(L.T("New poles", "Tiang baru"), q.NewPoles);
        foreach (var (key, label, ex) in Quantities.PoleRows.Where(r => !r.Existing))
            PoleMatrixRow(key, label, false);
        Row(L.T("Existing poles", "Tiang existing"), q.ExistingPoles);
        foreach (var (key, label, ex) in Quantities.PoleRows.Where(r => r.Existing))
            PoleMatrixRow(key, label, false);
        // Flagged subtotal and detail rows only when the total has any flagged pole.
        if (q.FlaggedPoles(null) > 0)
        {
            Row("⚠ Check these", q.FlaggedPoles, Flag);
            foreach (var (key, label) in Quantities.FlagRows) PoleMatrixRow(key, label, true);
        }

        // blok kabel: satu baris per tipe kabel
        var mode = pre.On ? pre : new PreAbdValues();
        // The cable block uses mode: pre when PRE ABD is on, otherwise a new PreAbdValues like
        // calc in Cables. The block label tells which figures are shown.
        AddCells(g, Small(pre.On ? L.T("CABLE (m) · PRE ABD", "KABEL (m) · PRE ABD") : L.T("CABLE (m)", "KABEL (m)"), Sub, true));
        foreach (var t in Quantities.CableTypes)
        {
            // Types with no line in the whole drawing under mode are left out.
            if (q.CableLines(t, null, mode) == 0) continue;
            var cells = new List<FrameworkElement> { Text(t, Fg) };
            foreach (var f in q.Fdts)
            {
                // This FDT's lines of type t under mode. The cell is orange when any is short
                // under pre, blue when any is typed, and dimmed when the FDT has no line of that
                // type.
                var lines = f.Lines.Where(l => mode.Type(l) == t).ToList();
                cells.Add(Number($"mc:{t}:{f.Num}", q.Cable(t, f.Num, mode),
                    lines.SelectMany(l => l.Handles).ToList(),
                    lines.Any(pre.Short) ? Flag : lines.Any(pre.Typed) ? Typed : Fg,
                    dim: lines.Count == 0));
            }
            // The ALL cell has no handles, so it only shows the sum and cannot be clicked.
            cells.Add(Number($"mc:{t}", q.Cable(t, null, mode), null, Fg, false, true));
            AddCells(g, cells.ToArray());
        }
        // Per-FDT and ALL cable totals under a top line.
        var cables = new List<FrameworkElement> { Text(L.T("Cable total", "Total kabel"), Fg, true) };
        cables.AddRange(q.Fdts.Select(f => Number($"mct:{f.Num}", q.CableTotal(f.Num, mode), null, Fg, false, true)));
        cables.Add(Number("mct", q.CableTotal(null, mode), null, Fg, false, true));
        AddCells(g, cables.ToArray(), topLine: true);
        var sling = new List<FrameworkElement> { Text("Sling wire", Fg) };
        // Sling per FDT from mode; orange when the typed sling is short, blue when typed; clicking
        // selects that FDT's sling objects.
        sling.AddRange(q.Fdts.Select(f =>
            Number($"ms:{f.Num}", mode.Sling(f), f.SlingHandles,
                pre.SlingShort(f) ? Flag : pre.SlingTyped(f) ? Typed : Fg)));
        sling.Add(Number("ms", q.Sling(null, mode), null, Fg, false, true));
        AddCells(g, sling.ToArray());
        var ar = new List<FrameworkElement> { Text(L.T("Aerial route", "Rute aerial"), Fg) };
        ar.AddRange(q.Fdts.Select(f => Number($"mar:{f.Num}", q.AerialRoute(f.Num, mode), null, Fg)));
        ar.Add(Number("mar", q.AerialRoute(null, mode), null, Fg, false, true));
        AddCells(g, ar.ToArray(), topLine: true);
        var tr = new List<FrameworkElement> { Text(L.T("Total route", "Total rute"), Fg, true) };
        tr.AddRange(q.Fdts.Select(f => Number($"mtr:{f.Num}", q.TotalRoute(f.Num, mode), null, Fg, false, true)));
        tr.Add(Number("mtr", q.TotalRoute(null, mode), null, Fg, false, true));
        AddCells(g, tr.ToArray());
        // TIPE FDT per FDT (auto = dari jumlah FAT)
        var fdtType = new List<FrameworkElement> { Text("FDT TYPE", Fg) };
        // FDT type per FDT under mode, blue when typed; the ALL column gets an empty cell to keep
        // the row aligned.
        fdtType.AddRange(q.Fdts.Select(f =>
            (FrameworkElement)Small(mode.FdtType(f), pre.FdtTypeTyped(f) ? Typed : Fg, false, true, 2)));
        fdtType.Add(Small("", Fg));     // sel kosong di kolom ALL
        AddCells(g, fdtType.ToArray(), topLine: true);

        var sp = new StackPanel();
        sp.Children.Add(Pad(g, 10, 6));
        // The colour legend only appears when PRE ABD is on, since colours come only from typed
        // values.
        sp.Children.Add(Pad(Wrap(Small(pre.On ? L.T(
            "Blue = PRE ABD value typed, orange = to check. Click a number to select those objects.",
            "Biru = nilai PRE ABD diketik, oranye = perlu dicek. Klik angka untuk memilih objek-objek itu.") : L.T(
            "Click a number to select those objects.", "Klik angka untuk memilih objek-objek itu."), Sub)), 10, 2));
        return sp;
    }

    // ---------------- tampilan Sub Feeder ----------------
    /// <summary>Baris Sub Feeder di atas panel: tanpa FAT di area, dengan daftar FDT-nya.</summary>
    FrameworkElement SfBar(Core.Summary.SfQuantities sf)
    {
        // Header for the Sub Feeder view, followed by its FDT IDs when there are any.
        var sp = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(Small("SUB FEEDER (SF)", Fg, true));
        head.Children.Add(Small(L.T("  no FAT in the area", "  tanpa FAT di area"), Sub));
        sp.Children.Add(head);
        // FDT IDs joined with ", " and wrapped under the header.
        if (sf.FdtIds.Count > 0)
            sp.Children.Add(Wrap(Small("FDT " + string.Join(", ", sf.FdtIds), Sub)));
        return new Border
        {
            Child = sp, BorderBrush = Sep, BorderThickness = new Thickness(0, 0, 0, 1), Background = Bg2,
        };
    }

    /// <summary>
    /// Builds three sections in the body (SF cable, closure and slack, poles) and, when existing
    /// slacks are present, their name editor.
    /// </summary>
    void SfView(StackPanel body, Core.Summary.SfQuantities sf)
    {
        // ---- kabel SF: route + slack + toleransi = panjang ekspor KMZ ----
        body.Children.Add(Section(L.T("SF CABLE (m)", "KABEL SF (m)"), L.T("KMZ = route + slack + tolerance", "KMZ = rute + slack + toleransi")));
        // Three columns: cable label, route length and the KMZ length.
        var g = NewGrid(3);
        AddCells(g, Small("", Sub), Small(L.T("Route", "Rute"), Sub, true, true), Small("KMZ", Sub, true, true));
        // Each cable row shows its piece and slack counts in the label; both numbers select the
        // same handles.
        foreach (var r in sf.Cables)
        {
            var label = new TextBlock();
            label.Inlines.Add(new Run(r.Label) { Foreground = Fg });
            label.Inlines.Add(new Run(L.T($"  {r.Pieces} pc · {r.Slacks} slack", $"  {r.Pieces} ptg · {r.Slacks} slack"))
                { Foreground = Sub, FontSize = 10 });
            AddCells(g, label, Number($"sfr:{r.Cores}", r.Route, r.Handles, Fg),
                Number($"sfk:{r.Cores}", r.Length, r.Handles, Fg));
        }
        // With no SF cable a single placeholder row replaces the total.
        if (sf.Cables.Count == 0)
            AddCells(g, Text(L.T("No cable", "Tidak ada kabel"), Sub));
        else AddCells(g, Text("Total", Fg, true), Number("sfr", sf.Route, null, Fg, false, true), Number("sfk", sf.Length, null, Fg, false, true), topLine: true);
        body.Children.Add(Pad(g, 10, 0));

        // ---- closure & slack ----
        body.Children.Add(Section(L.T("CLOSURE & SLACK", "CLOSURE & SLACK"), null));
        g = NewGrid(2);
        // One row per closure group; the key holds capacity and the existing flag so groups keep
        // separate badge baselines.
        foreach (var jc in sf.Closures)
            AddCells(g, Text("JC " + jc.Capacity + (jc.Existing ? " existing" : ""), Fg),
                Number($"jc:{jc.Capacity}:{jc.Existing}", jc.Count, jc.Handles, Fg));
        // With no closure a dimmed "JC 0" row keeps the section visible.
        if (sf.Closures.Count == 0) AddCells(g, Text("JC", Fg), Number("jc", 0, null, Fg, dim: true));
        // The fifth argument is dim, so zero new slacks are drawn faded.
        AddCells(g, Text(L.T("Slack new", "Slack baru"), Fg), Number("sln", sf.NewSlacks, sf.NewSlackHandles, Fg, sf.NewSlacks == 0), topLine: true);
        AddCells(g, Text("Slack existing", Fg),
            Number("sle", sf.ExistingSlacks.Count, sf.ExistingSlacks.Select(s => s.Handle).ToList(), Fg, sf.ExistingSlacks.Count == 0));
        body.Children.Add(Pad(g, 10, 0));

        // ---- tiang ----
        body.Children.Add(Section(L.T("POLES", "TIANG"), null));
        g = NewGrid(2);
        // Only pole kinds with a count above zero get a row, in the PoleRows order, then flagged
        // kinds with a warning mark.
        foreach (var (key, label, existing) in Quantities.PoleRows)
        {
            var n = sf.Poles.GetValueOrDefault(key);
            if (n > 0) AddCells(g, Text(label, Fg), Number($"sfp:{key}", n, sf.PoleHandles.GetValueOrDefault(key), Fg));
        }
        foreach (var (key, label) in Quantities.FlagRows)
        {
            var n = sf.Poles.GetValueOrDefault(key);
            if (n > 0) AddCells(g, Text("⚠ " + label, Flag), Number($"sfp:{key}", n, sf.PoleHandles.GetValueOrDefault(key), Flag));
        }
        // All-poles total from the SF figures, closing the poles grid.
        AddCells(g, Text(L.T("All poles", "Semua tiang"), Fg, true), Number("sfpall", sf.AllPoles, null, Fg, false, true), topLine: true);
        body.Children.Add(Pad(g, 10, 0));

        // ---- slack existing: nama dari field data atau diketik di sini ----
        if (sf.ExistingSlacks.Count > 0) body.Children.Add(SlackNames(sf));
    }

    /// <summary>DUPLICATE IDs: FAT atau tiang sama di lebih dari satu objek.
    /// Klik ID -> pilih semua objeknya; ⌖ -> zoom ke satu salinan.</summary>
    FrameworkElement Duplicates(List<Core.Export.DuplicateId> dups)
    {
        // One row per duplicate: kind, ID with its copy count, and one zoom link per copy.
        var sp = new StackPanel();
        var head = new DockPanel { Margin = new Thickness(10, 10, 10, 3) };
        head.Children.Add(Small(L.T($"⚠ DUPLICATE IDs ({dups.Count})", $"⚠ ID GANDA ({dups.Count})"), Flag, true));
        sp.Children.Add(head);
        sp.Children.Add(Pad(Wrap(Small(L.T(
            "The same FAT / pole ID on more than one object, or homepass texts stacked on one spot - fix them before the export. Click an ID to select its objects, ⌖ to zoom to one.",
            "ID FAT / tiang yang sama di lebih dari satu objek, atau teks homepass bertumpuk di satu titik - betulkan sebelum ekspor. Klik ID untuk memilih objeknya, ⌖ untuk zoom ke salah satunya."), Sub)), 10, 0));
        foreach (var dup in dups)
        {
            var row = new DockPanel { Margin = new Thickness(10, 2, 10, 1) };
            // tombol ⌖ per salinan: zoom ke tempatnya + pilih
            var zooms = new StackPanel { Orientation = Orientation.Horizontal };
            // One ⌖ per copy, so an ID found three times gets three links.
            for (var i = 0; i < dup.At.Count; i++)
            {
                // Point and handle are declared inside the loop, so each link's delegate keeps its
                // own pair; i is read only while the tooltip text is built.
                var (pt, h) = dup.At[i];
                var z = Link("⌖", delegate { ZoomRequested?.Invoke(pt, h); });
                z.FontSize = 14;
                z.Margin = new Thickness(6, 0, 0, 0);
                z.ToolTip = L.T($"Zoom to copy {i + 1} of {dup.At.Count} and select it",
                    $"Zoom ke salinan {i + 1} dari {dup.At.Count} dan pilih");
                zooms.Children.Add(z);
            }
            DockPanel.SetDock(zooms, Dock.Right);
            row.Children.Add(zooms);
            var kind = Small(dup.Kind, Sub);
            kind.Width = 62;
            DockPanel.SetDock(kind, Dock.Left);
            row.Children.Add(kind);
            // klik ID -> pilih semua objeknya
            var idText = new TextBlock
            {
                Text = dup.Id + "  ×" + dup.At.Count, Foreground = Flag,
                FontSize = 11, Cursor = Cursors.Hand, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = L.T("Select all of them", "Pilih semuanya"),
            };
            // Copies with an empty handle are left out of the selection; their zoom links still
            // pass the handle as it is.
            var handles = dup.At.Select(a => a.Handle).Where(h => h.Length > 0).ToList();
            idText.MouseLeftButtonUp += (_, _) => SelectRequested?.Invoke(handles);
            row.Children.Add(idText);
            sp.Children.Add(row);
        }
        // Bottom border ends the duplicate block before the quantities.
        return new Border { Child = sp, BorderBrush = Sep, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 6) };
    }

    /// <summary>Nama slack existing: kotak teks per slack (kosong = nama
    /// bernomor). Nama tersimpan biru, nama ganda oranye.</summary>
    FrameworkElement SlackNames(Core.Summary.SfQuantities sf)
    {
        // One editable row per existing slack, with its numbered name as a caption under the box.
        var sp = new StackPanel();
        sp.Children.Add(Section(L.T("EXISTING SLACK NAMES", "NAMA SLACK EXISTING"),
            L.T("kept on the block", "disimpan di blok")));
        // Names shared by more than one named slack, compared ignoring case; boxes holding such a
        // name turn orange.
        var dup = sf.ExistingSlacks.Where(s => s.Named).GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var s in sf.ExistingSlacks)
        {
            // nama yang diketik di jendela ekspor (belum disimpan) ikut ditampilkan
            var staged = !s.Named && _snap!.ExportNames.TryGetValue(s.Numbered, out var typed) ? typed.Trim() : "";

            var row = new DockPanel { Margin = new Thickness(10, 3, 10, 1) };
            // klik ⌖ = zoom ke slack + pilih
            var go = Link("⌖", delegate { ZoomRequested?.Invoke(s.Point, s.Handle); });
            go.FontSize = 14;
            go.Margin = new Thickness(6, 0, 0, 0);
            go.ToolTip = L.T("Zoom to this slack and select it", "Zoom ke slack ini dan pilih");
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            // The box starts with the stored name, or for an unnamed slack with the staged name
            // typed in the export window under its numbered name.
            var box = new TextBox
            {
                Text = s.Named ? s.Name : staged,
                FontSize = 11, Background = InputBg,
                BorderBrush = dup.Contains(s.Name) ? Flag : BorderB,
                Foreground = dup.Contains(s.Name) ? Flag : s.Named ? Typed : Sub,
                ToolTip = dup.Contains(s.Name) ? L.T("This name is on more than one slack", "Nama ini ada di lebih dari satu slack")
                    : staged.Length > 0 ? L.T("Typed in the export window before - press Enter to keep it on the block",
                        "Pernah diketik di jendela ekspor - tekan Enter untuk menyimpannya di blok")
                    : L.T("Name from the field data; empty = the numbered name", "Nama dari data lapangan; kosong = nama bernomor"),
            };
            // saved starts as "" for an unnamed slack, so a staged name in the box is sent on the
            // first Enter or focus loss. That is how the tooltip's "press Enter to keep it" works.
            // Emptying a named box sends "".
            var saved = s.Named ? s.Name : "";
            void Commit()
            {
                var v = box.Text.Trim();
                if (v == saved) return;
                saved = v;
                SlackRenamed?.Invoke(s.Handle, v);
            };
            box.LostKeyboardFocus += (_, _) => Commit();
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                Commit();
                e.Handled = true;
            };
            row.Children.Add(box);
            sp.Children.Add(row);
            // Caption shows the numbered name and, for a staged name, that it is not stored on the
            // block yet.
            sp.Children.Add(Pad(Wrap(Small(s.Numbered + (staged.Length > 0 ? L.T("  · from the export window, not saved yet", "  · dari jendela ekspor, belum disimpan") : ""), Sub)), 12, 0));
        }
        sp.Children.Add(Pad(Wrap(Small(L.T(
            "Type each name once: it stays on the slack block (moving it, Save As or renaming the file keep it; a COPY of the block doesn't get it). Export SF and the SF annotation use it.",
            "Ketik tiap nama sekali: tersimpan di blok slack (dipindah, Save As atau ganti nama file tetap ada; COPY blok tidak ikut). Ekspor SF dan anotasi SF memakainya."), Sub)), 10, 6));
        return sp;
    }

    // ---------------- primitif layout ----------------
    static Grid NewGrid(int cols)
    {
        // First column stretches with at least 90 px for labels; the others size to their numbers
        // with at least 44 px.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });
        for (var i = 1; i < cols; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 44 });
        return g;
    }

    /// <summary>
    /// The three cells are cut to the grid's column count, so a third cell for a two-column grid is
    /// dropped.
    /// </summary>
    void AddCells(Grid g, FrameworkElement a, FrameworkElement? b = null, FrameworkElement? c = null, bool topLine = false) =>
        AddCells(g, new[] { a, b, c }.Take(g.ColumnDefinitions.Count).ToArray(), topLine);

    void AddCells(Grid g, FrameworkElement?[] cells, bool topLine = false)
    {
        // Each call appends one auto-height row. The top line is added before the cells so it lies
        // beneath them and spans every column.
        var row = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (topLine)
        {
            var line = new Border { BorderBrush = Sep, BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(line, row);
            Grid.SetColumnSpan(line, g.ColumnDefinitions.Count);
            g.Children.Add(line);
        }
        for (var i = 0; i < cells.Length && i < g.ColumnDefinitions.Count; i++)
        {
            var cell = cells[i];
            if (cell is null) continue;
            // No left gap in the label column and 6 px before the others; a row under a top line
            // gets 4 px above instead of 1. This replaces any margin the cell had.
            cell.Margin = new Thickness(i == 0 ? 0 : 6, topLine ? 4 : 1, 0, 1);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, i);
            g.Children.Add(cell);
        }
    }

    /// <summary>
    /// Label upper-cased, e.g. "New" becomes "NEW"; both cells bold in the given colour, or Sub /
    /// Fg without one.
    /// </summary>
    void GroupRow(Grid g, string label, int value, Brush? brush = null) =>
        AddCells(g, Small(label.ToUpperInvariant(), brush ?? Sub, true, false, 6),
            Small(value.ToString(Ci), brush ?? Fg, true, true, 6));

    FrameworkElement Number(string key, double value, IReadOnlyList<string>? handles, Brush brush,
        bool dim = false, bool bold = false)
    {
        // Keys must be unique within a build and stable between builds, because the next refresh
        // finds the old value under the same key.
        _now[key] = value;
        var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var n = new TextBlock
        {
            Text = Math.Round(value).ToString("#,0", Ci), Foreground = brush, Opacity = dim ? .4 : 1,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = TextAlignment.Right, Padding = new Thickness(2, 0, 2, 0),
        };
        // A number becomes clickable only with at least one handle; the click sends that list to
        // the host.
        if (handles is { Count: > 0 })
        {
            n.Cursor = Cursors.Hand;
            n.ToolTip = L.T($"Select these {handles.Count} object(s)", $"Pilih {handles.Count} objek ini");
            n.MouseEnter += (_, _) => n.Background = Hover;
            n.MouseLeave += (_, _) => n.Background = Brushes.Transparent;
            n.MouseLeftButtonUp += (_, _) => SelectRequested?.Invoke(handles);
        }
        // perubahan sejak refresh sebelumnya
        if (_prev.TryGetValue(key, out var old) && Math.Round(old) != Math.Round(value))
        {
            // Rounded values are compared, so changes that don't move the displayed whole number
            // give no badge. Old 12.4 and new 14.6 round to 12 and 15, showing "+3" in Up colour.
            // Math.Round rounds halves to even, so 2.5 counts as 2.
            var d = Math.Round(value) - Math.Round(old);
            sp.Children.Add(new TextBlock
            {
                Text = (d > 0 ? "+" : "") + d.ToString("#,0", Ci),
                Foreground = d > 0 ? Up : Down, FontSize = 9.5, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0),
            });
        }
        sp.Children.Add(n);
        return sp;
    }

    /// <summary>
    /// Section heading with an optional grey note after it, inside a DockPanel so callers like
    /// Cables can dock more into it.
    /// </summary>
    FrameworkElement Section(string title, string? note)
    {
        var dp = new DockPanel { Margin = new Thickness(10, 10, 10, 3) };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(Small(title, Sub, true));
        if (note is not null) sp.Children.Add(Small("  " + note, Sub));
        dp.Children.Add(sp);
        return dp;
    }

    /// <summary>
    /// Normal-size text aligned to the top, so multi-line labels line up with their numbers.
    /// </summary>
    TextBlock Text(string text, Brush brush, bool bold = false) => new()
    {
        Text = text, Foreground = brush, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// 10.5-point text, centred vertically; right = right-aligned text, top = extra space above.
    /// </summary>
    TextBlock Small(string text, Brush brush, bool bold = false, bool right = false, double top = 0) => new()
    {
        Text = text, Foreground = brush, FontSize = 10.5,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        Margin = new Thickness(0, top, 0, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Turns on wrapping and returns the same block, so calls can be nested inside Pad and Add.
    /// </summary>
    static T Wrap<T>(T t) where T : TextBlock { t.TextWrapping = TextWrapping.Wrap; return t; }

    /// <summary>
    /// Fixed 66 px key column. A long value is cut with an ellipsis and shown whole in its tooltip;
    /// an empty value prints "-".
    /// </summary>
    FrameworkElement KeyValue(string key, string value, bool mono = false)
    {
        var grid = new Grid { Margin = new Thickness(0, 1, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Small(key, Sub));
        var v = new TextBlock
        {
            Text = value.Length > 0 ? value : "-", Foreground = Fg, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontFamily = mono ? new FontFamily("Consolas") : FontFamily,
            ToolTip = value,
        };
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);
        return grid;
    }

    /// <summary>
    /// Small white-on-accent label, used for the PRE ABD mark beside SITE.
    /// </summary>
    FrameworkElement Badge(string text) => new Border
    {
        Background = Accent, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 0),
        Margin = new Thickness(6, 0, 0, 0),
        Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 9, FontWeight = FontWeights.Bold },
    };

    /// <summary>
    /// Clickable text in the typed colour, acting on left-button release.
    /// </summary>
    TextBlock Link(string text, Action click, bool small = false)
    {
        var t = new TextBlock
        {
            Text = text, Foreground = Typed, Cursor = Cursors.Hand,
            FontSize = small ? 10.5 : 11, VerticalAlignment = VerticalAlignment.Center,
        };
        t.MouseLeftButtonUp += (_, _) => click();
        return t;
    }

    /// <summary>
    /// Primary buttons are bold on the accent colour; others follow the input colours.
    /// </summary>
    FrameworkElement ActionButton(string text, Action click, bool primary, double left = 0, double top = 0)
    {
        var b = new Button
        {
            Content = text, Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(left, top, 0, 4),
            Background = primary ? Accent : InputBg, Foreground = primary ? Brushes.White : Fg,
            BorderBrush = primary ? Accent : BorderB,
            FontWeight = primary ? FontWeights.Bold : FontWeights.Normal,
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// One half of the Total / By FDT switch; the active half has the accent background.
    /// </summary>
    FrameworkElement SegButton(string text, bool on, Action click)
    {
        var b = new Border
        {
            Child = new TextBlock
            {
                Text = text, FontSize = 11, Foreground = on ? Brushes.White : Sub,
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
            },
            Padding = new Thickness(9, 2, 9, 2), Background = on ? Accent : InputBg, BorderBrush = BorderB,
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
        };
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Sets the margin, replacing any earlier one: h on left and right, v on top and bottom.
    /// </summary>
    static FrameworkElement Pad(FrameworkElement e, double h, double v = 4)
    {
        e.Margin = new Thickness(h, v, h, v);
        return e;
    }
}
