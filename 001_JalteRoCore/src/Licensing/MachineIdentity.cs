using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JalteRo.Core.Licensing;

/// <summary>
/// Per-computer identity from three sources: the Windows MachineGuid registry value,
/// the SMBIOS board serial and the system drive's volume serial. Only a one-way hash
/// of each is kept. Sources that are missing or junk are left empty; when all three
/// are, the machine name is used instead.
/// </summary>
public sealed class MachineIdentity
{
    /// <summary>Short fingerprint over all parts.</summary>
    public string Machine { get; }

    /// <summary>Hashes of the MachineGuid, board serial and volume serial. "" marks a source that was missing or junk.</summary>
    public IReadOnlyList<string> Parts { get; }

    /// <summary>
    /// The machine name as read; kept so the fallback identity can be traced, and never counted by
    /// SameComputer.
    /// </summary>
    public string Name { get; }

    public MachineIdentity(string machine, IReadOnlyList<string> parts, string name)
    {
        Machine = machine;
        Parts = parts;
        Name = name;
    }

    /// <summary>Builds the identity from the raw sources. Deterministic, no I/O, so it can be tested.</summary>
    public static MachineIdentity FromRaw(string machineGuid, string boardSerial, string volumeSerial, string name)
    {
        // The order guid, board, volume is fixed: SameComputer compares parts by index, so
        // reordering breaks matching against stored activations.
        string[] parts =
        {
            Hash("guid", machineGuid),
            Hash("board", boardSerial),
            Hash("volume", volumeSerial),
        };
        // Nothing trustworthy at all: tie the activation to the machine name alone.
        string basis = parts.All(p => p.Length == 0)
            ? "name:" + name.ToUpperInvariant()
            : string.Join("|", parts);
        // Only the first 16 hex digits (64 bits) of the digest form the fingerprint, upper-cased
        // so it compares the same as the case-insensitive checks.
        return new MachineIdentity(
            Sha256Hex("ZALMEREL-MACHINE|" + basis)[..16].ToUpperInvariant(),
            parts,
            name);
    }

    public static MachineIdentity ReadThisComputer() => FromRaw(
        Read(ReadMachineGuid), Read(ReadBoardSerial), Read(ReadSystemVolumeSerial),
        Read(() => System.Environment.MachineName));

    /// <summary>
    /// True when the given fingerprint matches, or when at least two of the three
    /// hashed parts are present on both sides and agree, so one replaced part
    /// (board, drive) still matches.
    /// </summary>
    public bool SameComputer(string machine, IReadOnlyList<string> parts)
    {
        if (string.Equals(machine, Machine, StringComparison.OrdinalIgnoreCase)) return true;
        // The name never counts: it is in the fallback identity only.
        int same = 0;
        // Stops at three and at the shorter list, so a stored list with fewer parts can still
        // match on what it has.
        for (int i = 0; i < 3 && i < parts.Count; i++)
        {
            // Two empty parts never agree: a source missing on both machines must not count as a
            // match.
            if (Parts[i].Length > 0 && parts[i]?.Length > 0
                && string.Equals(Parts[i], parts[i], StringComparison.OrdinalIgnoreCase)) same++;
        }
        return same >= 2;
    }

    private static string Hash(string kind, string value)
    {
        value = value?.Trim();
        // Null, blank and junk values all become "", the marker for a missing source.
        if (string.IsNullOrEmpty(value) || IsJunk(value)) return "";
        // The kind goes into the hash, so the same text from two different sources yields
        // different parts.
        return Sha256Hex("ZALMEREL-" + kind + "|" + value.ToUpperInvariant());
    }

