/*
 * Manages several parts of the main window: performer-to-athlete links, music playback with count
 * following, and phrase markers on eight-counts. The athlete list, the performer-athlete map and
 * the phrase markers are all reached by reflection on named properties of `_routine`, and each of
 * those paths catches its own failures. During playback, the music timer feeds `MusicTimerTick`,
 * which copies the audio position into `_musicPosSeconds`, moves the slider and then may move
 * `_currentCount`. `_suppressMusicSlider` stops those slider moves from seeking the audio again.
 * Phrase edits change `_phraseItems`, write them to the routine, and then rebuild `_phraseItems`
 * from the routine, so the write has to come before the rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Choreo.Core;

using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

using Choreo.App.Avalonia.Audio;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;


namespace Choreo.App.Avalonia.Views

{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the selected non-empty performer ids together with any athlete ids that
        /// `PerformerAthleteMap` links to them. For example, performers {A, Guid.Empty} and a map
        /// entry A→X give {A, X}.
        /// </summary>
        private IEnumerable<Guid> GetAthleteIdsForPerformers(IEnumerable<Guid> performerIds)
        {
            var result = new HashSet<Guid>();
            // A null input gives an empty set, and the map is not read.
            if (performerIds is null)
            {
                return result;
            }

            // Empty ids are dropped and duplicates collapse, so the set holds only real, distinct
            // performers.
            var selectedPerformerIds = performerIds
                .Where(id => id != Guid.Empty)
                .ToHashSet();

            // When nothing but empty ids was passed, the result stays empty and the map is not
            // consulted.
            if (selectedPerformerIds.Count == 0)
            {
                return result;
            }

            // The result includes the performer ids themselves, not only the athletes mapped to
            // them.
            foreach (var performerId in selectedPerformerIds)
            {
                result.Add(performerId);
            }

            try
            {
                // The map is looked up by property name. A missing property, a value that is not
                // an `IDictionary`, or a null `_routine` leaves only the performer ids in the
                // result, because the exception is caught below.
                var map = _routine.GetType().GetProperty("PerformerAthleteMap")?.GetValue(_routine) as System.Collections.IDictionary;
                if (map is not null)
                {
                    foreach (System.Collections.DictionaryEntry entry in map)
                    {
                        // Keys and values may be stored as `Guid` or as GUID strings, and
                        // `TryReadGuid` accepts both forms.
                        if (!TryReadGuid(entry.Key, out var performerId))
                        {
                            continue;
                        }

                        // Entries for performers outside the selection are ignored.
                        if (!selectedPerformerIds.Contains(performerId))
                        {
                            continue;
                        }

                        if (TryReadGuid(entry.Value, out var athleteId))
                        {
                            result.Add(athleteId);
                        }
                    }
                }
            }
            catch
            {
                // Optional relationship; ignore.
            }

            return result;
        }

        /// <summary>
        /// Removes every map entry whose key is one of `performerIds` or whose value is
        /// `athleteId`. Either condition alone is enough for removal.
        /// </summary>
        private void TryRemovePerformerAthleteMappings(Guid athleteId, HashSet<Guid> performerIds)
        {
            try
            {
                var map = _routine.GetType().GetProperty("PerformerAthleteMap")?.GetValue(_routine) as System.Collections.IDictionary;
                if (map is null)
                {
                    return;
                }

                // Keys are gathered first and removed afterwards, because removing from a
                // dictionary while enumerating it invalidates the enumerator.
                var keysToRemove = new List<object>();
                foreach (System.Collections.DictionaryEntry entry in map)
                {
                    var removeEntry = false;

                    if (TryReadGuid(entry.Key, out var performerId) && performerIds.Contains(performerId))
                    {
                        removeEntry = true;
                    }

                    // The value is checked only when the key did not already match.
                    if (!removeEntry && TryReadGuid(entry.Value, out var mappedAthleteId) && mappedAthleteId == athleteId)
                    {
                        removeEntry = true;
                    }

                    // A null key is never queued for removal.
                    if (removeEntry && entry.Key is not null)
                    {
                        keysToRemove.Add(entry.Key);
                    }
                }

                foreach (var key in keysToRemove)
                {
                    map.Remove(key);
                }
            }
            catch
            {
                // Optional relationship; ignore.
            }
        }

        /// <summary>
        /// Reads a `Guid` that is stored either directly or as a parseable string. Any other value,
        /// including null, gives `Guid.Empty` and false.
        /// </summary>
        private static bool TryReadGuid(object? value, out Guid guid)
        {
            if (value is Guid parsed)
            {
                guid = parsed;
                return true;
            }

            if (value is string text && Guid.TryParse(text, out parsed))
            {
                guid = parsed;
                return true;
            }

            guid = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Finds the smallest positive number not yet used in a "P&lt;number&gt;" label by any
        /// athlete list item. For example, items P1, P2 and P4 give 3, and an empty or missing list
        /// gives 1.
        /// </summary>
        private int GetNextAthleteNumber()
        {
            var used = new HashSet<int>();
            // `ItemsSource` is treated as a plain enumerable, so items of any type are inspected
            // through reflection.
            var items = GetAthleteList()?.ItemsSource as System.Collections.IEnumerable;

            if (items is not null)
            {
                foreach (var item in items)
                {
                    if (item is null)
                    {
                        continue;
                    }

                    var type = item.GetType();
                    // All four properties are checked, so a number found in any one of them counts
                    // as used.
                    var candidates = new[]
                    {
                        type.GetProperty("Id")?.GetValue(item)?.ToString(),
                        type.GetProperty("NumberOrLabel")?.GetValue(item)?.ToString(),
                        type.GetProperty("Display")?.GetValue(item)?.ToString(),
                        type.GetProperty("Name")?.GetValue(item)?.ToString()
                    };

                    foreach (var candidate in candidates)
                    {
                        if (string.IsNullOrWhiteSpace(candidate))
                        {
                            continue;
                        }

                        // The match is case-insensitive and allows spaces after the P, so "p 12"
                        // yields 12. The leading word boundary means a P in the middle of a word
                        // such as "XP3" does not match.
                        var match = Regex.Match(candidate, @"(?i)\bP\s*(\d+)\b");
                        // Digit runs too long for an `int` fail `TryParse` and are skipped.
                        if (match.Success && int.TryParse(match.Groups[1].Value, out var number))
                        {
                            used.Add(number);
                        }
                    }
                }
            }

            // Counts up from 1 and stops at the first gap, so numbers freed by removed athletes
            // are reused.
            var next = 1;
            while (used.Contains(next))
            {
                next++;
            }

            return next;
        }

        /// <summary>
        /// Appends a new athlete to the routine's `Athletes` list. The element type comes from the
        /// first generic argument of the declared property type. Only properties that exist and are
        /// writable are filled in.
        /// </summary>
        private void TryAddRoutineAthlete(Guid athleteId, string name, string numberOrLabel, string role, string notes)
        {
            try
            {
                var routineProperty = _routine.GetType().GetProperty("Athletes");
                var athletes = routineProperty?.GetValue(_routine) as System.Collections.IList;
                // When the property is missing or not an `IList`, nothing is added.
                if (athletes is null)
                {
                    return;
                }

                var collectionType = routineProperty!.PropertyType;
                var itemType =
                    collectionType.IsGenericType
                        ? collectionType.GetGenericArguments()[0]
                        : null;

                // A non-generic collection type gives no element type, so nothing is added.
                if (itemType is null)
                {
                    return;
                }

                // The element type needs a parameterless constructor. If it has none, `Activator`
                // throws and the catch below swallows it.
                var item = Activator.CreateInstance(itemType);
                if (item is null)
                {
                    return;
                }

                SetIfWritable(itemType, item, "Name", name);
                SetIfWritable(itemType, item, "NumberOrLabel", numberOrLabel);
                SetIfWritable(itemType, item, "Role", role);
                SetIfWritable(itemType, item, "Notes", notes);
                // With a label "P3" and a name "Base", the display name becomes "P3 — Base". With
                // a blank label, the name alone is used.
                SetIfWritable(itemType, item, "DisplayName", string.IsNullOrWhiteSpace(numberOrLabel)
                    ? name
                    : $"{numberOrLabel} — {name}");

                var idProperty = itemType.GetProperty("Id");
                // `Id` is set only when it is writable and of type `Guid` or `string`; otherwise
                // it keeps its default.
                if (idProperty is not null && idProperty.CanWrite)
                {
                    if (idProperty.PropertyType == typeof(Guid))
                    {
                        idProperty.SetValue(item, athleteId);
                    }
                    else if (idProperty.PropertyType == typeof(string))
                    {
                        idProperty.SetValue(item, athleteId.ToString());
                    }
                }

                athletes.Add(item);
            }
            catch
            {
                // Keep backwards compatibility if the core model is different in an older checkout.
            }
        }

        /// <summary>
        /// Picks a spawn point for a new athlete. It probes a lattice 4 columns wide with 2.5
        /// spacing, starting at (24, 24), and returns the first point no existing pose occupies. A
        /// null or empty formation gets (24, 24) directly.
        /// </summary>
        private static (double x, double y) GetNextAvailableNewAthletePosition(Formation formation)
        {
            if (formation?.PosesByPerformerId is null || formation.PosesByPerformerId.Count == 0)
            {
                return (24d, 24d);
            }

            // Poses are keyed on a 0.05 grid. A pose at (24, 24) becomes "480,480".
            var occupied = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pose in formation.PosesByPerformerId.Values)
            {
                // Only a pose that rounds to exactly the same 0.05 cell blocks a candidate. A pose
                // at (24.1, 24) has key "482,480" and does not block (24, 24).
                var key = $"{Math.Round(pose.X / 0.05)},{Math.Round(pose.Y / 0.05)}";
                occupied.Add(key);
            }

            // New athletes should deterministically spawn in open spots that do not collide
            // with existing cast positions. We probe a lattice (no RNG) and pick the first
            // free location in deterministic order. If all lattice points are occupied,
            // we fall back to a lattice slot derived from the cast count.
            for (var i = 0; i < 256; i++)
            {
                var column = i % 4;
                var row = i / 4;
                // For i = 1, column 1 and row 0 give (26.5, 24). The 256 candidates span 64 rows.
                var candidateX = 24d + column * 2.5d;
                var candidateY = 24d + row * 2.5d;
                var candidateKey = $"{Math.Round(candidateX / 0.05)},{Math.Round(candidateY / 0.05)}";

                if (!occupied.Contains(candidateKey))
                {
                    return (candidateX, candidateY);
                }
            }

            // When all 256 lattice points are taken, the pose count picks the slot. For example,
            // 300 poses give column 0 and row 75, which is (24, 211.5).
            var fallbackIndex = formation.PosesByPerformerId.Count;
            var fallbackColumn = fallbackIndex % 4;
            var fallbackRow = fallbackIndex / 4;
            return (24d + (fallbackColumn * 2.5d), 24d + (fallbackRow * 2.5d));
        }

        /* =====================
         * Music handling
         * ===================== */

        public async void LoadMusic_Click(object? sender, RoutedEventArgs e)
        {
            // Without a storage provider, no picker can open and the click does nothing.
            if (this.StorageProvider is null)
            {
                return;
            }

            // The picker allows a single file, filtered to common audio extensions and MIME types.
            var files = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select music file",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Audio Files")
                    {
                        Patterns = new[]
                        {
                            "*.mp3",
                            "*.wav",
                            "*.m4a",
                            "*.aac",
                            "*.flac",
                            "*.ogg",
                            "*.wma"
                        },
                        MimeTypes = new[]
                        {
                            "audio/mpeg",
                            "audio/wav",
                            "audio/x-wav",
                            "audio/mp4",
                            "audio/aac",
                            "audio/flac",
                            "audio/ogg",
                            "audio/x-ms-wma"
                        }
                    }
                }
            });

            // A cancelled picker returns no files, so `FirstOrDefault` is null and nothing is
            // loaded.
            var file = files.FirstOrDefault();
            if (file?.Path is null)
            {
                return;
            }

            LoadMusicFromPath(file.Path.LocalPath);
            // Loading a song counts as an unsaved change to the document.
            MarkDirty();
        }

        public void PlayMusic_Click(object? sender, RoutedEventArgs e)
        {
            // Play, Pause and Stop all do nothing until audio has been loaded.
            if (!_audio.IsLoaded)
            {
                return;
            }

            _audio.Play();
            _isPlaying = true;

            // The timer is started only if it is not already running, so pressing Play again does
            // not restart it. Pause and Stop leave it running.
            if (!_musicTimer.IsEnabled)
            {
                _musicTimer.Start();
            }

            RefreshTimingUi();
            RefreshGymTab();
            RefreshTeamTab();
        }

        public void PauseMusic_Click(object? sender, RoutedEventArgs e)
        {
            if (!_audio.IsLoaded)
            {
                return;
            }

            _audio.Pause();
            _isPlaying = false;

            RefreshTimingUi();
            RefreshGymTab();
            RefreshTeamTab();
        }

        public void StopMusic_Click(object? sender, RoutedEventArgs e)
        {
            if (!_audio.IsLoaded)
            {
                return;
            }

            _audio.Stop();
            _isPlaying = false;
            // Stop also rewinds the stored position to 0 and moves the slider back to the start.
            _musicPosSeconds = 0;
            UpdateMusicSliderFromClock();

            RefreshTimingUi();
            RefreshGymTab();
            RefreshTeamTab();
        }

        /// <summary>
        /// Loading resets the playing flag and the position before the UI refreshes. This way the
        /// slider and the labels show the new track from its start.
        /// </summary>
        private void LoadMusicFromPath(string path)
        {
            _audio.Load(path);
            _musicPath = path;
            _isPlaying = false;
            _musicPosSeconds = 0;

            UpdateMusicLabel();
            UpdateMusicSliderFromClock();
            RefreshTimingUi();
            RefreshGymTab();
            RefreshTeamTab();
        }

        private void UpdateMusicLabel()
        {
            var textBlock = GetLoadedSongText();
            if (textBlock is null)
            {
                return;
            }

            // Only the file name is shown, not the full path.
            textBlock.Text = string.IsNullOrWhiteSpace(_musicPath)
                ? "(no song loaded)"
                : Path.GetFileName(_musicPath);
        }

        private void MusicTimerTick()
        {
            if (!_audio.IsLoaded)
            {
                return;
            }

            // The position is copied before the slider update, because
            // `UpdateMusicSliderFromClock` reads `_musicPosSeconds`.
            _musicPosSeconds = _audio.Position.TotalSeconds;
            UpdateMusicSliderFromClock();
            TrySyncCountToMusic();
        }

        private void UpdateMusicSliderFromClock()
        {
            var slider = GetMusicPosSlider();
            if (slider is null)
            {
                return;
            }

            if (!_audio.IsLoaded)
            {
                // With no audio loaded, the slider is zeroed and its range is left unchanged.
                slider.Value = 0;
                return;
            }

            // While this flag is set, `MusicPosSlider_ValueChanged` returns early. That keeps
            // these programmatic updates from seeking the audio back to the slider value.
            _suppressMusicSlider = true;
            try
            {
                slider.Minimum = 0;
                // The maximum is at least 0.01, so the range stays non-empty even for a
                // zero-length track.
                slider.Maximum = Math.Max(0.01, _audio.Duration.TotalSeconds);
                slider.Value = Math.Clamp(_musicPosSeconds, 0, slider.Maximum);
            }
            finally
            {
                // The flag is cleared in `finally`, so an exception cannot leave user seeking
                // disabled.
                _suppressMusicSlider = false;
            }
        }

        /// <summary>
        /// Moves `_currentCount` to follow the playing music, but only when a routine and audio are
        /// present, Follow is checked and audio is playing. It maps time to counts either by song
        /// length or by BPM.
        /// </summary>
        private void TrySyncCountToMusic()
        {
            if (_routine is null)
            {
                return;
            }

            if (!_audio.IsLoaded)
            {
                return;
            }

            if (!GetFollowEnabled())
            {
                return;
            }

            if (!_audio.IsPlaying)
            {
                return;
            }

            var offsetSeconds = GetOffsetMsValue() / 1000.0;
            // The offset is subtracted from the playback time. Before the offset is reached, the
            // time clamps to 0, so the count stays at 0 during a lead-in.
            var effectiveSeconds = _audio.Position.TotalSeconds - offsetSeconds;
            if (effectiveSeconds < 0)
            {
                effectiveSeconds = 0;
            }

            // `TryGetMusicSeconds` only reports lengths of at least 1 second. So while audio is
            // loaded, this branch runs unless the track is under 1 second long, and only then does
            // the BPM path below run.
            if (TryGetMusicSeconds(out var musicSeconds) && musicSeconds > 0.5)
            {
                if (musicSeconds <= 0.5)
                {
                    return;
                }

                // Counts are spread evenly over the song. With a length of 152 s, 304 counts and
                // 30.1 s elapsed, this gives floor(60.2) = 60. The tiny epsilon lifts values like
                // 59.9999999 that come from floating-point error up to 60.
                var nextCount = (int)Math.Floor((effectiveSeconds / musicSeconds) * _routine.TotalCounts + 0.000001);
                // The result is clamped to the last count. When `TotalCounts` is 0, it clamps to
                // 0.
                nextCount = Math.Clamp(nextCount, 0, Math.Max(0, _routine.TotalCounts - 1));
                if (nextCount != _currentCount)
                {
                    SetCurrentCountSafe(nextCount);
                }

                return;
            }

            var bpm = GetBpmValue();
            // A missing, unparseable or non-positive BPM disables this path.
            if (bpm <= 0)
            {
                return;
            }

            var secondsPerCount = 60.0 / bpm;
            if (secondsPerCount <= 0.0001)
            {
                return;
            }

            // At 120 BPM each count lasts 0.5 s, so 30.1 s gives count 60.
            var exactCount = (int)Math.Floor(effectiveSeconds / secondsPerCount + 0.000001);
            exactCount = Math.Clamp(exactCount, 0, Math.Max(0, _routine.TotalCounts - 1));
            // `SetCurrentCountSafe` runs only when the count actually changes, not on every timer
            // tick.
            if (exactCount != _currentCount)
            {
                SetCurrentCountSafe(exactCount);
            }
        }

        /// <summary>
        /// Handles a user drag on the slider by seeking the audio to the slider value. Changes made
        /// by `UpdateMusicSliderFromClock` are ignored through `_suppressMusicSlider`.
        /// </summary>
        private void MusicPosSlider_ValueChanged(object? sender, RoutedEventArgs e)
        {
            if (_suppressMusicSlider)
            {
                return;
            }

            if (!_audio.IsLoaded)
            {
                return;
            }

            var slider = GetMusicPosSlider();
            if (slider is null)
            {
                return;
            }

            _musicPosSeconds = slider.Value;
            _audio.Position = TimeSpan.FromSeconds(_musicPosSeconds);
        }

        private void RefreshTimingUi()
        {
            UpdateMusicLabel();
            UpdateStatusBarUi();
        }

        private bool GetFollowEnabled()
        {
            var check = this.FindControl<CheckBox>("FollowMusicCheck");
            return check?.IsChecked == true;
        }

        /// <summary>
        /// The BPM box is parsed with the current culture. A missing box or unparseable text gives
        /// 0, which turns off BPM-based following.
        /// </summary>
        private double GetBpmValue()
        {
            var box = this.FindControl<TextBox>("BpmBox");
            if (box is null)
            {
                return 0;
            }

            return double.TryParse(box.Text, out var bpm) ? bpm : 0;
        }

        /// <summary>
        /// The offset is in milliseconds. A missing box or unparseable text gives 0.
        /// </summary>
        private double GetOffsetMsValue()
        {
            var box = this.FindControl<TextBox>("OffsetBox");
            if (box is null)
            {
                return 0;
            }

            return double.TryParse(box.Text, out var ms) ? ms : 0;
        }

        /// <summary>
        /// Gives the usable song length as the duration minus the offset. For example, 150 s with a
        /// 2000 ms offset gives 148 s. If that falls below 1 s, for instance with a 200000 ms
        /// offset, the full duration is used instead, and the result is true only if that is at
        /// least 1 s.
        /// </summary>
        private bool TryGetMusicSeconds(out double seconds)
        {
            seconds = 0;

            if (!_audio.IsLoaded)
            {
                return false;
            }

            // If an offset is specified, treat song seconds as Duration - offset.
            var offsetSeconds = GetOffsetMsValue() / 1000.0;
            seconds = _audio.Duration.TotalSeconds - offsetSeconds;

            if (seconds < 1)
            {
                seconds = _audio.Duration.TotalSeconds;
            }

            return seconds >= 1;
        }

        /// <summary>
        /// Gives the number of eight-count blocks, rounded up and never below 1. For example, 304
        /// counts give 38, 305 give 39, and 0 counts or no routine give 1.
        /// </summary>
        private int EightCountTotal()
        {
            if (_routine is null)
            {
                return 1;
            }

            return Math.Max(1, (int)Math.Ceiling(_routine.TotalCounts / 8.0));
        }

        /// <summary>
        /// Writes the music path into a text file next to the routine file. It runs only when both
        /// a routine path and a music path are set, and write errors are ignored.
        /// </summary>
        private void TrySaveMusicSidecar()
        {
            if (string.IsNullOrWhiteSpace(_currentFilePath))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_musicPath))
            {
                return;
            }

            try
            {
                // `ChangeExtension` swaps the routine's extension, so "show.choreo" pairs with
                // "show.music.txt".
                var sidecarPath = Path.ChangeExtension(_currentFilePath, ".music.txt");
                File.WriteAllText(sidecarPath, _musicPath);
            }
            catch
            {
                // Optional convenience feature. Ignore.
            }
        }

        /// <summary>
        /// Restores the music path saved next to the routine file. It first tries the
        /// `ChangeExtension` name, then the routine's full file name with ".music.txt" appended.
        /// </summary>
        private void TryLoadMusicSidecar()
        {
            if (string.IsNullOrWhiteSpace(_currentFilePath))
            {
                return;
            }

            try
            {
                var sidecarPath = Path.ChangeExtension(_currentFilePath, ".music.txt");
                if (!File.Exists(sidecarPath))
                {
                    var legacySidecarPath = _currentFilePath + ".music.txt";
                    if (File.Exists(legacySidecarPath))
                    {
                        sidecarPath = legacySidecarPath;
                    }
                    else
                    {
                        return;
                    }
                }

                // Surrounding whitespace and double quotes are stripped, so a quoted path still
                // resolves.
                var raw = File.ReadAllText(sidecarPath)?.Trim().Trim('"') ?? "";
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return;
                }

                // If stored relative to routine, resolve against routine directory.
                var resolved = raw;
                // A relative path is resolved against the routine's folder. `GetFullPath` also
                // collapses segments such as "..".
                if (!Path.IsPathRooted(resolved))
                {
                    var dir = Path.GetDirectoryName(_currentFilePath);
                    if (!string.IsNullOrWhiteSpace(dir))
                    {
                        resolved = Path.GetFullPath(Path.Combine(dir, resolved));
                    }
                }

                // An existing file is loaded and marks the document dirty.
                if (File.Exists(resolved))
                {
                    LoadMusicFromPath(resolved);
                    MarkDirty();
                }
                else
                {
                    // When the file is missing, the raw path is still kept, so the label shows the
                    // song name without loading any audio.
                    _musicPath = raw;
                    UpdateMusicLabel();
                    RefreshTimingUi();
                    RefreshGymTab();
                    RefreshTeamTab();
                }
            }
            catch
            {
                // Optional convenience feature. Ignore.
            }
        }

        /// <summary>
        /// Builds a default routine with 304 counts and 16 performers, P1 to P16, set out in a 4×4
        /// grid at count 0. It also tries to seed a matching athlete for each performer and a
        /// performer-to-athlete link.
        /// </summary>
        private static Routine CreateStarterRoutine()
        {
            var r = new Routine
            {
                Title = "Cheer Mat Routine",
                TotalCounts = 304
            };

            var athletesProperty = r.GetType().GetProperty("Athletes");
            var athletes = athletesProperty?.GetValue(r) as System.Collections.IList;
            // The athlete element type comes from the first generic argument of the declared
            // `Athletes` property type. When there is none, athlete seeding is skipped.
            var athleteType =
                athletesProperty is not null && athletesProperty.PropertyType.IsGenericType
                    ? athletesProperty.PropertyType.GetGenericArguments()[0]
                    : null;

            var map = r.GetType().GetProperty("PerformerAthleteMap")?.GetValue(r) as System.Collections.IDictionary;

            for (var i = 0; i < 16; i++)
            {
                // Each performer gets its own fresh id, separate from the athlete id it is linked
                // to.
                var athleteId = Guid.NewGuid();
                var label = $"P{i + 1}";

                var p = new Performer(Guid.NewGuid(), label);
                r.Cast.Add(p);

                if (athletes is not null && athleteType is not null)
                {
                    try
                    {
                        var athlete = Activator.CreateInstance(athleteType);
                        if (athlete is not null)
                        {
                            SetIfWritable(athleteType, athlete, "Name", label);
                            SetIfWritable(athleteType, athlete, "NumberOrLabel", label);
                            SetIfWritable(athleteType, athlete, "Role", "");
                            SetIfWritable(athleteType, athlete, "Notes", "");
                            SetIfWritable(athleteType, athlete, "DisplayName", label);

                            var idProperty = athleteType.GetProperty("Id");
                            if (idProperty is not null && idProperty.CanWrite)
                            {
                                if (idProperty.PropertyType == typeof(Guid))
                                {
                                    idProperty.SetValue(athlete, athleteId);
                                }
                                else if (idProperty.PropertyType == typeof(string))
                                {
                                    idProperty.SetValue(athlete, athleteId.ToString());
                                }
                            }

                            athletes.Add(athlete);
                        }
                    }
                    catch
                    {
                        // Skip static athlete-list seeding if the core model is older/different.
                    }
                }

                if (map is not null)
                {
                    try
                    {
                        // The link is tried with a `Guid` key first. A dictionary typed with
                        // string keys rejects a `Guid` key through the non-generic indexer, so the
                        // string form is tried next.
                        map[p.Id] = athleteId;
                    }
                    catch
                    {
                        try
                        {
                            map[p.Id.ToString()] = athleteId;
                        }
                        catch
                        {
                            // Skip static mapping seeding if the core model is older/different.
                        }
                    }
                }
            }

            // The grid is placed in the formation at count 0.
            var f0 = r.GetOrCreateFormation(0);

            // 4x4 grid
            var idx = 0;
            for (var row = 0; row < 4; row++)
            {
                for (var col = 0; col < 4; col++)
                {
                    // Performers are placed in row-major order at x = 18, 24, 30, 36 and y = 10,
                    // 16, 22, 28. For example, index 5 (P6) lands at (24, 16).
                    var p = r.Cast[idx++];
                    var x = 18 + col * 6;
                    var y = 10 + row * 6;
                    f0.PosesByPerformerId[p.Id] = new Pose(x, y, 0, null);
                }
            }

            return r;
        }

        /// <summary>
        /// Shuts down playback when the window closes. The timer stop and the audio dispose each
        /// have their own try, so a failure in one does not skip the other.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            try
            {
                _musicTimer.Stop();
            }
            catch
            {
                // ignore
            }

            try
            {
                _audio.Dispose();
            }
            catch
            {
                // ignore
            }
        }

        // ---- Phrases / Eight-counts ----

        private ListBox? GetPhraseList() => this.FindControl<ListBox>("PhraseList");
        /// <summary>
        /// These lookups find the phrase controls by name and return null when a control is absent.
        /// </summary>
        private TextBox? GetPhraseLabelBox() => this.FindControl<TextBox>("PhraseLabelBox");
        private Button? GetPhraseAddButton() => this.FindControl<Button>("PhraseAddButton");
        private Button? GetPhraseJumpButton() => this.FindControl<Button>("PhraseJumpButton");
        private Button? GetPhraseDeleteButton() => this.FindControl<Button>("PhraseDeleteButton");

        /// <summary>
        /// Binds the phrase list to `_phraseItems`. The handler is detached before being attached,
        /// so calling this more than once never subscribes it twice.
        /// </summary>
        private void HookPhrasesUi()
        {
            var list = GetPhraseList();
            if (list is not null)
            {
                list.ItemsSource = _phraseItems;
                list.SelectionChanged -= PhraseList_SelectionChanged;
                list.SelectionChanged += PhraseList_SelectionChanged;
            }

            UpdatePhraseButtons();
        }

        private void PhraseList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdatePhraseButtons();
        }

        private void UpdatePhraseButtons()
        {
            // Jump and Delete are enabled only while the selected item is a `PhraseItem`.
            var hasSel = (GetPhraseList()?.SelectedItem as PhraseItem) != null;

            var jump = GetPhraseJumpButton();
            if (jump is not null) jump.IsEnabled = hasSel;

            var del = GetPhraseDeleteButton();
            if (del is not null) del.IsEnabled = hasSel;
        }

        /// <summary>
        /// Rebuilds `_phraseItems` entirely from the routine's `PhraseMarkers`, so any item not yet
        /// persisted is discarded. With no routine, the list is left empty.
        /// </summary>
        private void RefreshPhrasesUi()
        {
            _phraseItems.Clear();

            if (_routine is null)
            {
                return;
            }

            foreach (var (idx, label) in ReadPhraseMarkers(_routine))
            {
                _phraseItems.Add(new PhraseItem { EightIndex = idx, Label = label });
            }

            // Keep sorted by eight-count.
            var sorted = _phraseItems.OrderBy(p => p.EightIndex).ToList();
            _phraseItems.Clear();
            foreach (var s in sorted) _phraseItems.Add(s);

            UpdatePhraseButtons();
        }

        private void PhraseAddAtCurrent_Click(object? sender, RoutedEventArgs e)
        {
            if (_routine is null)
            {
                return;
            }

            // Uses the eight-count block that contains the current count. For example, count 17
            // gives block 2.
            var eightIndex = Math.Max(0, _currentCount / 8);
            var label = (GetPhraseLabelBox()?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(label))
            {
                // A blank label defaults to "Phrase".
                label = "Phrase";
            }

            // Upsert: if a marker exists on this eight-count, update its label.
            var existing = _phraseItems.FirstOrDefault(p => p.EightIndex == eightIndex);
            // An existing marker on the same block is relabelled rather than duplicated, so this
            // path keeps at most one marker per block.
            if (existing is not null)
            {
                existing.Label = label;
            }
            else
            {
                _phraseItems.Add(new PhraseItem { EightIndex = eightIndex, Label = label });
            }

            // Persisting must come before the refresh. `RefreshPhrasesUi` reloads from the
            // routine, so the edit would be lost if the order were reversed.
            PersistPhraseMarkersToRoutine();
            RefreshPhrasesUi();
            MarkDirty();

            // Select the added/updated marker.
            var list = GetPhraseList();
            if (list is not null)
            {
                // The refresh created new item objects, so the marker is selected again by its
                // block index.
                list.SelectedItem = _phraseItems.FirstOrDefault(p => p.EightIndex == eightIndex);
            }
        }

        private void PhraseJump_Click(object? sender, RoutedEventArgs e)
        {
            var sel = GetPhraseList()?.SelectedItem as PhraseItem;
            if (sel is null)
            {
                return;
            }

            // Move to first count of the selected eight-count block.
            SetCurrentCountSafe(sel.EightIndex * 8);

            // The music is seeked only when Follow is on and audio is loaded.
            if (GetFollowEnabled() && _audio.IsLoaded)
            {
                SeekMusicToCurrentCount();
            }

            RefreshCountsUi();
        }

        private void PhraseDelete_Click(object? sender, RoutedEventArgs e)
        {
            var sel = GetPhraseList()?.SelectedItem as PhraseItem;
            if (sel is null)
            {
                return;
            }

            // The item is removed locally, then written to the routine and reloaded from it in the
            // same order as when adding.
            _phraseItems.Remove(sel);
            PersistPhraseMarkersToRoutine();
            RefreshPhrasesUi();
            MarkDirty();
        }

        /// <summary>
        /// Best-effort persistence: we attempt to discover a routine property named PhraseMarkers.
        /// If the UI model cannot create the core collection type, we update it in-place.
        /// </summary>
        private void PersistPhraseMarkersToRoutine()
        {
            if (_routine is null)
            {
                return;
            }

            // Rebuilding needs a writable property. The new value is a `List<T>`, where T is the
            // property's first generic argument or `object`.
            var prop = _routine.GetType().GetProperty("PhraseMarkers");
            if (prop is not null && prop.CanWrite)
            {
                var t = prop.PropertyType;

                try
                {
                    // If it's a writable mutable collection, fully rebuild where possible.
                    var elemType = t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                    var constructed = typeof(List<>).MakeGenericType(elemType);
                    // Assigning succeeds only if the property type accepts a `List<T>`. Otherwise
                    // `SetValue` throws and the in-place fallback below is used.
                    var listObj = (System.Collections.IList)Activator.CreateInstance(constructed)!;

                    foreach (var it in _phraseItems.OrderBy(x => x.EightIndex))
                    {
                        // Each marker type needs a parameterless constructor. `EightIndex` and
                        // `Label` are set only if those properties exist.
                        var markerObj = Activator.CreateInstance(elemType)!;

                        var eightProp = elemType.GetProperty("EightIndex");
                        var labelProp = elemType.GetProperty("Label");

                        eightProp?.SetValue(markerObj, it.EightIndex);
                        labelProp?.SetValue(markerObj, it.Label);

                        listObj.Add(markerObj);
                    }

                    prop.SetValue(_routine, listObj);
                    // A successful assignment skips the in-place fallback.
                    return;
                }
                catch
                {
                    // Fall back to best-effort mutation.
                }
            }

            // Fallback: try mutating an IList in place if found.
            var pm = prop?.GetValue(_routine);
            // This is reached when the property is read-only or the rebuild threw. When there is
            // no `PhraseMarkers` property, `pm` is null and nothing is written.
            if (pm is not null)
            {
                TryMutatePhraseMarkersCollection(pm);
            }
        }

        /// <summary>
        /// Refills an existing `IList` of markers in eight-count order. The list is cleared first,
        /// so an exception partway through leaves it holding only the markers added before the
        /// failure.
        /// </summary>
        private void TryMutatePhraseMarkersCollection(object phraseMarkersObj)
        {
            try
            {
                if (phraseMarkersObj is System.Collections.IList list)
                {
                    list.Clear();
                    // Here the element type comes from the collection's runtime type, not from the
                    // declared property type.
                    var elemType = phraseMarkersObj.GetType().IsGenericType ? phraseMarkersObj.GetType().GetGenericArguments()[0] : typeof(object);

                    foreach (var it in _phraseItems.OrderBy(x => x.EightIndex))
                    {
                        var markerObj = Activator.CreateInstance(elemType)!;

                        var eightProp = elemType.GetProperty("EightIndex");
                        var labelProp = elemType.GetProperty("Label");

                        eightProp?.SetValue(markerObj, it.EightIndex);
                        labelProp?.SetValue(markerObj, it.Label);

                        list.Add(markerObj);
                    }
                }
            }
            catch
            {
                // Never hard fail UI.
            }
        }

        /// <summary>
        /// Reads markers loosely. The index comes from `EightIndex`, `EightCount`, `Eight` or
        /// `Index`, whichever exists first, and the label from `Label`, `Name` or `Title`. A marker
        /// with index 5L and label " Intro " yields (5, "Intro").
        /// </summary>
        private IEnumerable<(int idx, string label)> ReadPhraseMarkers(object routineObj)
        {
            var results = new List<(int idx, string label)>();

            try
            {
                var prop = routineObj.GetType().GetProperty("PhraseMarkers");
                if (prop is null)
                {
                    // A missing property or a value that is not enumerable gives an empty result.
                    return results;
                }

                var val = prop.GetValue(routineObj);
                if (val is not System.Collections.IEnumerable en)
                {
                    return results;
                }

                foreach (var item in en)
                {
                    if (item is null)
                    {
                        continue;
                    }

                    var t = item.GetType();
                    var eightProp =
                        t.GetProperty("EightIndex") ??
                        t.GetProperty("EightCount") ??
                        t.GetProperty("Eight") ??
                        t.GetProperty("Index");

                    var labelProp =
                        t.GetProperty("Label") ??
                        t.GetProperty("Name") ??
                        t.GetProperty("Title");

                    var idx = 0;
                    var lbl = "";

                    var rawIdx = eightProp?.GetValue(item);
                    // Only `int` and `long` indexes are read. Any other type leaves the index at
                    // 0.
                    if (rawIdx is int ii) idx = ii;
                    else if (rawIdx is long l) idx = (int)l;

                    var rawLbl = labelProp?.GetValue(item) as string;
                    if (rawLbl is not null) lbl = rawLbl;

                    // Markers with blank labels are skipped entirely.
                    if (string.IsNullOrWhiteSpace(lbl))
                    {
                        continue;
                    }

                    results.Add((idx, lbl.Trim()));
                }
            }
            catch
            {
                // ignore
            }

            return results;
        }
    }
}
