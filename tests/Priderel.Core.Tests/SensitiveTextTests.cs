using Priderel.Core;

namespace Priderel.Core.Tests;

public class SensitiveTextTests
{
    /// <summary>
    /// Three OCR lines, read on a 1000 × 500 picture.
    /// </summary>
    static readonly IReadOnlyList<OcrWordBox>[] Screen =
    [
        [new("E-post:", 100, 100, 70, 20), new("mari@example.com", 180, 100, 160, 20)],
        [new("PIN", 100, 200, 40, 20), new("1234", 150, 200, 50, 20)],
        [new("Kell", 100, 300, 40, 20), new("12:30", 150, 300, 50, 20), new("2025", 210, 300, 40, 20)],
    ];

    [Fact]
    public void A_picture_gives_padded_covers_over_the_address_and_the_keyword_line_only()
    {
        var (shown, hidden) = SensitiveText.Limit(SensitiveText.Find(Screen, 1000, 500));
        Assert.Equal(0, hidden);
        // Covers are padded by 6 px on each side. For the address that gives x = 174/1000, y =
        // 94/500, w = 172/1000 and h = 32/500. The time line is not flagged.
        Assert.Equal([(SensitiveKind.Email, "mari@example.com", 0.174, 0.188, 0.172, 0.064), (SensitiveKind.Keyword, "PIN 1234", 0.094, 0.388, 0.112, 0.064)],
            shown.Select(h => (h.Kind, h.Text, Math.Round(h.X, 3), Math.Round(h.Y, 3), Math.Round(h.W, 3), Math.Round(h.H, 3))));
        // A still picture is covered from 0 to the end.
        Assert.All(shown, h => Assert.Equal((0, double.MaxValue), (h.Start, h.End)));
    }

    [Fact]
    public void A_clip_merges_sightings_in_neighbouring_instants_into_one_suggestion_widened_by_a_step()
    {
        var (instants, step) = SensitiveText.Instants(20);
        // A 20 s clip is sampled at 20 instants 1 s apart, starting at 0.25 s.
        Assert.Equal((20, 1.0, 0.25), (instants.Count, step, instants[0]));
        var seen = new[] { instants[0], instants[1], instants[10] }.SelectMany(t => SensitiveText.Find(Screen[..1], 1000, 500, t));
        var (kept, more) = SensitiveText.Merge(seen, step, 20);
        Assert.Equal(0, more);
        // The sightings at 0.25 s and 1.25 s merge, and the result is widened by one step and
        // clamped at 0, giving 0 to 2.25. The sighting at 10.25 s becomes 9.25 to 11.25.
        Assert.Equal([(0, 2.25), (9.25, 11.25)], kept.Select(h => (h.Start, h.End)));
    }
}