    private static string Sha256Hex(string s)
    {
        using var sha = SHA256.Create();
        byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        var sb = new StringBuilder(b.Length * 2);
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    private static readonly string[] JunkWords =
    {
        "to be filled", "default string", "system serial", "not specified", "not applicable",
        "none", "n/a", "oem", "invalid", "base board serial", "chassis serial", "serial number",
        "123456789", "03000200-0400-0500-0006-000700080009",
    };

    internal static bool IsJunk(string value)
    {
        string v = value.Trim().ToLowerInvariant();
        // Shorter than four characters is too little to tell machines apart.
        if (v.Length < 4) return true;
        // Substring match: "oem" also rejects any serial containing those letters, e.g. "OEM1234".
        if (JunkWords.Any(w => v.Contains(w))) return true;
        var chars = v.Where(char.IsLetterOrDigit).ToList();
        // Catches placeholders such as "0000-0000" or "FFFFFFFF", where every letter or digit is
        // the same.
        return chars.Count == 0 || chars.All(c => c == chars[0]);
    }

    internal static string Read(Func<string> read)
    {
        // Any failure or null from a source becomes "", which Hash treats as missing.
        try { return read() ?? ""; }
        catch (Exception) { return ""; }
    }

    private static string ReadMachineGuid()
    {
        // The 64-bit registry view is asked for explicitly so a 32-bit process reads the same
        // value as a 64-bit one.
        using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return k?.GetValue("MachineGuid") as string;
    }

    // ---------------------------------------------------------------------
    // SMBIOS raw table, read through the firmware table provider 'RSMB'.
    // ---------------------------------------------------------------------
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

    private static string ReadBoardSerial()
    {
        const uint RSMB = 0x52534D42;
        // First call with no buffer returns the size needed; zero means the table cannot be read.
        uint size = GetSystemFirmwareTable(RSMB, 0, null, 0);
        if (size == 0) return null;
        byte[] buf = new byte[size];
        // A second size that differs (the table changed between calls) is treated as unreadable.
        return GetSystemFirmwareTable(RSMB, 0, buf, size) == size ? SmbiosSerial(buf) : null;
    }

    /// <summary>
    /// Serial from the raw SMBIOS table: the base board serial (type 2), then the
    /// system serial and the system UUID (type 1). Missing and junk values
    /// (see <see cref="IsJunk"/>) are skipped.
    /// </summary>
    internal static string SmbiosSerial(byte[] raw)
    {
        if (raw.Length < 8) return null;
        // After the 8-byte header, the int at offset 4 is the length of the structure data; end is
        // clamped so a too-large length cannot read past the buffer.
        int dataLen = BitConverter.ToInt32(raw, 4);
        int end = Math.Min(raw.Length, 8 + dataLen);

        string baseBoard = null, system = null, uuid = null;

        int p = 8;
        // Each structure needs at least its 4-byte header (type, length, handle).
        while (p + 4 <= end)
        {
            byte type = raw[p];
            byte len = raw[p + 1];
            // A length under 4 or running past the end means the table is malformed; parsing stops
            // with what was found so far.
            if (len < 4 || p + len > end) break;

            var strings = new List<string>();
            // String fields hold a 1-based index into the strings that follow the structure; 0 or
            // an index past the list gives "".
            string Str(int offset) => offset < len && raw[p + offset] is > 0 and var i && i <= strings.Count
                ? strings[i - 1] : "";
            // Unformatted section follows the formatted one, ends at two NULs.
            int s = p + len;
            // A structure without strings ends in just two NULs.
            if (s + 1 < end && raw[s] == 0 && raw[s + 1] == 0) s += 2;
            else
                while (s < end)
                {
                    int e = s;
                    while (e < end && raw[e] != 0) e++;
                    strings.Add(Encoding.ASCII.GetString(raw, s, e - s));
                    s = e + 1;
                    // A NUL straight after a string's terminator closes the string set.
                    if (s < end && raw[s] == 0) { s++; break; }
                }

            if (type == 1) // System Information: Serial +0x07, UUID +0x08
            {
                system = Str(7);
                // The UUID sits at 0x08 to 0x17, so only structures at least 0x18 long have it.
                if (len >= 0x18)
                {
                    byte[] g = new byte[16];
                    Array.Copy(raw, p + 8, g, 0, 16);
                    uuid = new Guid(g).ToString();
                }
            }
            else if (type == 2) baseBoard = Str(7); // Serial Number +0x07
            else if (type == 127) break; // End-Of-Table

            // The next structure starts right after this one's strings.
            p = s;
        }

        // Preference order: board serial, then system serial, then UUID; the first that is present
        // and not junk wins.
        foreach (string candidate in new[] { baseBoard, system, uuid })
            if (!string.IsNullOrWhiteSpace(candidate) && !IsJunk(candidate)) return candidate.Trim();

        return null;
    }

    private static string ReadSystemVolumeSerial()
    {
        string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        // Falls back to C:\ when the Windows folder has no root.
        if (string.IsNullOrEmpty(root)) root = "C:\\";
        // The volume serial as eight upper-case hex digits.
        return GetVolumeInformationW(root, null, 0, out uint serial, out _, out _, null, 0) ? serial.ToString("X8") : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string root, StringBuilder name, int nameSize,
        out uint serial, out uint maxComponent, out uint flags, StringBuilder fsName, int fsNameSize);
}

/// <summary>
/// Decides whether a newer version is available and what to tell the user, without
/// the network or any UI, so the decision can be tested.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// True when <paramref name="latest"/> is a higher version than <paramref name="installed"/>.
    /// A version that does not parse reads as "no update", which is the safe side.
    /// </summary>
    public static bool IsNewer(string latest, string installed)
        => !string.IsNullOrEmpty(latest)
           && Version.TryParse(latest, out var a) && Version.TryParse(installed, out var b)
           && a > b;

