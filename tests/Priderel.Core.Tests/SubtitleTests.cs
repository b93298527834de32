using Priderel.Core;

namespace Priderel.Core.Tests;

public class SubtitleTests
{
    [Fact]
    public void Timed_words_become_srt_vtt_and_text_beside_the_video_and_burn_in_reads_the_srt_back()
    {
        var media = Path.Combine(Directory.CreateTempSubdirectory().FullName, "talk.mp4");
        // "[BLANK_AUDIO]" is dropped, and the gap from 1.4 s to 3.0 s splits the words into two
        // phrases.
        TimedWord[] words = [new("Tere", 0.5, 0.8), new("tulemast.", 0.85, 1.4), new("[BLANK_AUDIO]", 1.5, 3),
            new("Alustame", 3.0, 3.6), new("kohe", 3.65, 3.9)];
        var written = Subtitles.Write(WhisperWords.Phrases(words).ToList<IReadOnlyList<TimedWord>>(), media, transcript: true);

        var (srt, vtt, txt) = Subtitles.Sidecars(media);
        Assert.Equal([srt, vtt, txt], written);
        // The SRT numbers its cues and writes commas in the times; the VTT has a header and writes
        // dots.
        Assert.Equal("1\n00:00:00,500 --> 00:00:01,400\nTere tulemast.\n\n2\n00:00:03,000 --> 00:00:03,900\nAlustame kohe\n", File.ReadAllText(srt));
        Assert.Equal("WEBVTT\n\n00:00:00.500 --> 00:00:01.400\nTere tulemast.\n\n00:00:03.000 --> 00:00:03.900\nAlustame kohe\n", File.ReadAllText(vtt));
        Assert.Equal("Tere tulemast. Alustame kohe\n", File.ReadAllText(txt));
        Assert.True(Subtitles.HasSubtitles(media));

        Assert.Equal(srt, SubtitleEmbed.SubtitleSource(media));
        var cues = SubtitleEmbed.ParseSrt(File.ReadAllText(srt));
        Assert.Equal([new(0.5, 1.4, "Tere tulemast."), new(3.0, 3.9, "Alustame kohe")], cues);
        var timeline = SubtitleEmbed.Timeline(cues, 3.5);
        // The last cue is cut to the given length, so 3.9 becomes 3.5.
        Assert.Equal(3.5, timeline[1].End);
        // 1.0 s falls in the first cue and 2.0 s falls in the gap.
        Assert.Equal([0, null], new[] { 1.0, 2.0 }.Select(t => SubtitleEmbed.CueAt(timeline, t)));
        Assert.Equal(Path.ChangeExtension(media, null) + " (subtiitritega).mp4", SubtitleEmbed.Destination(media, "(subtiitritega)"));
    }

    [Fact]
    public void Whisper_hears_only_the_spans_with_sound_and_its_words_map_back_to_source_time()
    {
        var tone = Enumerable.Range(0, 16000).Select(i => (float)Math.Sin(i * 0.2)).ToArray();
        // At 16 kHz: 1 s of tone, 3 s of silence, then 1 s of tone, 5 s in all.
        float[] samples = [.. tone, .. new float[48000], .. tone];
        var envelope = new LevelEnvelope(0.01, 16000);
        envelope.Add(samples);
        envelope.Finish();

        var spans = SpeechSpans.Plan(envelope, 5, 1.5, 0.3);
        Assert.False(spans.Identity);
        Assert.Equal(2.6, spans.Length, 6);
        // The spans are 0 to 1.3 and 3.7 to 5 (0.3 s padding, clipped at the ends): 2.6 s × 16000
        // = 41600 samples.
        Assert.Equal(41600, spans.Cut(samples, 16000).Length);
        var word = spans.ToSource(new TimedWord("kohe", 1.5, 1.6));
        // 1.5 s in the cut is 0.2 s into the second span, which is 3.7 + 0.2 = 3.9 s in the
        // source.
        Assert.Equal((3.9, 4.0), (Math.Round(word.Start, 6), Math.Round(word.End, 6)));
        // With 3.5 the 3 s silence is not cut, and the plan keeps the whole audio.
        Assert.True(SpeechSpans.Plan(envelope, 5, 3.5, 0.3).Identity);
    }
}
