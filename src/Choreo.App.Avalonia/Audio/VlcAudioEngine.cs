/*
 * Plays one song file through libvlc. Load creates the libvlc objects on first use and blocks
 * while the file is parsed for its Duration. A Position set before playback begins is stored and
 * applied as a start-time option when Play starts the player; once started, Position seeks the
 * player directly. libvlc's end-of-media event is passed on as PlaybackStopped.
 */
using System.Globalization;
using LibVLCSharp.Shared;

namespace Choreo.App.Avalonia.Audio;

/// <summary>Plays the routine's song through libvlc.</summary>
public sealed class VlcAudioEngine : IDisposable
{
    private LibVLC? _libVlc;
    private MediaPlayer? _player;
    private Media? _media;
    private TimeSpan _startPosition;

    /// <summary>Raised on libvlc's thread when the song has played to its end.</summary>
    public event Action? PlaybackStopped;

    public bool IsLoaded => _media is not null;

    public bool IsPlaying => _player?.IsPlaying == true;

    public TimeSpan Duration { get; private set; }

    public TimeSpan Position
    {
        get => IsStarted ? TimeSpan.FromMilliseconds(Math.Max(0, _player!.Time)) : _startPosition;
        set
        {
            if (IsStarted)
            {
                _player!.Time = (long)value.TotalMilliseconds;
            }
            else
            {
                _startPosition = value;
            }
        }
    }

    /// <summary>
    /// Opening, Buffering, Playing and Paused count as started; in any other state setting Position
    /// only stores it for the next Play.
    /// </summary>
    private bool IsStarted => _player?.State is VLCState.Opening or VLCState.Buffering or VLCState.Playing or VLCState.Paused;

    public void Load(string path)
    {
        if (_libVlc is null)
        {
            LibVLCSharp.Shared.Core.Initialize();
            _libVlc = new LibVLC();
            _player = new MediaPlayer(_libVlc);
            _player.EndReached += (_, _) => PlaybackStopped?.Invoke();
        }

        _player!.Stop();
        _media?.Dispose();
        _media = new Media(_libVlc, path, FromType.FromPath);
        // Parse runs on the thread pool while the caller waits for it, up to a 5000 ms timeout, so
        // Duration below is read after parsing.
        Task.Run(() => _media.Parse(MediaParseOptions.ParseLocal, timeout: 5000)).GetAwaiter().GetResult();
        Duration = TimeSpan.FromMilliseconds(Math.Max(0, _media.Duration));
        _startPosition = TimeSpan.Zero;
        _player.Media = _media;
    }

    public void Play()
    {
        if (_player is null || _media is null)
        {
            return;
        }

        // A paused song resumes where it stopped; the stored start position is not used.
        if (_player.State == VLCState.Paused)
        {
            _player.SetPause(false);
            return;
        }

        if (IsStarted)
        {
            return;
        }

        _player.Stop();
        // Invariant culture keeps the decimal point a dot, e.g. 12.5 s gives ":start-time=12.5".
        _media.AddOption(":start-time=" + _startPosition.TotalSeconds.ToString(CultureInfo.InvariantCulture));
        _player.Play();
        _startPosition = TimeSpan.Zero;
    }

    public void Pause() => _player?.SetPause(true);

    public void Stop()
    {
        _player?.Stop();
        _startPosition = TimeSpan.Zero;
    }

    public void Dispose()
    {
        _player?.Stop();
        _player?.Dispose();
        _media?.Dispose();
        _libVlc?.Dispose();
        _player = null;
        _media = null;
        _libVlc = null;
    }
}
