using System.Globalization;

namespace JalteRo.Core.Ids;

/// <summary>Pembentuk StringID slack-loop.</summary>
public static class SlackNames
{
    /// <summary>Slack JC — SF.&lt;cluster&gt;.JC-&lt;cores&gt;.&lt;seq&gt;.</summary>
    public static string SfJc(string cluster, string cores, string seq) =>
        "SF." + cluster + ".JC-" + cores + "." + seq;

    /// <summary>Slack kabel — SF.&lt;cluster&gt;.&lt;kapasitas tanpa akhiran C&gt;.SLACK-&lt;seq&gt;.</summary>
    public static string SfSlack(string cluster, string capacity, string seq) =>
        "SF." + cluster + "." + capacity.TrimEnd('C', 'c') + ".SLACK-" + seq;

    /// <summary>Slack FDT: SLACK.FDT.&lt;kode cluster&gt;.A&lt;nomor FDT 2 digit&gt;.</summary>
    public static string DsFdt(string fdtId, int fdtNum) =>
        "SLACK.FDT." + IdParser.ClusterCode(fdtId) + ".A" +
        fdtNum.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>Slack FAT: SLACK.&lt;kode cluster&gt;.&lt;nomor tanpa nol depan&gt;.&lt;akhiran&gt;.
    /// Bentuk tak dikenal → SLACK.&lt;fatId&gt; apa adanya.</summary>
    public static string DsFat(string fatId)
    {
        // Splits off the last dotted part as the suffix, e.g. "X.Y.007.B" gives head "X.Y.007" and
        // suffix "B".
        var t = fatId.Trim();
        int k = t.LastIndexOf('.');
        // No dot, or a leading dot only, means the id is used as it stands.
        if (k <= 0) return "SLACK." + t;
        string head = t[..k], last = t[(k + 1)..];
        int h = head.LastIndexOf('.');
        // The numeric part is the last dotted part of head; without a dot it is empty and the id
        // falls through unchanged.
        string num = h >= 0 ? head[(h + 1)..] : "";
        // Leading zeros are dropped by round-tripping through int, e.g. "007" gives "7"; a run of
        // digits too long for int makes int.Parse throw.
        return num.Length > 0 && num.All(char.IsDigit) && last.Length > 0
            ? "SLACK." + IdParser.ClusterCode(head) + "." +
              int.Parse(num, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + "." + last
            : "SLACK." + t;
    }
}