    /// <summary>
    /// Text.L.T takes the English text first and the Indonesian one second.
    /// </summary>
    public static string Announcement(string installed, string latest)
        => Text.L.T($"JALTERO {latest} is available (installed {installed}). Help > Check for updates (KJTUPDATE) opens the download page.",
                    $"JALTERO {latest} tersedia (terpasang {installed}). Bantuan > Cek pembaruan (KJTUPDATE) membuka halaman download.");

    /// <summary>
    /// True when a newer version exists that has not been announced yet.
    /// <paramref name="lastAnnounced"/> is updated in place.
    /// </summary>
    public static bool ShouldAnnounce(string installed, string latest, ref string lastAnnounced)
    {
        // Comparing with lastAnnounced announces each new version once, not at every check.
        if (!IsNewer(latest, installed) || latest == lastAnnounced) return false;
        lastAnnounced = latest;
        return true;
    }

    /// <summary>
    /// A human line for the result, and its kind. <paramref name="checkin"/> is null when
    /// the server was not asked (logged out of the portal).
    /// </summary>
    public static (UpdateKind Kind, string Message) Describe(string installed, string latest, bool loggedIn, ApiResult checkin)
    {
        // The server reports when this version is no longer supported.
        if (checkin != null && checkin.Error == "version_too_old")
            return (UpdateKind.UpdateAvailable, Text.L.T(
                $"JALTERO {installed} is no longer supported: please install the new version.",
                $"JALTERO {installed} tidak didukung lagi: silakan pasang versi baru."));

        if (IsNewer(latest, installed))
            return (UpdateKind.UpdateAvailable, Text.L.T(
                $"JALTERO {latest} is available (installed {installed}).",
                $"JALTERO {latest} tersedia (terpasang {installed})."));

        // With no server answer, only the version comparison above can report an update.
        if (!loggedIn || checkin == null)
            return (UpdateKind.NotLoggedIn, Text.L.T(
                "Log in first (KJTLICENSE) to check for updates. The latest setup is always on portal.example/download.",
                "Masuk dulu (KJTLICENSE) untuk cek pembaruan. Setup terbaru selalu ada di portal.example/download."));

        // An "ended" error still counts as up to date; any other failure is reported with the
        // server's message.
        if (!checkin.Ok && checkin.Error != "ended")
            return (UpdateKind.CouldNotCheck, Text.L.T(
                "Could not check for updates: " + checkin.Message,
                "Tidak bisa cek pembaruan: " + checkin.Message));

        return (UpdateKind.UpToDate, Text.L.T(
            $"You have the latest version ({installed}).",
            $"Anda sudah memakai versi terbaru ({installed})."));
    }
}
