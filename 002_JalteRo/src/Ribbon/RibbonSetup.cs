/*
 * Builds a custom AutoCAD ribbon tab and keeps its changing parts current. Initialize hooks the
 * ribbon's start-up, system-variable changes, language, license, document and settings events, and
 * each of these ends in Build (the whole tab again) or Refresh (map lists, coordinate-system
 * button and settings tooltip only). Build keeps the controls that must be updated later in static
 * fields, and Refresh, RefreshLicense and RefreshUpdate work only through those fields, doing
 * nothing until a Build has set them. The _updating flag is shared by Refresh, the combo handlers
 * and SaveWithoutRefresh, so that filling the lists does not write settings and saving settings
 * does not refill the lists. Every button click goes through one CommandHandler, which opens a
 * browser, opens the About window or sends the command to the active drawing.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using JalteRo.Core.Text;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using W = Autodesk.Windows;

namespace JalteRo.Ribbon;

/// <summary>
/// Builds the JALTERO ribbon tab with its panels and keeps the map lists, the
/// coordinate system button and the license, update and settings labels current.
/// </summary>
public static partial class RibbonSetup
{
    /// <summary>
    /// Id used by Build to find this tab and remove it before adding a new one, so a rebuild never
    /// leaves two tabs.
    /// </summary>
    private const string TabId = "ZALMEREL_TAB";

    // The tab's former id, removed on every build as well.
    private const string OldTabId = "FTTH_TAB";

    // Id of the Auto entry in the zoom list.
    private const string AutoZoomId = "ZALMEREL_ZOOM_AUTO";

    /// <summary>
    /// Map-source list; Build creates it empty and Refresh fills it with one entry per configured
    /// source.
    /// </summary>
    static W.RibbonCombo? _sourceCombo;
    /// <summary>
    /// Zoom list: an Auto entry, then one entry per zoom level, each fixed level carrying its
    /// number as an int CommandParameter.
    /// </summary>
    static W.RibbonCombo? _zoomCombo;
    /// <summary>
    /// Coordinate-system button whose text and tooltip Refresh sets from the active drawing.
    /// </summary>
    static W.RibbonButton? _coordSysButton;
    /// <summary>
    /// Settings button; its tooltip names the profile in use and is written by Refresh, not by
    /// Build.
    /// </summary>
    static W.RibbonButton? _settingsButton;
    /// <summary>
    /// License button; RefreshLicense rewrites its text and tooltip from the license state.
    /// </summary>
    static W.RibbonButton? _licenseButton;
    /// <summary>
    /// Update entry in the Help menu; it exists only after HelpMenu has run.
    /// </summary>
    static W.RibbonButton? _updateButton;
    /// <summary>
    /// True while Refresh fills the lists or map settings are being saved; the combo handlers and
    /// the settings Changed handlers do nothing while it is set.
    /// </summary>
    static bool _updating;

    /// <summary>
    /// Command parameter of the Help menu's About entry: the CommandHandler
    /// opens the About window for it instead of sending a command.
    /// </summary>
    private const string AboutCommand = "about:";

    /// <summary>
    /// Meant to run at plug-in load: builds the tab now if the ribbon exists, otherwise waits for
    /// it, and subscribes to every event that changes what the tab shows.
    /// </summary>
    public static void Initialize()
    {
        // Gives the window theme the same dark test as the ribbon icons, so both follow the same
        // COLORTHEME rule.
        JalteRo.Ui.UiTheme.DarkProvider = IsDark;

        // The ribbon may not exist yet at load time; in that case OnRibbonInitialized builds it
        // once it appears.
        if (W.ComponentManager.Ribbon is not null)
            Build();
        else
            W.ComponentManager.ItemInitialized += OnRibbonInitialized;

        // A theme or workspace change rebuilds the ribbon so the icons match
        // the current colours.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += (_, e) =>
        {
            // The system variable name is compared without regard to case; a theme change both
            // rebuilds the icons and tells the windows to restyle.
            var theme = string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase);
            if (theme || string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                Build();
            // Build runs first, so the ribbon already has its new icons when the windows are
            // notified.
            if (theme)
                JalteRo.Ui.UiTheme.NotifyChanged();
        };
        // A language change rebuilds the tab so every label and tooltip is taken again from L.T;
        // BeginInvoke queues this on the ribbon's dispatcher, and nothing happens while there is
        // no ribbon.
        JalteRo.Core.Text.L.Changed += () => W.ComponentManager.Ribbon?.Dispatcher.BeginInvoke((Action)Build);
        // Switching drawings only refreshes, because the coordinate system, reference latitude and
        // stored profile are read per drawing.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated +=
            (_, _) => Refresh();
        // License changes also go through the ribbon's dispatcher; RefreshLicense updates the
        // license button and the update entry before the update announcement is queued.
        JalteRo.Licensing.LicenseHost.Changed += () =>
            W.ComponentManager.Ribbon?.Dispatcher.BeginInvoke((Action)(() =>
            { RefreshLicense(); JalteRo.Licensing.LicenseHost.AnnounceUpdateWhenIdle(); }));
        // These three handlers skip the refresh while _updating is set, so a save started from the
        // ribbon's own combos does not rebuild the lists it came from.
        JalteRo.Settings.MapSettings.Changed += () => { if (!_updating) Refresh(); };
        JalteRo.Profiles.ProfileStore.Changed += () => { if (!_updating) Refresh(); };
        JalteRo.Settings.ToolSettings.Changed += () => { if (!_updating) Refresh(); };
    }

    /// <summary>
    /// ItemInitialized can fire before the ribbon exists, so the handler waits until it does, then
    /// unsubscribes so that only one build comes from this path.
    /// </summary>
    private static void OnRibbonInitialized(object? sender, W.RibbonItemEventArgs e)
    {
        if (W.ComponentManager.Ribbon is null) return;
        W.ComponentManager.ItemInitialized -= OnRibbonInitialized;
        Build();
    }

    /// <summary>
    /// Rebuilds the whole tab from nothing: removes any existing tab, adds panels and buttons in
    /// order, sets the static control fields, then fills the lists through Refresh.
    /// </summary>
    private static void Build()
    {
        var ribbon = W.ComponentManager.Ribbon;
        // With no ribbon there is nothing to build; the later events call again.
        if (ribbon is null) return;

        // Any exception while building stops the build and is reported on the command line, so a
        // half-built tab can remain until the next rebuild.
        try
        {
            // Both ids are removed before adding, so a rebuild, or a ribbon that still holds the
            // tab under its former id, ends with exactly one tab.
            foreach (var id in new[] { TabId, OldTabId })
            {
                var tab = ribbon.FindTab(id);
                if (tab is not null) ribbon.Tabs.Remove(tab);
            }

            // The theme is read once per build, so every icon in the tab is drawn for the same
            // theme.
            bool dark = IsDark();
            // The tab's title is fixed and not translated, unlike the panel titles.
            var tabRoot = new W.RibbonTab { Title = "JALTERO", Id = TabId };
            ribbon.Tabs.Add(tabRoot);

            // The icon colors follow each panel's own accent.
            var setup = Panel(tabRoot, L.T("Setup", "Persiapan"));
            // Each panel sets accent before its buttons are made; every button takes the accent
            // current at its creation, so the order of these assignments decides the colours.
            var accent = RibbonIcons.Accent.Setup;
            setup.Items.Add(Large(dark, accent, L.T("Site\nInfo", "Info\nSite"), "KJTSITEINFO", "site",
                L.T("Edits the site values typed once per drawing: AREA, OLT NAME, OLT ID, " +
                    "PRE ABD. The KOP, DIAGRAM SISIR, MANCORE and the navigator use them.",
                    "Mengubah nilai site yang diketik sekali per drawing: AREA, OLT NAME, OLT ID, " +
                    "PRE ABD. KOP, DIAGRAM SISIR, MANCORE dan navigator memakainya.")));
            setup.Items.Add(Large(dark, accent, L.T("Import\nKMZ", "Import\nKMZ"), "KJTIMPORTKMZ", "kmzimport",
                L.T("Imports homepass and pole tagging (and lines, polygons) from a KMZ / KML, " +
                    "as text or blocks, on the layers you choose. Like MAPIMPORT, but by KMZ " +
                    "folder: one row per kind (Homepass, Poles, Cables ...), labels in UPPERCASE, " +
                    "NN houses numbered, what is already in the drawing skipped.",
                    "Mengimport tagging homepass dan tiang (juga garis, poligon) dari KMZ / KML, " +
                    "sebagai teks atau blok, di layer yang Anda pilih. Seperti MAPIMPORT, tapi per " +
                    "folder KMZ: satu baris per jenis (Homepass, Tiang, Kabel ...), label HURUF " +
                    "BESAR, rumah NN diberi nomor, yang sudah ada di drawing dilewati.")));

            // The map imagery: insert, refresh, adjust.
            setup.Items.Add(Split(dark, accent,
                Item(L.T("Insert Map", "Pasang Peta"), "MAPCLIPINSERT",
                    "map", L.T("Inserts satellite / map imagery clipped to a boundary polyline, " +
                        "placed by the drawing's coordinate system.",
                        "Memasang citra satelit / peta yang dipotong sesuai polyline batas, " +
                        "diletakkan menurut sistem koordinat drawing.")),
                Item(L.T("Refresh Map", "Perbarui Peta"), "MAPREFRESH",
                    "refresh", L.T("Downloads an inserted map again with the map type and zoom " +
                        "chosen on this panel. Keeps its boundary, look and draw order.",
                        "Men-download ulang peta yang sudah dipasang dengan jenis peta dan zoom " +
                        "yang dipilih di panel ini. Batas, tampilan dan urutan gambarnya tetap.")),
                Item(L.T("Adjust Map", "Atur Peta"), "MAPADJUST",
                    "adjust", L.T("Sets fade, brightness and contrast of inserted map images, with " +
                        "a live preview in the drawing.",
                        "Mengatur pudar, kecerahan dan kontras gambar peta yang dipasang, dengan " +
                        "preview langsung di drawing."))));

            // A three-row column: the coordinate-system button, the map-source list and the zoom
            // list, separated by row breaks.
            var mapCol = new W.RibbonRowPanel();
            _coordSysButton = Small(dark, accent, L.T("Coord System", "Sistem Koordinat"),
                "MAPCOORDSYS", "globe",
                L.T("Sets the drawing's coordinate system (stored in GEOGRAPHICLOCATION).",
                    "Mengatur sistem koordinat drawing (disimpan di GEOGRAPHICLOCATION)."));
            mapCol.Items.Add(_coordSysButton);
            mapCol.Items.Add(new W.RibbonRowBreak());
            // The combos start empty; Refresh at the end of Build fills them and picks the current
            // entries.
            _sourceCombo = new W.RibbonCombo
            {
                Text = L.T("Map ", "Peta "), ShowText = true, Width = 170, Id = "ZALMEREL_MAP_SOURCE"
            };
            // The handler is attached before the list is filled; the _updating flag in Refresh
            // keeps the filling from being taken as a user choice.
            _sourceCombo.CurrentChanged += OnSourceChanged;
            mapCol.Items.Add(_sourceCombo);
            mapCol.Items.Add(new W.RibbonRowBreak());
            _zoomCombo = new W.RibbonCombo { Text = "Zoom", ShowText = true, Width = 170, Id = "ZALMEREL_MAP_ZOOM" };
            _zoomCombo.CurrentChanged += OnZoomChanged;
            mapCol.Items.Add(_zoomCombo);
            // The column is added to the Setup panel after the split button, so it appears to the
            // right of the map buttons.
            setup.Items.Add(mapCol);

            var draft = Panel(tabRoot, L.T("Draft", "Gambar"));
            accent = RibbonIcons.Accent.Draft;
            draft.Items.Add(Large(dark, accent, L.T("DENAH\nLots", "Lot\nDENAH"), "KJTDENAHLOT", "lots",
                L.T("Draws the DENAH lot lines from the road-edge polylines and the HOMEPASS texts. " +
                    "They go onto a review layer first.",
                    "Menggambar garis lot DENAH dari polyline tepi jalan dan teks HOMEPASS. " +
                    "Hasilnya masuk ke layer review dulu.")));
            draft.Items.Add(Split(dark, accent,
                Item("FAT Area", "KJTFATAREA", "fatarea",
                    L.T("Draws the FAT AREA of each FAT around the homepasses its ARROW lines reach. " +
                        "It stays inside the DENAH lot lines.",
                        "Menggambar FAT AREA setiap FAT mengelilingi homepass yang dicapai garis ARROW-nya. " +
                        "Tetap di dalam garis lot DENAH.")),
                Item(L.T("FAT Arrows", "Arrow FAT"), "KJTFATARROW", "fatarrow",
                    L.T("Draws ARROW lines from the FAT to every homepass in its existing FAT AREA. " +
                        "It is the reverse of FAT Area.",
                        "Menggambar garis ARROW dari FAT ke setiap homepass di FAT AREA yang sudah ada. " +
                        "Kebalikan dari FAT Area.")),
                Item(L.T("Auto Arrows", "Arrow Otomatis"), "KJTAUTOARROW", "autoarrow",
                    L.T("Draws ARROW lines from poles to every homepass without one; the FAT " +
                        "poles are chosen for you. It lists where poles are missing first; max " +
                        "homepass per FAT and the drop limit are kept, arrows worth checking are " +
                        "coloured.",
                        "Menggambar garis ARROW dari tiang ke setiap homepass yang belum punya; " +
                        "tiang FAT dipilih otomatis. Lebih dulu menunjukkan tempat yang kurang tiang; " +
                        "maks homepass per FAT dan batas drop dijaga, arrow yang perlu dicek diberi warna.")),
                Item(L.T("FAT on Poles", "FAT di Tiang"), "KJTFATPOLE", "fatpole",
                    L.T("Puts a FAT block on every pole the ARROW lines start from. Arrow starts " +
                        "beside the pole are moved onto the FAT; poles that have a FAT already are skipped.",
                        "Menaruh blok FAT di setiap tiang tempat garis ARROW berawal. Ujung ARROW di " +
                        "samping tiang dipindah ke FAT; tiang yang sudah punya FAT dilewati."))));

            draft.Items.Add(Stack(
                Small(dark, accent, L.T("Connect", "Sambung"), "CONNECTPOINTS", "connect",
                    L.T("Draws lines from one point or FAT block to many points (ARROW lines to " +
                        "HOMEPASS texts).",
                        "Menggambar garis dari satu titik atau blok FAT ke banyak titik " +
                        "(garis ARROW ke teks HOMEPASS).")),
                Small(dark, accent, L.T("Dim Segments", "Dimensi Segmen"), "PDIM", "dim",
                    L.T("Dimensions every segment of the selected polylines / lines.",
                        "Memberi dimensi setiap segmen polyline / line yang dipilih.")),
                Small(dark, accent, L.T("Total Length", "Panjang Total"), "TLEN", "length",
                    L.T("Adds up the length of the selected lines, polylines, arcs and splines, per layer.",
                        "Menjumlahkan panjang line, polyline, arc dan spline yang dipilih, per layer."))));

            // Selection aids: they do not draw anything, they pick things.
            draft.Items.Add(new W.RibbonPanelBreak());
            draft.Items.Add(Small(dark, accent, L.T("Select Inside", "Pilih di Dalam"), "SIB", "select",
                L.T("Selects the texts inside closed boundaries. They stay selected for the next command.",
                    "Memilih teks di dalam batas tertutup. Tetap terpilih untuk perintah berikutnya.")));

            var poles = Panel(tabRoot, L.T("Poles & Text", "Tiang & Teks"));
            accent = RibbonIcons.Accent.Poles;
            poles.Items.Add(Split(dark, accent,
                Item(L.T("Auto Pole", "Auto Tiang"), "KJTAUTOPOLE", "pole",
                    L.T("Names the poles along one cable LINE, starting at the FDT. The names are " +
                        "previewed before anything is written.",
                        "Memberi nama tiang di sepanjang satu LINE kabel, mulai dari FDT. Nama " +
                        "terlihat dulu sebelum ada yang ditulis.")),
                Item(L.T("Renumber Route", "Nomori Ulang"), "KJTRENUMBER", "renumber",
                    L.T("Numbers NEW poles and FAT IDs again after the route changed. EXISTING " +
                        "poles and the ANNOTATION copy stay.",
                        "Menomori ulang tiang NEW dan ID FAT setelah rute berubah. Tiang EXISTING " +
                        "dan salinan ANNOTATION tetap."))));
            poles.Items.Add(Stack(
                Small(dark, accent, L.T("Rotate Text", "Putar Teks"), "KJTROTTEXT", "rottext",
                    L.T("Rotates texts to follow a picked line or cable.",
                        "Memutar teks mengikuti line atau kabel yang dipilih.")),
                Small(dark, accent, L.T("Align Text", "Sejajarkan Teks"), "KJTALIGNTEXT", "aligntext",
                    L.T("Puts pole labels beside the cable, along it (profile offset).",
                        "Menaruh label tiang di samping kabel, searah kabel (offset profil)."))));

            var annotate = Panel(tabRoot, L.T("Annotate", "Anotasi"));
            accent = RibbonIcons.Accent.Annotate;
            annotate.Items.Add(Split(dark, accent,
                Item(L.T("Annotation Copy", "Salinan Anotasi"), "KJTANNOTATE", "annot",
                    L.T("Makes the ANNOTATION copy per FDT beside the MASTER. It has POLE blocks and " +
                        "labels, FATs above poles, INFO blocks and span dimensions.",
                        "Membuat salinan ANNOTATION per FDT di samping MASTER. Berisi blok dan " +
                        "label POLE, FAT di atas tiang, blok INFO dan dimensi bentang.")),
                Item("Keymap", "KJTKEYMAP", "keymap",
                    L.T("Makes ONE copy of the whole MASTER design beside the drawing (the key map). " +
                        "It gets POLE blocks and labels, FATs above poles and FAT / FDT INFO blocks " +
                        "with leaders; no ARROW lines.",
                        "Membuat SATU salinan seluruh desain MASTER di samping drawing (key map). " +
                        "Berisi blok dan label POLE, FAT di atas tiang dan blok INFO FAT / FDT " +
                        "dengan leader; tanpa garis ARROW."))));
            annotate.Items.Add(Large(dark, accent, L.T("ABD\nAnnotation", "Anotasi\nABD"),
                "KJTABDANNOTATE", "abdannot",
                L.T("Makes the ABD copy with its sheets. It adds the ABD, SLD, FDT LAYOUT and " +
                    "MAIN CORE sheets and fills the FAT INFO from the OTDR / OPM sheets. The " +
                    "MASTER is copied like the APD annotation: DENAH, homepass and FAT AREA, " +
                    "no ARROW (a MASTER not cleaned up gets POLE blocks, INFO blocks and span " +
                    "dimensions in the copy). The FAT INFO blocks get the OTDR length and OPM " +
                    "value per FAT. Per FDT: ABD (with the DESIGN SUMMARY) and SLD sheets, the " +
                    "Excel port table + FDT cabinet and the core diagram, each on its own sheet.",
                    "Membuat salinan ABD beserta sheet-nya. Menambah sheet ABD, SLD, FDT LAYOUT " +
                    "dan MAIN CORE dan mengisi FAT INFO dari sheet OTDR / OPM. MASTER disalin " +
                    "seperti anotasi APD: DENAH, homepass dan FAT AREA, tanpa ARROW (MASTER yang " +
                    "belum dirapikan mendapat blok POLE, blok INFO dan dimensi bentang di salinan). " +
                    "Blok FAT INFO mendapat panjang OTDR dan nilai OPM per FAT. Per FDT: sheet " +
                    "ABD (dengan DESIGN SUMMARY) dan SLD, tabel port Excel + kabinet FDT dan " +
                    "diagram core, masing-masing di sheet sendiri.")));

            var check = Panel(tabRoot, L.T("Check", "Cek"));
            // The accent is assigned inside the argument list here, so the Check panel's colour is
            // set in the same statement.
            check.Items.Add(Large(dark, accent = RibbonIcons.Accent.Check,
                L.T("Check\nDrawing", "Cek\nDrawing"), "KJTCHECK", "check",
                L.T("Checks IDs, layers, blocks, homepass in FAT areas and connectivity before export. " +
                    "Double-click a result to zoom to it.",
                    "Mengecek ID, layer, blok, homepass di FAT AREA dan sambungan sebelum export. " +
                    "Klik dua kali hasil untuk zoom ke sana.")));

            var export = Panel(tabRoot, L.T("Export", "Ekspor"));
            accent = RibbonIcons.Accent.Export;
            export.Items.Add(Large(dark, accent, L.T("Export\nDS", "Ekspor\nDS"), "KJTEXPORTDS", "kmz",
                L.T("Exports the distribution (DS) KMZ with overview, homepass, PRE ABD and existing. " +
                    "Select objects, or Boundary / Draw polygon.",
                    "Mengekspor KMZ distribusi (DS) dengan overview, homepass, PRE ABD dan existing. " +
                    "Pilih objek, atau Boundary / Draw polygon.")));
            export.Items.Add(Stack(
                Small(dark, accent, L.T("Export SF", "Ekspor SF"), "KJTEXPORTSF", "kmz",
                    L.T("Exports the sub feeder (SF) KMZ. Select objects, or Boundary / Draw polygon.",
                        "Mengekspor KMZ sub feeder (SF). Pilih objek, atau Boundary / Draw polygon.")),
                Small(dark, accent, "HPDB", "KJTHPDB", "hpdb",
                    L.T("Makes the homepass database (Excel) from this drawing, with geocoded addresses.",
                        "Membuat database homepass (Excel) dari drawing ini, dengan alamat hasil geocoding.")),
                Small(dark, accent, "BOQ", "KJTBOQ", "boq",
                    L.T("Makes the BOQ (Excel) of this DS or SF drawing, counted like the KMZ. An SF " +
                        "BOQ takes its FATs and homepass from the DS KMZ next to the drawing. Before " +
                        "the Excel is written you can type the actual accessory numbers (clamps, " +
                        "plate belts, ...) over the calculated ones.",
                        "Membuat BOQ (Excel) dari drawing DS atau SF ini, dihitung seperti KMZ. BOQ SF " +
                        "mengambil FAT dan homepass dari KMZ DS di dekat drawing. Sebelum Excel " +
                        "ditulis, angka aksesoris aktual (clamp, plate belt, ...) bisa diketik menggantikan hasil hitungan."))));

            // The Sheets panel holds two split buttons with one large button between them.
            var sheets = Panel(tabRoot, L.T("Sheets & Reports", "Sheet & Laporan"));
            accent = RibbonIcons.Accent.Sheets;
            sheets.Items.Add(Split(dark, accent,
                Item("Design Summary", "KJTSUMMARY", "summary",
                    L.T("Makes the FDT sheets: picks the KOP, fills it and writes the DESIGN SUMMARY " +
                        "of each FDT. Your own KOP is made here too (New KOP: paste your logo, alamat " +
                        "and sign names). PRE ABD values can be typed over the calculated ones. On an " +
                        "SF drawing (no FAT): the annotation copy, map sheets 1, 2, ... at 1:1000 " +
                        "along the route, a KEYMAP and the SF DESIGN SUMMARY, all at once.",
                        "Membuat sheet FDT: memilih KOP, mengisinya dan menulis DESIGN SUMMARY setiap FDT. " +
                        "KOP sendiri juga dibuat di sini (KOP baru: tempel logo, alamat dan nama tanda tangan). " +
                        "Nilai PRE ABD bisa diketik menggantikan hasil hitungan. Di drawing SF (tanpa " +
                        "FAT): salinan anotasi, sheet peta 1, 2, ... pada 1:1000 sepanjang rute, " +
                        "KEYMAP dan DESIGN SUMMARY SF, sekaligus.")),
                Item(L.T("Update Summary", "Update Summary"), "KJTSUMMARYUPDATE", "summaryupdate",
                    L.T("The design changed? Writes the DESIGN SUMMARY of every FDT sheet again, " +
                        "without the window or questions. Uses the MASTER area saved in the drawing " +
                        "and the PRE ABD values, title and address typed in Design Summary. The KOP " +
                        "and the sheets stay as they are.",
                        "Desain berubah? Menulis ulang DESIGN SUMMARY setiap sheet FDT, tanpa window " +
                        "atau pertanyaan. Memakai area MASTER yang tersimpan di drawing dan nilai PRE ABD, " +
                        "judul dan alamat yang diketik di Design Summary. KOP dan sheet tetap seperti semula.")),
                Item(L.T("My KOPs", "KOP Saya"), "KJTKOPSTYLE", "kopstyle",
                    L.T("Your KOPs: make, change, copy, rename or delete them. New KOP opens the Block Editor: " +
                        "copy your logo, alamat and sign names from an older drawing and paste them " +
                        "in, then save it with a name. BLANK and EXAMPLE are built in.",
                        "KOP Anda: buat, ubah, salin, ganti nama atau hapus. KOP baru membuka Block Editor: " +
                        "salin logo, alamat dan nama tanda tangan dari drawing lama lalu tempel, " +
                        "kemudian simpan dengan nama. BLANK dan EXAMPLE sudah tersedia."))));
            sheets.Items.Add(Large(dark, accent, "Plot\nPDF", "KJTPLOT", "pdf",
                L.T("Plots the FDT layouts (or the sheets you tick) into ONE PDF. A3, with the KOP frame.",
                    "Mem-plot layout FDT (atau sheet yang dicentang) jadi SATU PDF. A3, dengan frame KOP.")));
            sheets.Items.Add(Split(dark, accent,
                Item("Diagram Sisir", "KJTSISIR", "sisir",
                    L.T("Makes the DIAGRAM SISIR PowerPoint (per FDT: diagram + OPM tables) and the " +
                        "MANAGEMENT CORE Excel.",
                        "Membuat PowerPoint DIAGRAM SISIR (per FDT: diagram + tabel OPM) dan Excel MANAGEMENT CORE.")),
                Item("Mancore", "KJTMANCORE", "mancore",
                    L.T("Writes each FDT's block into the MTI OLT feeder-core workbook. " +
                        "Field data typed in Excel is kept.",
                        "Menulis blok setiap FDT ke workbook feeder-core OLT MTI. " +
                        "Data lapangan yang diketik di Excel tetap."))));

            // The Project panel uses its own accent and holds the navigator, the license button
            // and a stack with Settings and Help.
            var project = Panel(tabRoot, L.T("Project", "Proyek"));
            accent = RibbonIcons.Accent.Zalmerel;
            project.Items.Add(Large(dark, accent, "Navigator", "KJTNAVIGATOR", "nav",
                L.T("Shows or hides the ZALMEREL NAVIGATOR. It has the site info, live pole / cable / sling " +
                    "quantities and the PRE ABD values for cable and sling.",
                    "Menampilkan atau menyembunyikan ZALMEREL NAVIGATOR. Berisi info site, jumlah tiang / " +
                    "kabel / sling langsung dan nilai PRE ABD untuk kabel dan sling.")));

            // The license button's text shows the license state.
            _licenseButton = Large(dark, accent, L.T("License", "Lisensi"), "KJTLICENSE", "license", "");
            project.Items.Add(_licenseButton);
            // On a rebuild this also updates the previous build's update entry, since the new one
            // is made later in HelpMenu; HelpMenu therefore calls RefreshUpdate again for its own
            // entry.
            RefreshLicense();

            // Left without tooltip text here; Refresh writes it with the profile status of the
            // active drawing.
            _settingsButton = Small(dark, accent, L.T("Settings", "Pengaturan"), "KJTSETTINGS", "settings", "");
            project.Items.Add(Stack(_settingsButton, HelpMenu(dark, accent)));

            // Fills the map lists and the per-drawing texts now that all the controls they need
            // are set.
            Refresh();
        }
        catch (Exception e)
        {
            // The error goes to the active drawing's command line; with no open drawing it is not
            // shown anywhere.
            AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                L.T($"\nZALMEREL TOOL ribbon could not be created: {e.Message}",
                    $"\nRibbon JALTERO tidak bisa dibuat: {e.Message}"));
        }
    }

    /// <summary>
    /// True when the AutoCAD window theme is dark. An error while reading the
    /// theme counts as dark.
    /// </summary>
    private static bool IsDark()
    {
        // COLORTHEME 0 is AutoCAD's dark theme, so any other number, such as 1 for light, returns
        // false.
        try { return Convert.ToInt32(AcApp.GetSystemVariable("COLORTHEME")) == 0; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return true; }
    }

    /// <summary>
    /// Creates a titled panel on the tab and returns its source, which is where the items go;
    /// panels appear in the order this is called.
    /// </summary>
    private static W.RibbonPanelSource Panel(W.RibbonTab tab, string title)
    {
        var source = new W.RibbonPanelSource { Title = title };
        tab.Panels.Add(new W.RibbonPanel { Source = source });
        return source;
    }

    /// <summary>
    /// One entry of a split button: label, command parameter, icon name and tooltip text.
    /// </summary>
    private sealed record SplitItem(string Label, string Command, string Icon, string Tip);

    private static SplitItem Item(string label, string command, string icon, string tip)
        => new(label, command, icon, tip);

    /// <summary>
    /// A large split button: the first item is shown and the arrow under the
    /// label lists every item.
    /// </summary>
    private static W.RibbonSplitButton Split(bool dark, Color accent, params SplitItem[] items)
    {
        // The split button's id and face come from the first item, so items must hold at least one
        // entry; items[0] throws on an empty array.
        var split = new W.RibbonSplitButton
        {
            Id = "ZALMEREL_SPLIT_" + items[0].Command,
            Text = items[0].Label,
            ShowText = true,
            ShowImage = true,
            Size = W.RibbonItemSize.Large,
            Orientation = Orientation.Vertical,
            IsSplit = true,
            IsSynchronizedWithCurrentItem = true,
            ListImageSize = W.RibbonImageSize.Large   // the list rows with their icons
        };
        // Each entry is a large button with its label broken onto two lines; its id gets a _SPLIT
        // suffix so it differs from the id the same command would have as a stand-alone button.
        foreach (var item in items)
        {
            var button = Button(dark, accent, TwoLines(item.Label), item.Command, item.Icon, item.Tip, true);
            button.Id = "ZALMEREL_BTN_" + item.Command + "_SPLIT";
            split.Items.Add(button);
        }
        // The first entry starts as current; with IsSynchronizedWithCurrentItem the face then
        // follows whichever entry was picked last, until the next rebuild.
        split.Current = split.Items[0];
        return split;
    }

    /// <summary>
    /// The Help button at the bottom of the Project panel next to Settings: a
    /// small button whose click opens its list of guide, what's new, updates,
    /// support and About.
    /// </summary>
    private static W.RibbonSplitButton HelpMenu(bool dark, Color accent)
    {
        // The version goes into the "What's new" label.
        string version = typeof(PluginEntry).Assembly.GetName().Version?.ToString(3) ?? "";

        // IsSplit false with a dropdown list makes the whole button open the list instead of
        // running an item of its own.
        var help = new W.RibbonSplitButton
        {
            Id = "ZALMEREL_HELP",
            Text = L.T("Help", "Bantuan"),
            ShowText = true,
            ShowImage = true,
            Image = RibbonIcons.Get("help", 16, accent, dark),
            LargeImage = RibbonIcons.Get("help", 32, accent, dark),
            Size = W.RibbonItemSize.Standard,
            Orientation = Orientation.Horizontal,
            IsSplit = false,
            ListStyle = W.RibbonSplitButtonListStyle.Dropdown,
            ToolTip = Tip(L.T("Help", "Bantuan"), "",
                L.T("Opens the JALTERO guide, what's new, support or About. F1 on a ZALMEREL button opens its part of the guide.",
                    "Membuka panduan JALTERO, yang baru, support atau Tentang. F1 pada tombol ZALMEREL membuka bagian panduannya."))
        };

        // These entries carry a web address as their command parameter, so the CommandHandler
        // opens them in the browser rather than sending a command.
        help.Items.Add(Button(dark, accent, L.T("Guide", "Panduan"), "https://zalmerel.example/panduan", "help",
            L.T("Opens the JALTERO guide on zalmerel.example, one section per ribbon panel and window.",
                "Membuka panduan JALTERO di zalmerel.example, satu bagian per panel ribbon dan window."), false));
        help.Items.Add(Button(dark, accent, L.T("Getting started", "Mulai memakai"), "https://zalmerel.example/download", "start",
            L.T("Install, log in and the first drawing: the download page.",
                "Install, login dan drawing pertama: halaman download."), false));
        // This entry opens in the browser only if Help.Url returns a string starting with http;
        // anything else would be sent to the drawing as a command.
        help.Items.Add(Button(dark, accent, L.T("What's new in " + version, "Yang baru di " + version), JalteRo.Ui.Help.Url("whats-new"), "news",
            L.T("What changed in JALTERO " + version + ".", "Yang berubah di JALTERO " + version + "."), false));
        // Made with an empty tooltip and kept in _updateButton; RefreshUpdate right after sets its
        // text and tooltip from the update state.
        _updateButton = Button(dark, accent, L.T("Check for updates", "Cek pembaruan"), "KJTUPDATE", "update",
            "", false);
        help.Items.Add(_updateButton);
        RefreshUpdate();
        help.Items.Add(Button(dark, accent, L.T("Contact support", "Hubungi support"), "https://zalmerel.example/kontak", "support",
            L.T("Support by WhatsApp or email (zalmerel.example/kontak).",
                "Support lewat WhatsApp atau email (zalmerel.example/kontak)."), false));
        // Command name, not "http..." so the CommandHandler runs it itself.
        help.Items.Add(Button(dark, accent, L.T("About", "Tentang"), AboutCommand, "about",
            L.T("JALTERO and AutoCAD version, license, and links.",
                "Versi JALTERO dan AutoCAD, lisensi, dan link."), false));

        // The six entries appear in the order they were added: guide, getting started, what's new,
        // updates, support, About.
        return help;
    }

    /// <summary>
    /// Small buttons stacked in one column, one per row.
    /// </summary>
    private static W.RibbonRowPanel Stack(params W.RibbonItem[] items)
    {
        // Row breaks go between items only, so three buttons give button, break, button, break,
        // button and no empty row.
        var stack = new W.RibbonRowPanel();
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0) stack.Items.Add(new W.RibbonRowBreak());
            stack.Items.Add(items[i]);
        }
        return stack;
    }

    /// <summary>
    /// Large buttons are vertical, with the icon above the label.
    /// </summary>
    private static W.RibbonButton Large(bool dark, Color accent, string label, string command, string icon,
        string tip)
        => Button(dark, accent, label, command, icon, tip, true);

    /// <summary>
    /// Small buttons are horizontal, with the icon left of the label.
    /// </summary>
    private static W.RibbonButton Small(bool dark, Color accent, string label, string command, string icon,
        string tip)
        => Button(dark, accent, label, command, icon, tip, false);

    /// <summary>
    /// Puts the first word of a label on its own line for narrow buttons.
    /// Single-word labels stay one line.
    /// </summary>
    private static string TwoLines(string label)
    {
        // The split is at the first space only: "Insert Map" becomes "Insert\nMap", "FAT on Poles"
        // becomes "FAT\non Poles", and a label that starts with a space or has none is left as it
        // is.
        int space = label.IndexOf(' ');
        return space <= 0 ? label : label[..space] + "\n" + label[(space + 1)..];
    }

    /// <summary>
    /// Both sizes and the orientation are set explicitly, also for the list
    /// entries of a split button.
    /// </summary>
    private static W.RibbonButton Button(bool dark, Color accent, string label, string command, string icon,
                                         string tip, bool large)
    {
        // The command string is both the button's command parameter and the base of its id, so two
        // stand-alone buttons with the same command get the same id.
        return new W.RibbonButton
        {
            Text = label,
            Id = "ZALMEREL_BTN_" + IdPart(command),
            ShowText = true,
            ShowImage = true,
            Image = RibbonIcons.Get(icon, 16, accent, dark),
            LargeImage = RibbonIcons.Get(icon, 32, accent, dark),
            Size = large ? W.RibbonItemSize.Large : W.RibbonItemSize.Standard,
            Orientation = large ? Orientation.Vertical : Orientation.Horizontal,
            ToolTip = Tip(label, command, tip),
            CommandParameter = command,
            CommandHandler = CommandHandler.Instance
        };
    }

    /// <summary>Command name -> help file name: lower case, without a leading ZALMEREL prefix.</summary>
    public static string HelpKey(string command)
    {
        string name = command.ToLowerInvariant();
        return name.StartsWith("zalmerel", StringComparison.Ordinal) ? name[3..] : name;
    }

    /// <summary>A button's tooltip: title, command and text; F1 opens the command's part of the guide.</summary>
    private static W.RibbonToolTip Tip(string title, string command, string body) => new()
    {
        Title = title,
        Command = command,
        Content = body,
        HelpSource = new Uri(JalteRo.Ui.Help.Url(HelpKey(command))),
    };

    /// <summary>
    /// Every character that is not a letter or digit becomes an underscore, so "about:" gives
    /// "about_" and a web address becomes a run of letters and underscores.
    /// </summary>
    private static string IdPart(string text)
        => new(text.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>
    /// The Help menu's update entry: plain until an update is available, then
    /// saying so, in either language.
    /// </summary>
    private static void RefreshUpdate()
    {
        // Does nothing before HelpMenu has made the entry.
        if (_updateButton is null) return;
        // The latest version is shown only when the service reports an update; otherwise the entry
        // keeps its plain label.
        string? update = Licensing.LicenseHost.Service.UpdateAvailable
            ? Licensing.LicenseHost.Service.LatestVersion : null;
        _updateButton.Text = update is not null
            ? L.T("Update to " + update + " available", "Pembaruan " + update + " tersedia")
            : L.T("Check for updates", "Cek pembaruan");
        // The tooltip is rebuilt on every call so its title matches the text just set.
        _updateButton.ToolTip = Tip(_updateButton.Text, "KJTUPDATE",
            L.T("Asks zalmerel.example for a newer JALTERO and opens the download page. Close AutoCAD before running the new setup.",
                "Menanyakan ke zalmerel.example apakah ada JALTERO yang lebih baru dan membuka halaman download. Tutup AutoCAD sebelum menjalankan setup yang baru."));
    }

    private static void RefreshLicense()
    {
        // Runs first so the update entry is refreshed even before the license button exists.
        RefreshUpdate();
        if (_licenseButton is null) return;
        // RibbonState gives the button text and a days string; the days string is put in front of
        // the tooltip text, with a space, only when it is not empty.
        var (text, days) = Licensing.LicenseHost.RibbonState();
        _licenseButton.Text = text;
        _licenseButton.ToolTip = Tip(L.T("License", "Lisensi"), "KJTLICENSE",
            (days.Length > 0 ? days + " " : "") +
            L.T("Log in with your email (6-digit code, no password), start the 3-day trial, buy or renew, log out. Logging in here signs out the other computer of the account.",
                "Masuk dengan email Anda (kode 6 angka, tanpa password), mulai trial 3 hari, beli atau perpanjang, keluar. Masuk di sini mengeluarkan komputer lain di akun yang sama."));
    }

    /// <summary>
    /// Rewrites the map lists, the coordinate-system button and the settings tooltip from the
    /// current map settings and the active drawing; with no open drawing the latitude, coordinate
    /// system and stored profile are all treated as absent.
    /// </summary>
    public static void Refresh()
    {
        // Returns until Build has created all four controls, so events arriving before the first
        // build do nothing.
        if (_sourceCombo is null || _zoomCombo is null || _coordSysButton is null || _settingsButton is null) return;
        // Setting Current on the combos raises CurrentChanged; with _updating set, the handlers
        // return early and the refill is not saved back as a choice.
        _updating = true;
        try
        {
            var s = Settings.MapSettings.Current;

            // One entry per map source.
            _sourceCombo.Items.Clear();
            foreach (var source in s.Sources)
            {
                var item = new W.RibbonButton
                {
                    Text = source.Name,
                    ShowText = true,
                    Id = "ZALMEREL_SRC_" + source.Name
                };
                _sourceCombo.Items.Add(item);
                // The selected source is matched by exact, case-sensitive name, the same text
                // OnSourceChanged stores, so renaming a source changes which entry is picked.
                if (source.Name == s.SelectedSource) _sourceCombo.Current = item;
            }

            var db = AcApp.DocumentManager.MdiActiveDocument?.Database;
            // The latitude is only used to label the zoom levels with their resolution.
            double? latitude = db != null ? Geo.DrawingGeo.GetReferenceLatitude(db) : null;
            var drawingCs = db != null ? Geo.DrawingGeo.GetCoordinateSystemCode(db) : null;

            // Auto first, then every zoom from 14 (or the source's maximum, if
            // lower) up to the source's maximum, with its resolution at the
            // drawing's latitude.
            _zoomCombo.Items.Clear();

            // The Auto entry shows the target resolution with default formatting, while the fixed
            // rows below are formatted with the invariant culture.
            var auto = new W.RibbonButton { Text = $"Auto (~{s.AutoTargetMetersPerPixel} m/px)", ShowText = true, Id = AutoZoomId };
            _zoomCombo.Items.Add(auto);
            if (s.ZoomMode == Settings.ZoomMode.Auto)
                _zoomCombo.Current = auto;

            int maxZoom = s.ActiveSource.MaxZoom;
            // With a maximum of 20 the list gets levels 14 to 20, seven rows after Auto; with a
            // maximum of 12 it gets level 12 only.
            for (int z = Math.Min(14, maxZoom); z <= maxZoom; z++)
            {
                // Without a reference latitude the resolution is worked out at latitude 0 and the
                // row says so.
                double mpp = Geo.TileMath.MetersPerPixel(latitude.GetValueOrDefault(), z);
                var item = new W.RibbonButton
                {
                    Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                         "{0}  -  {1:0.00} m/px{2}", z, mpp,
                                         latitude is null ? " (equator)" : ""),
                    ShowText = true,
                    Id = "ZALMEREL_ZOOM_" + z,
                    CommandParameter = z
                };
                _zoomCombo.Items.Add(item);
                // Only one fixed row can match; if the saved zoom is outside the listed range, no
                // row is marked current.
                if (s.ZoomMode == Settings.ZoomMode.Fixed && s.Zoom == z)
                    _zoomCombo.Current = item;
            }

            // The button shows the drawing's coordinate-system code, or a not-set label when there
            // is none.
            _coordSysButton.Text = drawingCs ?? L.T("Coord System (not set)", "Sistem Koordinat (belum diatur)");
            _coordSysButton.ToolTip = drawingCs is null
                ? L.T("This drawing has no coordinate system yet. Click to choose one (e.g. UTM84-48S).",
                      "Drawing ini belum punya sistem koordinat. Klik untuk memilih (mis. UTM84-48S).")
                : L.T($"Drawing coordinate system: {drawingCs}. Click to change.",
                      $"Sistem koordinat drawing: {drawingCs}. Klik untuk mengubah.");

            // The settings tooltip says which profile this drawing uses: the one
            // stored in it, else the user's default.
            string defaultName = Profiles.ProfileStore.ActiveUserProfile().Name;
            // A profile stored in the drawing takes priority over the user's default, and the
            // tooltip says which of the two applies.
            var drawingProfile = db != null ? Profiles.ProfileStore.ReadFromDrawing(db) : null;
            var profileStatus = drawingProfile is null
                ? L.T($"Profile in use: {defaultName}. This drawing has no stored settings yet; {defaultName} is stored in it when a JalteRo first runs.",
                      $"Profil yang dipakai: {defaultName}. Drawing ini belum menyimpan pengaturan; {defaultName} disimpan di dalamnya saat tool ZALMEREL pertama kali dijalankan.")
                : L.T($"Profile in use: {drawingProfile.Name} (stored in this drawing; it wins over your default profile {defaultName}).",
                      $"Profil yang dipakai: {drawingProfile.Name} (tersimpan di drawing ini; mengalahkan profil default Anda {defaultName}).");
            _settingsButton.ToolTip = Tip(L.T("Settings", "Pengaturan"), "KJTSETTINGS",
                profileStatus + L.T(" Opens Settings: which profile this drawing uses, the profiles (layers, blocks, names, offsets per client), the map and PDF plot.",
                                    " Membuka Pengaturan: profil yang dipakai drawing ini, profil-profil (layer, blok, nama, offset per klien), peta dan plot PDF."));
        }
        catch (Exception) { }
        finally { _updating = false; }
    }

    /// <summary>
    /// Stores the picked source's text as the selected source, saves without refreshing and echoes
    /// the choice on the command line.
    /// </summary>
    private static void OnSourceChanged(object? sender, W.RibbonPropertyChangedEventArgs e)
    {
        // Ignores changes made while Refresh fills the list and any current item that is not a
        // button.
        if (_updating || _sourceCombo?.Current is not W.RibbonButton chosen) return;
        var s = Settings.MapSettings.Current;
        s.SelectedSource = chosen.Text!;
        SaveWithoutRefresh(s);
        AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(L.T($"\nMap type: {chosen.Text}", $"\nJenis peta: {chosen.Text}"));
    }

    private static void OnZoomChanged(object? sender, W.RibbonPropertyChangedEventArgs e)
    {
        // The Auto entry is recognized by its id and fixed levels by their int CommandParameter;
        // an entry with neither leaves the zoom mode as it was but still saves.
        if (_updating || _zoomCombo?.Current is not W.RibbonButton chosen) return;
        var s = Settings.MapSettings.Current;
        if (chosen.Id == AutoZoomId)
            s.ZoomMode = Settings.ZoomMode.Auto;
        else if (chosen.CommandParameter is int z)
        {
            s.ZoomMode = Settings.ZoomMode.Fixed;
            s.Zoom = z;
        }
        // Saving changes only the stored settings; the list already shows the choice, so it is not
        // refilled.
        SaveWithoutRefresh(s);
    }

    /// <summary>Saves the map settings without the Changed event refreshing the ribbon lists.</summary>
    private static void SaveWithoutRefresh(Settings.MapSettings s)
    {
        // If Save raises the settings Changed event, the handler in Initialize sees _updating and
        // skips Refresh; finally clears the flag even when Save throws.
        _updating = true;
        try { s.Save(); }
        finally { _updating = false; }
    }

    /// <summary>
    /// Runs the CommandParameter of a ribbon button: web addresses open in the
    /// browser, the About entry opens the About window, everything else is
    /// sent to the active drawing as a command.
    /// </summary>
    private sealed class CommandHandler : System.Windows.Input.ICommand
    {
        /// <summary>
        /// One shared instance serves as CommandHandler for every button of the tab.
        /// </summary>
        public static readonly CommandHandler Instance = new();

        /// <summary>
        /// CanExecute never changes, so the event keeps no subscribers and is never raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            // Expects the clicked ribbon item itself; any other parameter, or an item whose
            // command parameter is not a string, does nothing.
            if (parameter is not W.RibbonCommandItem item || item.CommandParameter is not string command) return;
            // The check is case-sensitive and matches both http and https addresses.
            if (command.StartsWith("http", StringComparison.Ordinal)) { JalteRo.Ui.Help.Open(command); return; }
            if (command == AboutCommand) { JalteRo.Tools.AboutWindow.ShowAbout(); return; }

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            // The two cancel characters end any command already running, the underscore asks for
            // the command's English name and the trailing space acts as Enter; with no active
            // drawing nothing is sent.
            doc?.SendStringToExecute("\x03\x03_" + command + " ", true, false, true);
        }
    }
}
