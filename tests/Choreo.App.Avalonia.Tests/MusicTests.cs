/*
 * Builds short sine-tone WAV files and checks the Routine tab's music controls in the headless
 * window. The tests cover loading a song, following the count during playback, pause and stop,
 * seeking with the position slider, and saving the song path next to a routine. They feed file
 * paths to the pickers through TestStorage.NextPath before each click that opens a picker.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Choreo.App.Avalonia.Tests;

public class MusicTests
{
    /// <summary>Writes a mono 16-bit PCM wav of a quiet 440 Hz tone.</summary>
    private static string WriteWav(double seconds)
    {
        // 8000 samples per second keeps the files small; an 8-second tone is 64000 samples, or
        // 128000 data bytes.
        const int rate = 8000;
        var samples = (int)(rate * seconds);
        var path = Path.Combine(Path.GetTempPath(), $"cheersketch-{Guid.NewGuid():N}.wav");
        using var writer = new BinaryWriter(File.Create(path));
        // Writes the standard 44-byte RIFF/WAVE header: the RIFF size counts everything after its
        // own 8 bytes, so it is 36 header bytes plus the sample data.
        writer.Write("RIFF"u8);
        writer.Write(36 + (samples * 2));
        writer.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes: PCM format 1, one channel, the sample rate, byte rate (rate ×
        // 2 bytes), block align 2 and 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            // An amplitude of 2000 out of a 16-bit maximum of 32767 keeps the tone quiet.
            writer.Write((short)(2000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        }

        return path;
    }

    [AvaloniaFact]
    public async Task A_loaded_song_plays_pauses_and_stops_with_the_count_following_and_comes_back_with_the_routine()
    {
        var window = Ui.Open();
        var routineTab = window.Tab("Routine");
        routineTab.Click("Play");
        // With no song loaded, Play leaves the time readout at zero on both sides.
        Assert.StartsWith("0:00 / 0:00", window.Get<TextBlock>("StatusTimeText").Text);

        var wav = WriteWav(3);
        TestStorage.NextPath = wav;
        routineTab.Click("Load Music...");
        await Ui.WaitUntil(() => window.Get<TextBlock>("LoadedSongText").Text == Path.GetFileName(wav));
        Assert.StartsWith("0:00 / 0:03", window.Get<TextBlock>("StatusTimeText").Text);
        routineTab.Click("30 x 8");
        // The shown BPM matches 240 counts spread over the 3-second song: 240 / 3 × 60 = 4800.
        Assert.Equal("4800", window.Get<TextBox>("BpmBox").Text);

        routineTab.Click("Play");
        await Ui.WaitUntil(() => window.Floor().CurrentCount > 40);
        routineTab.Click("Pause");
        // The first delay lets any tick already under way land before the count is sampled, so the
        // second check sees only what happens after the pause.
        await Task.Delay(200);
        var paused = window.Floor().CurrentCount;
        await Task.Delay(300);
        Assert.Equal(paused, window.Floor().CurrentCount);
        routineTab.Click("Stop");
        Assert.Equal(0, window.Get<Slider>("MusicPosSlider").Value);

        var path = Ui.TempFile("with-song.json");
        TestStorage.NextPath = path;
        window.Click("Save As...");
        // Save As writes a sidecar next to the JSON, with the extension changed to .music.txt,
        // whose text is the full song path.
        await Ui.WaitUntil(() => File.Exists(Path.ChangeExtension(path, ".music.txt")));
        Assert.Equal(wav, File.ReadAllText(Path.ChangeExtension(path, ".music.txt")));
        window.Click("New Routine");
        Assert.Equal("(no song loaded)", window.Get<TextBlock>("LoadedSongText").Text);
        // NextPath still names the saved JSON, so the open picker returns it and its sidecar
        // brings the song back.
        window.Click("Open Routine (.json)");
        await Ui.WaitUntil(() => window.Get<TextBlock>("LoadedSongText").Text == Path.GetFileName(wav));
    }

    [AvaloniaFact]
    public async Task Dragging_the_music_slider_moves_the_song_and_so_the_followed_count()
    {
        var window = Ui.Open();
        TestStorage.NextPath = WriteWav(8);
        window.Tab("Routine").Click("Load Music...");
        // A Maximum above 7 shows that the 8-second song's length has reached the slider.
        await Ui.WaitUntil(() => window.Get<Slider>("MusicPosSlider").Maximum > 7);

        window.Get<Slider>("MusicPosSlider").Value = 4;
        window.Tab("Routine").Click("Play");

        await Ui.WaitUntil(() => window.Floor().CurrentCount > 0);
        // Starting from second 4 of 8 puts the followed count well into the routine rather than
        // near zero.
        Assert.InRange(window.Floor().CurrentCount, 150, 260);
        window.Tab("Routine").Click("Stop");

        var tab = window.Tab("Routine");
        var slider = window.Get<Slider>("MusicPosSlider");
        tab.Click("Add at current");
        var eight = window.Routine().PhraseMarkers.Single().EightIndex;
        slider.Value = 7.5;
        tab.Click("Jump");
        // Jump moves the slider to the marker's share of the song: the eight's first count divided
        // by total counts, times the song length in seconds.
        Assert.Equal(eight * 8.0 / window.Routine().TotalCounts * slider.Maximum, slider.Value, 3);
        Assert.StartsWith($"0:0{(int)slider.Value} / 0:08", window.Get<TextBlock>("StatusTimeText").Text);

        // With following off, the count moves while the slider stays at 7.5.
        window.Get<CheckBox>("FollowMusicCheck").IsChecked = false;
        slider.Value = 7.5;
        window.Click("⏮ -8");
        tab.Click("Jump");
        Assert.Equal((eight * 8, 7.5), (window.Floor().CurrentCount, slider.Value));
    }
}
