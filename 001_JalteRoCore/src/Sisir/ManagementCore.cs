/*
 * Builds a workbook model of fibre core allocation for a set of FDTs and their feeders. Build
 * takes each FDT–feeder pair in turn. It writes the Alokasi Port sheet first, which returns the
 * row of every FAT, and then the main management sheet, whose FAT ID cells are formulas pointing
 * back at those rows. Last it appends one MAINCORE CABLE sheet, drawn only for the feeder of the
 * first pair. The public helpers turn a splitter number into feeder core, OTB port, PON port and
 * patch-panel positions, and every sheet writer calls them so the numbering matches across sheets.
 * Sheet names are cleaned, cut to 31 characters and made unique through one shared set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Polyfills;

namespace JalteRo.Core.Sisir {
    /// <summary>
    /// Generator Alokasi Port + sheet manajemen core per FDT, ditambah
    /// sheet MAINCORE CABLE per feeder.
    /// </summary>
    public static class ManagementCore {
        // 1-based column indexes.
        private const int CSubrack   = 1;
        private const int CSlot      = 2;
        private const int CPon       = 3;
        private const int COtb       = 4;
        private const int CFeeder    = 5;     // "U01-02-K"
        private const int CFTube     = 6;     // Tube (Inner Layer)
        private const int CFCore     = 7;     // Core (Inner Layer)
        private const int CJb        = 8;     // Joint Box
        private const int CBranch    = 9;     // Branching Cable
        private const int CBTube     = 10;    // Branch Tube
        private const int CBCore     = 11;    // Branch Core
        private const int CPpIn      = 12;    // Patch Panel In
        private const int CPpInPort  = 13;
        private const int CSplitter  = 14;
        private const int COut       = 15;    // Out
        private const int CPpOut     = 16;    // Patch Panel Out
        private const int CPpOutPort = 17;
        private const int CDesc      = 18;
        private const int CStSplit   = 19;
        private const int CStPp      = 20;
        private const int CDist      = 21;    // Distribution (S)
        private const int CDTube     = 22;    // Tube
        private const int CDCore     = 23;    // Core
        /// <summary>
        /// Columns 24 to 27 and 32 to 36 have no constant here; Header gives them titles and
        /// FillBorders only gives them blank body cells.
        /// </summary>
        private const int CLat       = 28;
        private const int CLon       = 29;
        private const int CFatId     = 30;
        private const int CPort      = 31;
        private const int CRemarks   = 37;

        /// <summary>
        /// First data row of the main sheet, right below the four header rows 8 to 11 that Header
        /// draws.
        /// </summary>
        public  const int FirstRow = 12;
        public  const int PortsPerCore = 8;
        /// <summary>Tube feeder memuat 12 core per tube.</summary>
        private const int CoresPerFeederTube = 12;
        /// <summary>
        /// On MAINCORE CABLE, group k covers columns 8+12k to 19+12k, so the fourth group ends at
        /// column 55, the width the header grid and FillBorders use there.
        /// </summary>
        private const int GroupCols  = 12;    // kolom per kelompok closure
        private const int FirstGroupCol = 8;  // kolom awal kelompok closure
        private const int Groups = 4;

        /// <summary>Bangun workbook: per FDT sheet pasangan Alokasi Port + main,
        /// final MAINCORE CABLE sheet.</summary>
        public static XlBook Build(IEnumerable<(SisirFdt fdt, FeederInfo f)> fdts,
                                   SisirRules rules, int year) {
            // Each pair yields two sheets, so the workbook holds twice as many sheets as there are
            // pairs, plus MAINCORE CABLE when the list is not empty.
            var book = new XlBook();
            var all = fdts.ToList();
            // The summary sheet name is reserved up front so no per-FDT sheet can take it; case is
            // ignored when names are compared.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "MAINCORE CABLE" };
            foreach (var it in all) {
                var fdt = it.fdt;      var f = it.f;
                // The Alokasi name is fixed before the main sheet is written because WriteMain
                // puts it into its cross-sheet formulas.
                var allocName = UniqueSheetName(SheetName("Alokasi Port " + fdt.Id), usedNames);
                var alloc   = new XlSheet { Name = allocName };
                var sheet   = new XlSheet { Name = UniqueSheetName(SheetName(f.Feeder + "-" + fdt.Id), usedNames) };
                // The returned map sends each FAT to the top row of its two-row block on the
                // Alokasi sheet.
                var allocRows = WriteAlokasi(alloc, fdt, f, rules);
                WriteMain(sheet, allocName, allocRows, fdt, f, rules, year);
                // The main sheet is added ahead of its Alokasi sheet, so each pair shows up in
                // that order.
                book.Sheets.Add(sheet);
                book.Sheets.Add(alloc);
            }
            // MainCoreCable reads list[0], so it is only called when there is at least one pair.
            if (all.Count > 0) book.Sheets.Add(MainCoreCable(all, rules));
            return book;
        }

        private static string UniqueSheetName(string name, HashSet<string> used) {
            var n = name;
            // HashSet.Add returns false on a clash, and then suffixes ~2, ~3 and so on are tried;
            // a 31-character name is cut to 29 characters before "~2" is added, so it stays at 31.
            for (int i = 2; !used.Add(n); i++) {
                var suffix = "~" + i.ToString(CultureInfo.InvariantCulture);
                n = name.Substring(0, Math.Min(name.Length, 31 - suffix.Length)) + suffix;
            }
            return n;
        }

        /// <summary>PIPE-title id: "MOflP.SXGE.D29" → "MOflP-SXGE";
        /// SISIR: "KTM.PPI.SSR.00.D14" → "PPI".</summary>
        public static string PopFromFdt(string fdtId)
            => IdParser.IsMtiFdtId(fdtId)
                ? string.Join("-", IdParser.MtiSplit(fdtId).Take(2))
                : (fdtId.Split('.') is string[] p && p.Length >= 3 ? p[1] : "");

        /// <summary>"OTB01-{POP}-{cores}-SC-{feeder}"</summary>
        public static string OtbPanel(FeederInfo f)
            => $"OTB01-{f.PopCode}-{f.FeederCores}-SC-{f.Feeder}";
        /// <summary>
        /// The port number is padded to three digits, for example 7 becomes "-007"; values above
        /// 999 simply get more digits.
        /// </summary>
        public static string OtbPort(FeederInfo f, int n)
            => $"{OtbPanel(f)}-{n:000}";
        public static string FeederCable(FeederInfo f)
            => $"{f.PopCode}-{f.Feeder}-{f.FeederCores}";
        /// <summary>
        /// The joint box text is trimmed so spaces around it in the input do not end up inside the
        /// name.
        /// </summary>
        public static string JointBoxName(FeederInfo f)
            => $"{f.PopCode}-{f.Feeder}-{f.JointBox.Trim()}-{f.FeederCores}";
        public static string BranchCable(FeederInfo f) => f.SubFeederName;
        public static string DistCable(SisirFdt fdt, SisirCable c)
            => $"{fdt.Id}-{c.Cores}-{c.Name}";

        /// <summary>Feeder core untuk splitter N: OtbStart + N - 1.</summary>
        public static int FeederCore(FeederInfo f, int splitter) => f.OtbStart + splitter - 1;
        /// <summary>
        /// The sub-feeder side counts from 1 with the splitter number, while CoreText puts the
        /// offset feeder core on the feeder side; with OtbStart 25 and k 3 the two halves end in
        /// "-027" and "-003".
        /// </summary>
        public static string SubFeederCore(FeederInfo f, int k) => $"{f.SubFeederName}-{k:000}";
        /// <summary>Teks core: "{FEEDER_CABLE}-{FFF}\n<>\n{SFN}-{SSS}".</summary>
        public static string CoreText(FeederInfo f, int k)
            => $"{FeederCable(f)}-{FeederCore(f, k):000}\n<>\n{SubFeederCore(f, k)}";

        /// <summary>"D6" / "[ID-...Kalimantan Timur-PPI-SSR.01.D6]" → "FDT 6"
        /// (ringkasan pada sheet MAINCORE CABLE).</summary>
        public static string FdtLabel(string fdtId) {
            // The match is the digits after a final D, ignoring case and trailing whitespace, so
            // "…D06" gives "FDT 6"; with no match the id is returned unchanged.
            var m = Regex.Match(fdtId, @"D(\d+)\s*$", RegexOptions.IgnoreCase);
            return m.Success
                ? $"FDT {int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)}"
                : fdtId;
        }

        /// <summary>PON port = base port + (N-1). "1/1/0"+42 → 1/3/9.</summary>
        public static string PonPort(FeederInfo f, int splitter) {
            // PonStart is read as subrack/slot/port; with only two parts the subrack becomes 0,
            // and with one part it also becomes the port while the slot defaults to 1.
            var p = (f.PonStart ?? "").Split('/');
            int sr = p.Length == 3 ? IdParser.Atoi(p[0]) : 0;
            int sl = p.Length >= 2 ? IdParser.Atoi(p[p.Length - 2]) : 1;
            int po = p.Length >= 1 ? IdParser.Atoi(p[p.Length - 1]) : 0;
            // The offset wraps into later slots at 16 ports each: base "1/1/0" with splitter 42
            // gives port 41, then slot 1+2=3 and port 41%16=9, so "1/3/9".
            po += splitter - 1;
            sl += po / 16;      // 16 port per slot
            po %= 16;
            return $"{sr}/{sl}/{po}";
        }

        /// <summary>Slot dari PON port ("0/13/0" → 13); 0 bila tak bisa diparse.</summary>
        private static int SlotOf(string pon) {
            var p = pon.Split('/');
            // Only three-part values count; anything else gives 0.
            return p is { Length: 3 } ? IdParser.Atoi(p[1]) : 0;
        }

        /// <summary>Patch Panel In = "PP-Txx" + nomor port (12 port per tray).</summary>
        public static (string tray, int port) PatchIn(int splitter)
            => ($"PP-T{(splitter - 1) / 12 + 1:00}", (splitter - 1) % 12 + 1);

        /// <summary>Patch Panel Out = "PP-Txx" + nomor port. Output disusun
        /// berurutan per tray memakai seluruh 12 port per tray (tray =
        /// 3 + (idx / 12); port = idx % 12 + 1) — bukan per-blok output.</summary>
        public static (string tray, int port) PatchOut(int splitter, int output, int outputs) {
            // Outputs are numbered without gaps across splitters; with 8 outputs, splitter 2
            // output 3 gives idx 10 → "PP-T03" port 11, and splitter 3 output 1 gives idx 16 →
            // "PP-T04" port 5.
            int idx = (splitter - 1) * outputs + output - 1;
            return ($"PP-T{3 + idx / 12:00}", idx % 12 + 1);
        }

        // ── sheet per FDT (Alokasi Port + main) ──────────────
        private static Dictionary<SisirFat, int> WriteAlokasi(XlSheet s, SisirFdt fdt,
                                                              FeederInfo f, SisirRules r) {
            // template "Alokasi Port": kolom A-I; FAT kosong = "IDLE" + "splitter output free"
            string[] cols  = { "OLT CODE", "PORT OLT", "OTB01 ID", "PORT OTB",
                        "Core Feeder", "FAT ID", "Remark", "LABEL PORT OTB", "LABEL PORT OLT" };
            // Widths for columns A to I, in the same order as cols.
            var widths = new[] { 33.8, 15.8, 27.2, 31.8, 25d, 31.5, 22.5, 21.2, 14.5 };
            for (int c = 0; c < cols.Length; c++) {
                // The first seven headings share one style and the two label columns use another;
                // row 3 gets a styled blank cell, and the merge joins it with row 2.
                s.Set(2, c+1, cols[c], c<7? XlStyle.Header2 : XlStyle.HeaderBrown);
                s.Set(3, c+1, null, c<7? XlStyle.Header2 : XlStyle.HeaderBrown);
                s.Merge(2, c+1, 3, c+1);
                s.Widths[c+1] = widths[c];
            }
            // WriteMain uses this map to point its FAT ID cells at column F of these rows.
            var allocRows = new Dictionary<SisirFat, int>();  // FAT → baris alokasi
            int row = 4;
            // One block per splitter, in ascending order; each block is 2×FatsPerSplitter rows
            // tall, so with 4 FATs per splitter the first block covers rows 4 to 11.
            foreach (var g in fdt.Fats.GroupBy(x => x.Splitter).OrderBy(x => x.Key)) {
                int n = g.Key, otb = ManagementCore.FeederCore(f, n);
                int r0 = row;
                int perSplitter   = r.FatsPerSplitter;
                var pon           = PonPort(f, n);
                // Olt code, PON port, OTB panel, OTB port and core text are written only on the
                // block's top row and merged down later.
                object?[] first = { f.OltCode, pon, OtbPanel(f), OtbPort(f, otb),
                              CoreText(f, n) };
                for (int c = 0; c < first.Length; c++) s.Set(r0, c+1, first[c], XlStyle.Body);
                s.Set(r0, 8, $"OTB01-{otb:000}-{f.Feeder}", XlStyle.Body);       // LABEL PORT OTB
                // The label is built in the sheet by a formula that joins OLT CODE and PORT OLT
                // with a space, so it follows any later edit to A or B.
                s.Formula(r0, 9, $"A{r0}&\" \"&B{r0}", XlStyle.Body);  // LABEL PORT OLT
                // FATs are ordered by port; only the first FatsPerSplitter of them get a slot, and
                // the slots left over are marked IDLE.
                var ports = g.OrderBy(x => x.Port).ToList();
                for (int o = 0; o < perSplitter; o++) {
                    int r1 = r0 + 2 * o;          // blok 2 baris per FAT
                    if (o < ports.Count) {
                        s.Set(r1, 6, ports[o].Id, XlStyle.Body);               // FAT ID
                        // The FAT's top row is recorded here; column F of that row is what the
                        // main sheet's formula reads.
                        allocRows[ports[o]] = r1;
                    } else {
                        s.Set(r1, 6, "IDLE", XlStyle.Idle);                    // FAT ID
                        s.Set(r1, 7, "splitter output free", XlStyle.Idle);    // Remark
                    }
                    s.Merge(r1, 6, r1 + 1, 6);
                    s.Merge(r1, 7, r1 + 1, 7);
                }
                // Every column except FAT ID and Remark is merged over the whole block, because
                // those two are merged per FAT.
                foreach (var col in new[] { 1, 2, 3, 4, 5, 8, 9 })
                    s.Merge(r0, col, r0 + 2*perSplitter - 1, col);
                // Cells not yet written get a blank body style so the grid is drawn in full; cells
                // that already hold values are left alone.
                for (int rr = r0; rr < r0 + 2*perSplitter; rr++)
                    for (int c = 1; c <= 9; c++)
                        if (!s.Cells.Any(x => x.Row == rr && x.Col == c))
                            s.Set(rr, c, null, XlStyle.Body);
                // The next splitter block starts right after this one.
                row = r0 + 2*perSplitter;
            }
            // cadangan feeder
            int chainN = FeederChain.Splitters(fdt);

            // Each spare feeder core takes a four-row block with feeder numbers after the chain;
            // with 4 splitters, spares k=0 and k=1 use n=5 and n=6 for their feeder core and OTB
            // port.
            for (int k = 0; k < r.SpareFeederCores.Count; k++) {
                int n = chainN + k + 1, r0 = row;
                for (int rr = r0; rr < r0 + 4; rr++)
                    for (int c = 1; c <= 9; c++)  {
                        // Cells that are filled below (top-row columns 1, 4 and 5, and Remark on
                        // even offsets) are skipped here; all others get blank spare-style cells.
                        bool keep = rr == r0 && c is 1 or 4 or 5;
                        if (!keep && !(c == 7 && (rr-r0)%2==0)) s.Set(rr, c, null, XlStyle.Spare);
                    }
                s.Set(r0, 1, f.OltCode, XlStyle.Spare);
                s.Set(r0, 4, OtbPort(f, ManagementCore.FeederCore(f, n)), XlStyle.Spare);
                s.Set(r0, 5, CoreText(f, n), XlStyle.Spare);  // Core Feeder
                // The spare text is written twice, once for each two-row half, and the FAT ID and
                // Remark columns are merged per half to match the FAT layout above.
                for (int o = 0; o < 2; o++) { s.Set(r0+2*o, 7, r.SpareFeederCores[k], XlStyle.Spare);
                    s.Merge(r0+2*o, 6, r0+2*o+1, 6); s.Merge(r0+2*o, 7, r0+2*o+1, 7); }
                foreach (var c in new[]{1,2,3,4,5,8,9}) s.Merge(r0, c, r0+3, c);
                row = r0 + 4;
            }
            return allocRows;
        }

        private static void WriteMain(XlSheet s, string allocName,
                                      Dictionary<SisirFat, int> allocRows,
                                      SisirFdt fdt, FeederInfo f, SisirRules r, int year) {
            Header(s, fdt, f, year);       // Row 1-11 + header grup
            int outputs = r.SplitterOutputs;
            int perSplitter = r.FatsPerSplitter; 
            // cur moves down one row for every written line; r0 keeps the splitter's first row so
            // the splitter-wide columns can be merged afterwards.
            int cur = FirstRow;
            // FAT → kabel distribusi
            var cableOf = fdt.Cables.SelectMany(
                c => c.Fats.Select(x => (x, c))).ToDictionary(t => t.x, t => t.c);
            foreach (var g in fdt.Fats.GroupBy(x => x.Splitter).OrderBy(x => x.Key)) {
                int n = g.Key, otb = FeederCore(f, n);
                int r0 = cur;
                string pon = PonPort(f, n);
                var ports = g.OrderBy(x => x.Port).ToList();
                // Every splitter gets FatsPerSplitter FAT slots, whether or not a FAT is assigned
                // to each one.
                for (int o = 0; o < perSplitter; o++) {
                    var fat = o < ports.Count ? ports[o] : null;
                    int r1 = cur;
                    // An empty slot only takes FatOutputs single rows; a FAT takes CoresPerFat
                    // cores, and cores past FatOutputs are spare cores for that FAT.
                    int outs = fat is null ? r.FatOutputs : r.CoresPerFat;
                    for (int k = 0; k < outs; k++) {
                        bool used = k < r.FatOutputs;
                        // The output number counts across FAT slots: with FatOutputs 1, slot o=2
                        // uses output 3.
                        int output = o * r.FatOutputs + k + 1;                 // Out
                        // A used output of a real FAT takes eight rows, one for each FAT port;
                        // spare cores and empty slots take one row each.
                        int rows = fat is not null && used ? 8 : 1;
                        for (int port = 1; port <= rows; port++) {
                            // Feeder, joint box and patch panel columns are filled only for used
                            // outputs, so spare FAT cores leave those columns blank.
                            if (used) FeederColumns(s, cur, f, otb, n, output, outputs, r);
                            if (fat is not null) {
                                // The lookup throws KeyNotFoundException when the FAT is in no
                                // cable of fdt.Cables, and building cableOf throws when a FAT is
                                // listed under two cables.
                                var c = cableOf[fat];
                                if (used) {
                                    s.Set(cur, CStSplit, "USED", XlStyle.Body);
                                    s.Set(cur, CStPp, "USED", XlStyle.Body);
                                    s.Set(cur, CPort, port, XlStyle.Body);      // Port FAT
                                } else {
                                    s.Set(cur, CStSplit, "IDLE", XlStyle.Idle);
                                    s.Set(cur, CStPp, "IDLE", XlStyle.Idle);
                                    s.Set(cur, CRemarks, "core cadangan FAT", XlStyle.Body);
                                }
                                s.Set(cur, CDist, DistCable(fdt, c), XlStyle.Body);     // Distribution
                                // Tube 0 means the FAT got no distribution core, so tube and core
                                // stay empty and the remark explains why; otherwise the core is
                                // CoreA plus the output offset k.
                                s.Set(cur, CDTube, fat.Tube > 0 ? fat.Tube : (object?)null, XlStyle.Body);
                                s.Set(cur, CDCore, fat.Tube > 0 ? fat.CoreA + k : (object?)null, XlStyle.Body);
                                if (fat.Tube == 0)
                                     s.Set(cur, CRemarks, "no core left in the cable", XlStyle.Body);
                            } else {
                                s.Set(cur, CStSplit, "IDLE", XlStyle.Idle);
                                s.Set(cur, CStPp, "IDLE", XlStyle.Idle);
                                s.Set(cur, CFatId, "IDLE", XlStyle.Idle);
                            }
                            cur++;
                        }
                    }
                    if (fat is not null) {
                        // Coordinates are rounded to six decimals and left empty when the FAT has
                        // no LonLat; they are written only on the FAT's first row.
                        s.Set(r1, CLat, fat.LonLat is {} l ? Math.Round(l.Lat, 6) : (object?)null, XlStyle.Body);
                        s.Set(r1, CLon, fat.LonLat is {} l2 ? Math.Round(l2.Lon, 6) : (object?)null, XlStyle.Body);
                        // When the FAT has a row on the Alokasi sheet, the cell is a formula that
                        // reads the ID from there; otherwise the id is written as plain text.
                        if (allocRows.TryGetValue(fat, out int ar))
                            s.Formula(r1, CFatId, $"'{allocName}'!F{ar}", XlStyle.Body);
                        else s.Set(r1, CFatId, fat.Id, XlStyle.Body);                         
                        // These three columns are merged over every row the FAT used, from r1 to
                        // the row before cur.
                        foreach (var col in new[]{CLat, CLon, CFatId })
                            s.Merge(r1, col, cur - 1, col);
                    }
                }

                // Slot, PON, OTB and splitter name are written once on the splitter's first row
                // and merged down over all of its rows.
                s.Set(r0, CSlot, SlotOf(pon), XlStyle.Body);                       // SLOT
                s.Set(r0, CPon, pon, XlStyle.Body);                               // PON PORT
                s.Set(r0, COtb, OtbPort(f, otb), XlStyle.Body);                 // OTB (N)
                s.Set(r0, CSplitter, $"Splitter L{n}", XlStyle.Body);
                // grup Frame..Splitter bergabung sepanjang membership
                foreach (var col in new[] { CSubrack, CSlot, CPon, COtb, CSplitter })
                    s.Merge(r0, col, cur - 1, col);
            }
            // ── core cadangan distribusi: fiber fisik pada tube/core distribusi yang
            // tidak dipakai FAT (tidak masuk alokasi port; status IDLE) ──
            var spare = new List<(SisirCable c, int tube, int coreNo)>();
            // A distribution core counts as used when a FAT with a tube holds it as CoreA or
            // CoreB; every other tube/core pair in the cable's Tubes(r)×CoresPerTube grid becomes
            // a spare row.
            foreach (var c in fdt.Cables) {
                var used = c.Fats.Where(x=>x.Tube>0)
                           .SelectMany(x=> new[]{ (x.Tube,x.CoreA),(x.Tube,x.CoreB)}).ToHashSet();
                for (int tube = 1; tube <= c.Tubes(r); tube++)
                    for (int core = 1; core <= r.CoresPerTube; core++)
                        if (!used.Contains((tube, core))) spare.Add((c, tube, core));
            }
            // One blank row is left, then a section title merged across the distribution columns,
            // then one IDLE row per spare core.
            if (spare.Count > 0) {
                cur++;
                s.Set(cur, CDist, "CORE CADANGAN DISTRIBUSI (IDLE)", XlStyle.Section);
                s.Merge(cur, CDist, cur, CDCore); cur++;
                foreach (var (c,tube,core) in spare) {
                    s.Set(cur, CStSplit, "IDLE", XlStyle.Idle);
                    s.Set(cur, CStPp,    "IDLE", XlStyle.Idle);
                    s.Set(cur, CDist,    DistCable(fdt, c), XlStyle.Body);
                    s.Set(cur, CDTube,   tube, XlStyle.Body);
                    s.Set(cur, CDCore,   core, XlStyle.Body);
                    s.Set(cur, CFatId,   "IDLE", XlStyle.Idle);
                    s.Set(cur, CRemarks, "core cadangan distribusi", XlStyle.Body);
                    cur++;
                }
            }
            // Unwritten cells from the first data row down to the last row, columns 1 to Remarks,
            // get blank body cells.
            FillBorders(s, FirstRow, cur - 1, CRemarks);
        }

        /// <summary>Kolom feeder, joint box dan patch panel pada satu baris.</summary>
        private static void FeederColumns(XlSheet s, int row, FeederInfo f, int n,
                                          int splitter, int output, int outputs, SisirRules r) {
            // n is the feeder core number (WriteMain passes otb), split into 12-core tubes: core
            // 27 gives tube 3, core 3; the branch position comes from the splitter number and uses
            // the rules' cores per tube.
            int tube     = (n - 1) / CoresPerFeederTube + 1;
            int core     = (n - 1) % CoresPerFeederTube + 1;
            int branchTube   = (splitter - 1) / r.CoresPerTube + 1;
            int branchCore   = (splitter - 1) % r.CoresPerTube + 1;
            // kolom Core Feeder/tube (CFeeder..CFCore = 5..7)
            s.Set(row, CFeeder, FeederCable(f), XlStyle.Body);    // "U01-02-K"
            s.Set(row, CFTube, tube, XlStyle.Body);     // Tube (Inner Layer)
            s.Set(row, CFCore, core, XlStyle.Body);     // Core (Inner Layer)
            // Joint box and branch columns are filled only when the feeder has a joint box;
            // otherwise they stay empty and get only the border fill.
            if (f.HasJointBox) {
                s.Set(row, CJb, JointBoxName(f), XlStyle.Body);                           // Joint Box
                s.Set(row, CBranch, BranchCable(f), XlStyle.Body);                          // Branching Cable
                s.Set(row, CBTube, branchTube, XlStyle.Body);                                // Branch Tube
                s.Set(row, CBCore, branchCore, XlStyle.Body);                                // Branch Core
            }
                // The patch panel positions come from the splitter and output numbers, so they
                // match the MAINCORE and Alokasi numbering.
                var (trayIn, portIn)   = PatchIn(splitter);
                var (trayOut, portOut) = PatchOut(splitter, output, outputs);
                s.Set(row, CPpIn, trayIn,  XlStyle.Body);   // Patch Panel In
                s.Set(row, CPpInPort,  portIn,  XlStyle.Body);
                s.Set(row, COut, output,XlStyle.Body);
                s.Set(row, CPpOut, trayOut,XlStyle.Body);
                s.Set(row, CPpOutPort,  portOut, XlStyle.Body);
                s.Set(row, CDesc,  $"Through Splitter 1:{8}",XlStyle.Body); // Description
        }

        private static void FillBorders(XlSheet s, int top, int bottom, int lastCol) {
            // Occupied positions are captured once before the loop, so the blank fill never
            // overwrites a value that was already written.
            var used = s.Cells.Select(c => (c.Row, c.Col)).ToHashSet();
            for (int rr = top; rr <= bottom; rr++)
                for (int c = 1; c <= lastCol; c++)
                    if (!used.Contains((rr, c))) s.Set(rr, c, null, XlStyle.Body);
        }

        /// <summary>
        /// Maps each colour name to a fill colour; looking up a name not in this table, such as one
        /// returned by MancoreLayout.TubeColor, throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string,string> FibreFill =
            new(StringComparer.OrdinalIgnoreCase) { ["Blue"]="#0070C0",["Orange"]="#FFA500",
            ["Green"]="#00B050",["Brown"]="#996633",["Slate"]="#A6A6A6",["White"]="#FFFFFF",
            ["Red"]="#FF0000",["Black"]="#000000",["Yellow"]="#FFFF00",["Violet"]="#7030A0",
            ["Rose"]="#FF99CC",["Aqua"]="#00FFFF" };

        /// <summary>Sheet MAINCORE CABLE: satu baris per core feeder dengan warna
        /// tube standar; per FDT pada feeder yang sama: closure, kabel branching,
        /// panjang OLT-FDT, cluster, cadangan feeder dan label FDT.</summary>
        private static XlSheet MainCoreCable(List<(SisirFdt fdt, FeederInfo f)> list, SisirRules r) {
            // Feeder core c sits on sheet row 3+c, so core 1 is on row 4, just under the three
            // header rows.
            int Row(int core) => 3 + core;
            var s = new XlSheet { Name = "MAINCORE CABLE" };
            var first = list[0].f;

            // Row 1-3: header
            int feederCores = System.Math.Max(12 /*TraySize*/,
                System.Math.Max(1, first.FeederCores));
            // The core count is at least 12; 48 cores gives 4 tubes and the type label "48/4T".
            int tubes = System.Math.Max(1, feederCores / CoresPerFeederTube);
            // Rows 1 to 3 are first styled blank across all 55 columns, so the gaps between the
            // headings still show the header style.
            for (int rr = 1; rr <= 3; rr++)
                for (int c = 1; c <= 55; c++) s.Set(rr, c, null, XlStyle.HeaderBrown);
            // When row2 or col2 is omitted, the heading is merged only with itself, so it covers a
            // single cell.
            void HeaderCell(int row, int col, string text, int row2 = 0, int col2 = 0) {
                s.Set(row, col, text, XlStyle.HeaderBrown);
                s.Merge(row, col, row2 == 0 ? row : row2, col2 == 0 ? col : col2);
            }
            HeaderCell(1, 1, "OLT SITE", 3, 1);
            HeaderCell(1, 3, "ODF/OTB", 1, 4);
            HeaderCell(2, 2, "Main Feeder"); HeaderCell(3, 2, "Cable Type");
            HeaderCell(2, 3, "Tray No.", 3, 3);
            HeaderCell(2, 4, "Port No.", 3, 4);
            HeaderCell(2, 5, "Tube"); 
            HeaderCell(3, 5, "Number");
            HeaderCell(2, 6, "Tube"); 
            HeaderCell(3, 6, "Colour");
            HeaderCell(2, 7, "Fiber"); 
            HeaderCell(3, 7, "Core No.");
            string[] closures = { "1st Closure", "2nd Closure", "3rd Closure", "4th Closure" };
            // Each of the four closure groups gets the same twelve headings, shifted by GroupCols.
            for (int k = 0; k < Groups; k++) {
                int c0 = FirstGroupCol + k * GroupCols;
                HeaderCell(1, c0 + 6, "FDT Input Splicing & Termination Module", 1, c0 + 8);
                HeaderCell(2, c0, closures[k]); HeaderCell(3, c0, "(Distance)");
                HeaderCell(2, c0 + 1, "Sub Feeder"); 
                HeaderCell(3, c0 + 1, "Cable Type");
                HeaderCell(2, c0 + 2, "Tube"); 
                HeaderCell(3, c0 + 2, "Number");
                HeaderCell(2, c0 + 3, "Tube"); 
                HeaderCell(3, c0 + 3, "Colour");
                HeaderCell(2, c0 + 4, "Fiber"); 
                HeaderCell(3, c0 + 4, "Core No.");
                HeaderCell(2, c0 + 5, "OLT-FDT"); 
                HeaderCell(3, c0 + 5, "Length");
                string[] sub = { "Cluster Name", "FDT ID", "HP", "Tray No.", "Port No.", "Splitter Module No." };
                for (int j = 0; j < sub.Length; j++) HeaderCell(2, c0 + 6 + j, sub[j], 3, c0 + 6 + j);
            }

            // Baris per feeder core + warna tube standar (MancoreLayout.TubeColor)
            s.Set(Row(1), 1, first.OltName, XlStyle.Body);
            // The OLT name is merged down over all core rows, from core 1 to the last feeder core.
            s.Merge(Row(1), 1, Row(feederCores), 1);
            // Core cc falls in tube (cc-1)/12+1 at position (cc-1)%12+1, so core 13 is tube 2,
            // port 1.
            for (int cc = 1; cc <= feederCores; cc++) {
                int t  = (cc - 1) / CoresPerFeederTube + 1;
                var color = MancoreLayout.TubeColor(t);
                s.Set(Row(cc), 2, $"{feederCores}/{tubes}T", XlStyle.Body);     // Main Feeder Cable Type
                s.Set(Row(cc), 3, t, XlStyle.Body);                             // Tray No.
                s.Set(Row(cc), 4, (cc - 1) % CoresPerFeederTube + 1, XlStyle.Body); // Port No.
                s.Set(Row(cc), 5, t, XlStyle.Body);                             // Tube Number
                s.Fill(Row(cc), 6, color, FibreFill[color], XlStyle.Body);         // Tube Colour
                s.Set(Row(cc), 7, cc, XlStyle.Body);                            // Core No.
            }

            // per FDT pada feeder yang sama: closure & branching per core,
            // cluster pada baris splitter, cadangan feeder, label FDT.
            foreach (var (fdt, f) in list.Where(x => x.f.Feeder == first.Feeder
                                                  && x.f.FeederCores == first.FeederCores)) {
                // Only FDTs whose feeder name and core count match the first pair are drawn,
                // because they share this one core grid.
                int splitters = FeederChain.Splitters(fdt);
                int total = splitters + r.SpareFeederCores.Count;
                // The FDT covers its splitter cores plus its spare cores from OtbStart: with
                // OtbStart 25, 4 splitters and 2 spares, that is cores 25 to 30, so rows 28 to 33.
                int row0 = Row(FeederCore(f, 1)), lastRow = Row(FeederCore(f, total));
                // An FDT with no splitters, or one whose cores go past the feeder's last core, is
                // skipped and leaves its rows blank.
                if (splitters == 0 || lastRow > Row(feederCores)) continue;
                int branchTubes = System.Math.Max(1, f.BranchCores / r.CoresPerTube);
                // An empty joint box name becomes "JC".
                string jb = f.JointBox.Trim().Length > 0 ? f.JointBox.Trim() : "JC";
                // Only the first two closure groups get branching data; groups 3 and 4 keep only
                // their headings and blank cells.
                for (int k = 0; k < 2; k++) {
                    int c0 = FirstGroupCol + k * GroupCols;
                    s.Fill(row0, c0, jb, "#5B9BD5", XlStyle.Body);
                    s.Merge(row0, c0, lastRow, c0);
                    for (int n = 1; n <= total; n++) {
                        int rr = Row(FeederCore(f, n));
                        // The branch tube depends on the position inside the FDT: with 12 cores
                        // per tube, the 13th core is tube 2 while its Core No. shows 13.
                        int tube  = (n - 1) / r.CoresPerTube + 1;
                        var color = MancoreLayout.TubeColor(tube);
                        s.Set(rr, c0 + 1, $"{f.BranchCores}/{branchTubes}T", XlStyle.Body);     // Branching Cable Type
                        s.Set(rr, c0 + 2, tube, XlStyle.Body);                           // Tube Number
                        s.Fill(rr, c0 + 3, color, FibreFill[color], XlStyle.Body);           // Tube Colour
                        s.Set(rr, c0 + 4, n, XlStyle.Body);                              // Core No.
                    }
                    // OLT-FDT Length sekali per FDT
                    s.Fill(row0, c0 + 5, f.FeederLength > 0 ? Math.Round(f.FeederLength) : (object?)null, "#FFD966", XlStyle.Body);
                    // The OLT–FDT length, rounded to a whole number, is merged over the FDT's full
                    // range.
                    s.Merge(row0, c0 + 5, lastRow, c0 + 5);
                }
                // CSplitter (14) matches the first group's Cluster Name column here, so the
                // cluster cell is merged across the six termination columns 14 to 19 for the
                // splitter rows.
                int sp = CSplitter;
                s.Set(row0, sp, f.Cluster.Length > 0 ? f.Cluster : null, XlStyle.Body);
                s.Merge(row0, sp, Row(FeederCore(f, splitters)), sp + 5);
                // Each spare core row gets its rule text merged across the same six columns.
                for (int i = 0; i < r.SpareFeederCores.Count; i++) {
                    int rr = Row(FeederCore(f, splitters + 1 + i));
                    s.Set(rr, sp, r.SpareFeederCores[i], XlStyle.Body);       // "Cadangan Feeder"
                    s.Merge(rr, sp, rr, sp + 5);
                }
                // Columns 26 and 27 are the second group's Cluster Name and FDT ID columns; the
                // FDT label sits in 27, merged over the FDT's rows.
                int e0 = 26; // per-FDT
                s.Merge(row0, e0, lastRow, e0); s.Set(row0, e0 + 1, FdtLabel(fdt.Id), XlStyle.Body); 
                s.Merge(row0, e0 + 1, lastRow, e0 + 1);
            }
            // Empty cells in the core rows, across all 55 columns, get blank body cells so the
            // grid is complete.
            FillBorders(s, 4, Row(feederCores), 55);
            // Lebar kolom 55: A lebar, B sedang; sisanya standar
            s.Widths[1] = 24; s.Widths[2] = 10;
            // Column 6 (tube colour) is a bit wider than the other narrow number columns.
            for (int c = 3; c <= 7; c++) s.Widths[c] = c == 6 ? 9 : 6.5;
            for (int k = 0; k < Groups; k++) {
                int c0 = FirstGroupCol + k * GroupCols;
                // One width for each of the twelve group columns, repeated for each of the four
                // groups.
                var widths = new double[] { 26, 10, 7, 9, 6.5, 9, 14, 12, 6, 6, 6, 9 };
                for (int j = 0; j < GroupCols; j++) s.Widths[c0 + j] = widths[j];
            }
            return s;
        }

        /// <summary>Nama sheet Excel: karakter terlarang → '-', maksimal 31 karakter.</summary>
        public static string SheetName(string name) {
            // Excel forbids these characters in sheet names and caps names at 31 characters;
            // cutting them short can make two names equal, so Build makes each name unique within
            // the workbook.
            var clean = new string(name.Select(c => Polyfills.Polyfill.Contains("[]:*?/\\", c) ? '-' : c).ToArray());
            // Names longer than 31 characters are simply cut, which can make two names equal;
            // Build's UniqueSheetName resolves such clashes.
            return clean.Length <= 31 ? clean : clean.Substring(0, 31);
        }

        /// <summary>
        /// Draws the title, the feeder info block and the four header rows 8 to 11 of the main
        /// sheet; WriteMain calls it first, so the data starting at FirstRow falls under these
        /// headings.
        /// </summary>
        private static void Header(XlSheet s, SisirFdt fdt, FeederInfo f, int year) {
            // Row 1: judul; Row 3-6: info feeder
            s.Set(1, 4, $"MANAGEMENT CORE - FTTH {year} {f.City}".Trim(), XlStyle.Title);
            // Each label/value pair is one row, starting at row 3, with labels in column D and
            // values in column E.
            var rowsHdr = new[] { ("FEEDER", $"{f.Feeder} ({f.FeederCores})"), ("POP", f.OltName),
                              ("Cluster", f.Cluster), ("FDT", fdt.Id) };
            for (int i = 0; i < rowsHdr.Length; i++) {
                s.Set(3+i, 4, rowsHdr[i].Item1, XlStyle.Label);
                s.Set(3+i, 5, rowsHdr[i].Item2, XlStyle.Label);
            }
            // Header grup

            void HeaderCell(int row, int col, string text, 
                     int row2 = 0, int col2 = 0) {
                s.Set(row, col, text, XlStyle.Header);
                s.Merge(row, col, row2==0? row:row2, col2==0? col:col2);
            }
            // Row 8 holds the top groups, row 9 their subgroups, and rows 10 to 11 the leaf
            // headings, which are merged down where they have no further split.
            HeaderCell(8, 3, "POP", 8, 11);
            HeaderCell(8, 12, "FDT (D)", 8, 27); HeaderCell(8, CLat, "FAT (A)", 8, 36);
            HeaderCell(8, CRemarks, "Remarks", 11, CRemarks);
            HeaderCell(9, 1, "Frame / Subrack", 11, 1); HeaderCell(9, 2, "SLOT", 11, 2);
            HeaderCell(9, 3, "PON PORT", 11, 3);          HeaderCell(9, 4, "OTB (N)", 11, 4);
            HeaderCell(9, 5, "FEEDER (F)", 9, 11);
            HeaderCell(9, 12, "Patch Panel (T)", 9, 18); HeaderCell(9, 19, "Status", 9, 20);
            HeaderCell(9, 21, "DISTRIBUTION (S)", 9, 27);
            HeaderCell(9, CLat, "Coordinat", 9, CLon); HeaderCell(9, CFatId, "ID", 11, CFatId); HeaderCell(9, CPort, "Port", 11, CPort);
            HeaderCell(9, 32, "IKR", 9, 36);
            var leaves = new[] { "Main", "Tube\n(Inner Layer)", "Core\n(Inner Layer)", "Joint Box ( C )", "Branching",
                         "Tube", "Core", "Patch Panel In", "Port", "Splitter (L)",
                         "Out", "Patch Panel Out", "Port", "Description", "Splitter",
                         "Port Patch Panel", "Main", "Tube", "Core", "Joint Box ( C )", "Branching",
                         "Tube", "Core", "Latitude", "Longitude" };
            // The 25 leaf headings fill columns 5 to 29, two rows tall.
            for (int i = 0; i < leaves.Length; i++) HeaderCell(10, 5 + i, leaves[i], 11, 5 + i);
            HeaderCell( 10, 32, "Customer Coordinat", 10, 33);
            HeaderCell(11, 32, "Latitude"); HeaderCell(11, 33, "Longitude");
            HeaderCell(10, 34, "Address", 11, 34); HeaderCell(10, 35, "Customer ID", 11, 35);
            HeaderCell(10, 36, "Description", 11, 36);

            // sisa sel header baris 8-11
            var used = s.Cells.Select(c => (c.Row, c.Col)).ToHashSet();
            // Header cells left empty in rows 8 to 11 are filled with styled blanks across all
            // columns up to Remarks.
            for (int rr = 8; rr <= 11; rr++)
                for (int c = 1; c <= CRemarks; c++)
                    if (!used.Contains((rr, c))) s.Set(rr, c, null, XlStyle.Header);
            // lebar kolom
            var widths = new[] { 10.8, 6.2, 11.2, 36, 21, 7, 7, 24, 24, 6.2, 6, 13.5, 5.5, 14, 6.8,
                15.5, 5.5, 20.8, 8.2, 10, 27, 7.5, 7, 16, 16, 6.2, 6, 12, 12, 33, 7, 12, 12, 20, 14, 14, 26 };
            // The 37 widths cover columns 1 to 37, ending at the Remarks column.
            for (int c = 0; c < widths.Length; c++) s.Widths[c + 1] = widths[c];
        }
    }
}
