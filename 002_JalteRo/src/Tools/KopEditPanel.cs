using System;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

// The side panel that opens while a KOP work session is running: what the drafter does and the
// two buttons that finish it. It is a normal window, so the copy and
// paste still happen elsewhere in AutoCAD, and it follows the ZALMEREL colours and the language switch.
public partial class KopEditPanel : Window
{
    // What happens when a button is pressed: send a line to the AutoCAD command line.
    private readonly Action<string> _send;

    // For the designer only.
    public KopEditPanel() : this(KopStyleAction.New, "BLANK", _ => { }) { }

    public KopEditPanel(KopStyleAction mode, string what, Action<string> send)
    {
        // The theme goes on before InitializeComponent, so the controls pick up its colours as
        // they are built.
        Ui.UiTheme.Apply(this);
        InitializeComponent();
        // Only stored here; the window never runs AutoCAD commands itself, each button hands its
        // text to this.
        _send = send;

        TitleText.Text = mode == KopStyleAction.Edit
            ? L.T("ZALMEREL · Editing KOP", "ZALMEREL · Mengubah KOP")
            : L.T("ZALMEREL · New KOP", "ZALMEREL · KOP baru");

        // Any mode that is neither Copy nor Edit reads as a new KOP started from the given style.
        SubText.Text = mode switch
        {
            KopStyleAction.Copy => L.T("copy of " + what, "salinan " + what),
            KopStyleAction.Edit => what,
            _ => L.T("started from " + what, "dimulai dari " + what),
        };

        // What to do next: two steps for a copy, one for an edit, the longer guide for a new KOP.
        Steps.ItemsSource = mode switch
        {
            KopStyleAction.Copy => new[]
            {
                new Step(L.T("Change the sign area", "Ubah area tanda tangan"),
                         L.T("Type the names of the people who sign, or paste them from that project's older drawing. Logo and alamat are already there.",
                             "Ketik nama penanda tangan, atau tempel dari drawing lama proyek itu. Logo dan alamat sudah ada.")),
                new Step(L.T("Anything else?", "Ada lagi?"),
                         L.T("Change it the same way, or leave it.",
                             "Ubah dengan cara yang sama, atau biarkan.")),
            },
            KopStyleAction.Edit => new[]
            {
                new Step(L.T("Change what you need", "Ubah yang perlu"),
                         L.T("Edit texts in place, or delete the old part and paste the new one (Ctrl+C in the other drawing, Ctrl+V here).",
                             "Ubah teks di tempat, atau hapus bagian lama lalu tempel yang baru (Ctrl+C di drawing lain, Ctrl+V di sini)."))
            },
            _ => new[]
            {
                new Step(L.T("1  Copy from your older drawing", "1  Salin dari drawing lama"),
                         L.T("Open a drawing that has your KOP, select the logo, the alamat (company name + address) and the sign names, press Ctrl+C.",
                             "Buka drawing yang punya KOP Anda, pilih logo, alamat (nama + alamat perusahaan) dan nama tanda tangan, tekan Ctrl+C.")),
                new Step(L.T("2  Paste here", "2  Tempel di sini"),
                         L.T("Come back to this drawing, Ctrl+V, and put the logo + alamat in the company box and the names in the sign boxes.",
                             "Kembali ke drawing ini, Ctrl+V, letakkan logo + alamat di kotak perusahaan dan nama di kotak tanda tangan.")),
                new Step(L.T("Tip: exact place", "Tips: posisi tepat"),
                         L.T("Copy with Ctrl+Shift+C and pick the KOP's bottom-right corner there; paste here at the sheet's bottom-right corner (420,0).",
                             "Salin dengan Ctrl+Shift+C dan klik sudut kanan bawah KOP di sana; tempel di sini di sudut kanan bawah sheet (420,0)."))
            },
        };
        // A copy keeps the picture it came with, so only New and Edit offer a way to attach one.
        ImageButton.Visibility = mode == KopStyleAction.Copy ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The trailing space acts as Enter on the command line, so the command starts and then waits
    /// for the drafter to place the clip.
    /// </summary>
    private void OnPaste(object sender, RoutedEventArgs e) => _send("_.PASTECLIP ");
    private void OnImage(object sender, RoutedEventArgs e) => _send("_.IMAGEATTACH ");

    /// <summary>
    /// Save and close are sent in one go, each ended by a newline; closing comes second so the
    /// changes are written before the block editor leaves.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e) => _send("_.BSAVE\n_.BCLOSE\n");
    /// <summary>
    /// Cancel closes without the save command, so the block editor's own handling of unsaved
    /// changes decides what happens.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => _send("_.BCLOSE\n");

    // One step of the guide: a title and a line.
    public sealed record Step(string Title, string Text);
}
