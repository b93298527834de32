namespace Priderel.Core;

/// <summary>Mikrofoni järjekord ja automaatvalik kogu tarkvara jaoks ühte kohta.</summary>
public sealed record MicCandidate(
    string Id, string Name, string Transport, bool IsDefault, int Score,
    IReadOnlyList<string> Reasons, double? ProbedPeakDb = null);

public static class MicRanking
{
    /// <summary>Üldised nimed, keda otsesalvestajad sisenditeks ei loe.</summary>
    public static readonly string[] VirtualNames =
        ["zoom", "teams", "blackhole", "loopback", "soundflower", "krisp", "virtual",
         "voicemeeter", "vb-audio", "stereo mix", "stereomix"];

    // Liigi nimed on püsiväärtused.
    public const string Usb = "usb", Builtin = "builtin", Bluetooth = "bluetooth",
        Virtual = "virtual", Other = "other";

    /// <summary>Windowsi enumeraatori järgi liik: USB peab, sisseehitatu on kindel panus, BT kompromiss.</summary>
    public static string Transport(string enumerator)
    {
        // A null or padded enumerator is normalised first, so null ends up as Other.
        var e = (enumerator ?? "").Trim().ToUpperInvariant();
        if (e == "USB") return Usb;
        // The prefix match covers every enumerator name that starts with BTH.
        if (e.StartsWith("BTH", StringComparison.Ordinal)) return Bluetooth;   // BTHENUM, BTHHFENUM
        if (e is "HDAUDIO" or "INTELAUDIO" or "ACPI" or "SOUNDWIRE" or "SDW") return Builtin;
        if (e is "ROOT" or "SW" or "SWD" or "MMDEVAPI") return Virtual;
        return Other;
    }

    /// <summary>Reeglitabel skoor kogu järjekorra jaoks: OS ei pruugi sisendit vildakalt valida enne,
    /// kui USB/sisseehitatud mikrofon on tulnud.</summary>
    public static List<MicCandidate> Rank(IEnumerable<MicDeviceInfo> devices, string? outputContainer)
    {
        var cands = new List<MicCandidate>();
        foreach (var d in devices)
        {
            var t = Transport(d.Enumerator);
            int score;
            var why = new List<string>();
            switch (t)
            {
                case Usb: score = 50; why.Add("USB-mikrofon või -peakomplekt"); break;
                case Builtin: score = 40; why.Add("sisseehitatud mikrofon"); break;
                case Bluetooth: score = 30; why.Add("Bluetooth-mikrofon"); break;
                case Virtual: score = -100; why.Add("virtuaalne seade, automaatselt ei valita"); break;
                default: score = 25; why.Add("muu sisend"); break;
            }
            var nameLow = d.Name.ToLowerInvariant();
            // Only positive scores are checked, so a device already virtual by enumerator keeps
            // its own reason. Matching is by substring, so any name containing one of these words
            // is excluded.
            if (score > 0 && Array.Exists(VirtualNames, nameLow.Contains))
            {
                // The reasons are replaced, not appended, so the transport reason no longer shows.
                score = -100; why = ["virtuaalne seade (nime järgi), automaatselt ei valita"];
                t = Virtual;
            }
            if (d.IsDefault && score > 0) { score += 15; why.Add("süsteemi vaikesisend"); }
            if (t == Bluetooth && outputContainer is { Length: > 0 } oc
                && string.Equals(oc, d.Container, StringComparison.OrdinalIgnoreCase))
            {
                // Example: a default Bluetooth microphone that is also the output scores 30 + 15 -
                // 20 = 25, tying with an unknown input.
                score -= 20;
                why.Add("sama Bluetooth-seade on ka väljund: mikrofoni kasutamine viib heli kõnekvaliteedile");
            }
            cands.Add(new MicCandidate(d.Id, d.Name, t, d.IsDefault, score, why));
        }
        // Ordinal name order gives equal scores the same ranking on every machine and culture.
        return cands.OrderByDescending(c => c.Score)
                    .ThenBy(c => c.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>Automaatvalik: esimene positiivse skooriga kandidaat, kelle kohalt tuleb signaal.
    /// Ilma sondeeri funktsioonita järjekorra esimene; Bluetooth'i ei sondeerita, et mikrofoni
    /// kõnekvaliteediks ei lülitaks.</summary>
    public static (MicCandidate? Chosen, List<MicCandidate> Ranked) AutoPick(
        List<MicCandidate> ranked, Func<MicCandidate, double?>? probe)
    {
        // This works on a copy, so the caller's list keeps its original entries.
        var r = ranked.ToList();
        if (probe is null) return (r.FirstOrDefault(c => c.Score > 0), r);
        for (int i = 0; i < r.Count; i++)
        {
            if (r[i].Score <= 0) continue;
            // The first positive Bluetooth candidate reached is returned unprobed, even if lower
            // candidates could be probed.
            if (r[i].Transport == Bluetooth) return (r[i], r);   // Bluetoothi ei sondeerita
            var peak = probe(r[i]);
            // Above -90 dB counts as real signal. Null means the device did not open.
            if (peak is > -90)
            {
                r[i] = r[i] with { ProbedPeakDb = peak,
                       Reasons = [.. r[i].Reasons, $"annab signaali (tipp {Math.Round((double)peak):0} dB)"] };
                return (r[i], r);
            }
            // A failed probe costs 60 points, so only candidates above 60 stay positive. For
            // example, a default USB microphone at 50 + 15 = 65 drops to 5 and can still be picked
            // below.
            r[i] = r[i] with { ProbedPeakDb = peak, Score = r[i].Score - 60,
                               Reasons = [.. r[i].Reasons,
                                          peak is null ? "ei avanenud" : "täielik vaikus (vaigistatud või katki)"] };
        }
        // Nullist väiksemaks kukkunud signaalitu kandidaat ei ole parem kui puuduv valik.
        var alive = r.Where(c => c.Score > 0).ToList();
        return (alive.Count == 0 ? null : alive.MaxBy(c => c.Score), r);
    }

    /// <summary>Automaatvalik, välja lülitamise või nimekirjast valitud tahtega asendamisega;
    /// nimekirjast kadunud mikrofoni ei jäeta salvestajat kinni hoidma.</summary>
    public static MicCandidate? Effective(bool on, string? chosenId,
        IReadOnlyList<MicCandidate> list, MicCandidate? autoChoice)
    {
        if (!on) return null;
        if (!string.IsNullOrEmpty(chosenId))
            return list.FirstOrDefault(c => c.Id == chosenId);
        return autoChoice is not null && list.Any(c => c.Id == autoChoice.Id)
            ? autoChoice
            : list.FirstOrDefault(c => c.Score > 0);
    }

    /// <summary>Põhjus jagatakse tõlkevõtme ja sondeerimistulemuse vahel, et tõlge saaks
    /// tipuväärtuse ise sisse panna.</summary>
    public static (string Kind, string? Value) ReasonKey(string reason)
    {
        const string pre = "annab signaali (tipp ", post = " dB)";
        // The prefix and suffix must match the text built in AutoPick. For example, "annab
        // signaali (tipp -12 dB)" gives Value "-12".
        return reason.StartsWith(pre, StringComparison.Ordinal) && reason.EndsWith(post, StringComparison.Ordinal)
            ? ("annab signaali (tipp %@ dB)", reason.Substring(pre.Length, reason.Length - post.Length - pre.Length))
            : (reason, null);
    }
}
