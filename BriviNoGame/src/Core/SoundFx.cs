/*
 * Builds every sound effect as a mono 16-bit WAV by sampling small wave functions at 44100 Hz,
 * then swaps in any matching audio file found under the Assets folder. `Play` picks the file if
 * one exists or else the synthesized stream, and hands it to one of ten pooled players in turn. A
 * separate player runs a looping playlist read from the music folder: when a song finishes, it
 * advances to the next one. Play, pause, mute and volume all work through `ApplyVolumes`, which
 * reads the shared settings, so every state change calls it and then raises `MusicChanged`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Game.World;
using Godot;

namespace BriviNo.Game.Core;

/// <summary>Procedural SFX + WAV SE + looping game music. Falls back to synth.
/// If Assets has a song/sfx, it replaces the synth sound of that name.</summary>
public partial class SoundFx : Node
{
    /// <summary>
    /// Holds the synthesized fallback for each effect; `Play` ignores any effect that has no entry
    /// here, even one that has a file override.
    /// </summary>
    private readonly Dictionary<Sfx, AudioStreamWav> _streams = new();
    /// <summary>
    /// May hold null values, because the applause and defeat entries are stored whether or not
    /// their file loaded; `Play` treats null the same as a missing entry.
    /// </summary>
    private readonly Dictionary<Sfx, AudioStream> _override = new();   // Assets audio
    private readonly List<AudioStreamPlayer> _players = new();
    /// <summary>
    /// The fixed seed makes the noise in `Tock` and `Whoosh` and the pitch jitter repeat the same
    /// way on every run.
    /// </summary>
    private readonly Random _rnd = new(7);
    private AudioStreamPlayer _music;
    /// <summary>
    /// `_next` is the round-robin cursor into `_players`; `_song` starts at -1, so the first
    /// `NextSong` call plays index 0.
    /// </summary>
    private int _next, _song = -1;
    private List<string> _songs = new();
    /// <summary>
    /// Millisecond tick of the last hover sound that played, used by the 60 ms throttle in `Play`.
    /// </summary>
    private ulong _lastHover;

    const int Rate = 44100;
    public const string MusicFolder = "res://Assets/Audio/Music/";
    public const string FirstSong = "Dark Ambient";

    /// <summary>
    /// Tries each extension in order, so an .ogg wins over a .wav or .mp3 with the same base name;
    /// returns null if none exists.
    /// </summary>
    private static AudioStream LoadAny(string basePath) =>
        Load(basePath + ".ogg") ?? Load(basePath + ".wav") ?? Load(basePath + ".mp3");
    private static AudioStream Load(string path) =>
        ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;

    public override void _Ready()
    {
        // ---------- Synth SFX (overridden by Assets/Audio/sfx/<name>.ogg if present) ------
        // should not be used, its here just for fallback assurace and in case the sfx
        // files are changed

        _streams[Sfx.Move]          = Make(0.16f, t => Tock(t, 210, 1f));
        // The opponent's sounds use lower pitches and slightly longer buffers than the player's
        // own, so the two sides sound different.
        _streams[Sfx.OpponentMove]  = Make(0.18f, t => Tock(t, 165, 0.85f));
        // Each later layer is passed a shifted time (t - .07f); the helpers return 0 for negative
        // time, so that layer stays silent until its offset.
        _streams[Sfx.Capture]       = Make(0.30f, t => Tock(t, 190, 1f) + Tock(t - .07f, 150, .9f) + Whoosh(t, .25f, .15f));
        _streams[Sfx.OpponentCapture] = Make(0.32f, t => Tock(t, 150, .9f) + Tock(t - .08f, 118, .85f) + Whoosh(t, .25f, .12f));
        _streams[Sfx.Castle]        = Make(0.34f, t => Tock(t, 220, .9f) + Tock(t - .14f, 200, .8f));
        _streams[Sfx.Check]         = Make(0.9f,  t => Bell(t, 880) * .5f + Bell(t, 1320) * .2f + Bell(t - .09f, 1174.7f) * .25f);
        _streams[Sfx.Pickup]        = Make(0.22f, t => Whoosh(t, .2f, .18f) + Mathf.Sin(t * Mathf.Tau * (500 + t * 1800)) * Mathf.Exp(-t * 25) * .06f);
        _streams[Sfx.Select]        = Make(0.09f, t => Mathf.Sin(t * Mathf.Tau * 1250) * Mathf.Exp(-t * 55) * .22f + Mathf.Sin(t * Mathf.Tau * 1875) * Mathf.Exp(-t * 70) * .1f);
        _streams[Sfx.Promote]       = Make(1.2f,  t => Arp(t, new[] { 1046.5f, 1318.5f, 1568f, 2093f }, .07f) * .4f + Shimmer(t) * .12f);
        _streams[Sfx.Illegal]       = Make(0.25f, t => (Mathf.Sin(t * Mathf.Tau * 140) + .5f * Mathf.Sin(t * Mathf.Tau * 147)) * Mathf.Exp(-t * 14) * .28f);
        _streams[Sfx.GameStart]     = Make(1.5f,  t => Arp(t, new[] { 392f, 523.25f, 659.25f, 783.99f }, .12f) * .35f + Bell(t - .5f, 1046.5f) * .2f);
        _streams[Sfx.Win]           = Make(2.4f,  t => Arp(t, new[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f }, .13f) * .35f + Pad(t - .6f, new[] { 523.25f, 659.25f, 783.99f }, 1.6f) * .25f + Shimmer(t - .6f) * .08f);
        _streams[Sfx.Lose]          = Make(2.2f,  t => Arp(t, new[] { 659.25f, 587.33f, 523.25f, 440f }, .2f) * .30f + Pad(t - .8f, new[] { 220f, 261.63f, 329.63f }, 1.3f) * .22f);
        _streams[Sfx.Draw]          = Make(1.6f,  t => Arp(t, new[] { 587.33f, 587.33f, 783.99f }, .18f) * .30f);
        // GameEnd shares the same stream object as Draw rather than a copy.
        _streams[Sfx.GameEnd]       = _streams[Sfx.Draw];
        _streams[Sfx.MatchFound]    = Make(1.3f,  t => Arp(t, new[] { 783.99f, 1046.5f, 1567.98f }, .09f) * .38f + Shimmer(t) * .10f);
        _streams[Sfx.LowTime]       = Make(0.08f, t => Mathf.Sin(t * Mathf.Tau * 1500) * Mathf.Exp(-t * 60) * .5f);
        _streams[Sfx.Chat]          = Make(0.14f, t => Mathf.Sin(t * Mathf.Tau * (700 + t * 2500)) * Mathf.Exp(-t * 30) * .3f);
        _streams[Sfx.Notify]        = Make(0.5f,  t => Bell(t, 988) * .3f + Bell(t - .12f, 1318.5f) * .3f);
        _streams[Sfx.Hover]         = Make(0.04f, t => Mathf.Sin(t * Mathf.Tau * 2400) * Mathf.Exp(-t * 140) * .08f);
        _streams[Sfx.Click]         = Make(0.06f, t => Mathf.Sin(t * Mathf.Tau * 900) * Mathf.Exp(-t * 90) * .32f + Mathf.Sin(t * Mathf.Tau * 1800) * Mathf.Exp(-t * 120) * .1f);
        _streams[Sfx.ThemeSwitch]   = Make(0.9f,  t => Whoosh(t, .8f, .35f) + Shimmer(t - .2f) * .1f);
        _streams[Sfx.Star]          = Make(0.7f,  t => Arp(t, new[] { 1318.5f, 1760f, 2637f }, .05f) * .32f + Shimmer(t) * .10f);
        _streams[Sfx.Caught]        = Make(0.6f,  t => Mathf.Sin(t * Mathf.Tau * (320 - t * 380)) * Mathf.Exp(-t * 6) * .35f);
        _streams[Sfx.Solved]        = Make(1.8f,  t => Arp(t, new[] { 783.99f, 987.77f, 1174.66f, 1567.98f }, .09f) * .35f + Shimmer(t - .3f) * .12f + Bell(t - .4f, 1567.98f) * .15f);
        _streams[Sfx.Wrong]         = Make(0.4f,  t => (Mathf.Sin(t * Mathf.Tau * 330) * (t < .15f ? 1 : 0) + Mathf.Sin(t * Mathf.Tau * 247) * (t >= .15f ? 1 : 0)) * Mathf.Exp(-t * 6) * .25f);
        _streams[Sfx.Page]          = Make(0.30f, t => Whoosh(t, .25f, .12f));
        _streams[Sfx.Ding]          = Make(0.8f,  t => Bell(t, 1046.5f) * .35f + Bell(t, 2093f) * .1f);
        _streams[Sfx.Swell]         = Make(4.2f,  t => Pad(t, new[] { 73.42f, 110f, 146.83f, 220f, 293.66f }, 4f) * .32f * Mathf.Min(1, (t / 3.2f)) + Whoosh(t, 4f, .06f) * Mathf.Min(1, (t / 3.5f)) + Shimmer(t - 2.4f) * .08f);
        _streams[Sfx.Reveal]        = Make(3.4f,  t => Bell(t, 587.33f) * .35f + Bell(t, 880) * .25f + Bell(t - .05f, 1174.66f) * .2f + Arp(t - .15f, new[] { 1174.66f, 1479.98f, 1760f, 2349.32f }, .08f) * .22f + Pad(t, new[] { 146.83f, 220f, 293.66f, 369.99f }, 3.2f) * .3f + Shimmer(t) * .12f);
        // Applause and defeat are built by their own routines rather than a single wave function.
        _streams[Sfx.Applause] = MakeApplause(6.5f);   
        _streams[Sfx.Defeat]   = MakeDefeat();
        _streams[Sfx.Lose]     = _streams[Sfx.Defeat];
        // ------------ Assets overrides -------------
        // Optional replacements: Assets/Audio/sfx/<name>.ogg|.wav|.mp3
        foreach (Sfx sfx in Enum.GetValues<Sfx>())
        {
            // The file name is the lowercased enum name, e.g. Sfx.OpponentMove looks for
            // "opponentmove.ogg", then ".wav", then ".mp3".
            var a = LoadAny("res://Assets/Audio/sfx/" + sfx.ToString().ToLowerInvariant());
            if (a is not null) _override[sfx] = a;
        }
        // When only a draw file exists, game end reuses it, matching how the synth streams are
        // shared.
        if (!_override.ContainsKey(Sfx.GameEnd))
            if (_override.GetValueOrDefault(Sfx.Draw) is AudioStream draw) _override[Sfx.GameEnd] = draw;
        _override[Sfx.Applause] = LoadAny("res://Assets/Audio/applause") ?? _override.GetValueOrDefault(Sfx.Applause);
        var defeat = LoadAny("res://Assets/Audio/defeat");
        _override[Sfx.Defeat] = defeat ?? _override.GetValueOrDefault(Sfx.Defeat);
        _override[Sfx.Lose] = defeat ?? _override.GetValueOrDefault(Sfx.Lose);
        // Ten players let up to ten effects overlap; the eleventh call reuses the oldest player
        // and cuts its sound off.
        for (int i = 0; i < 10; i++) { var p = new AudioStreamPlayer(); AddChild(p); _players.Add(p); }

        // ---------- Music: all songs in Assets/Audio/Music, started on one ----------
        _music = new AudioStreamPlayer();
        AddChild(_music);
        // The songs are set to not loop (see PlaySong), so this event fires at the end of each
        // song and moves the playlist along.
        _music.Finished += NextSong;
        _songs = FindSongs();
        // The mute flag is cleared at every start and is not saved here, so music is audible on
        // each launch.
        App.I.Settings.MusicMuted = false;
        if (_songs.Count > 0) NextSong();
        ApplyVolumes();
    }

    // ---------- Music player ----------

    public IReadOnlyList<string> Songs => _songs;
    public int SongIndex => _song;
    /// <summary>
    /// Returns an empty string while nothing has been chosen yet (-1) or the index is out of range.
    /// </summary>
    public string SongTitle => _song >= 0 && _song < _songs.Count
        ? System.IO.Path.GetFileNameWithoutExtension(_songs[_song]) : "";
    public enum MusicState { Stopped, Playing, Paused }
    public MusicState Music { get; private set; } = MusicState.Stopped;
    public event Action MusicChanged;

    /// <summary>All audio files in Assets\Audio\Music, stripped of any web-export suffixes
    /// (.import / .remap), deduplicated.</summary>
    static List<string> FindSongs()
    {
        // The sorted, case-insensitive set removes duplicates, e.g. "Song.ogg" and
        // "Song.ogg.import" both reduce to one "Song.ogg".
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using var dir = DirAccess.Open(MusicFolder);
        // If the folder cannot be opened, the playlist is empty and no music starts.
        if (dir is null) return new();
        foreach (var raw in dir.GetFiles())
        {
            // Trims the 7-character ".import" or 6-character ".remap" suffix, so exported builds
            // list the same names as the editor.
            var f = raw.EndsWith(".import") ? raw[..^7] : raw.EndsWith(".remap") ? raw[..^6] : raw;
            if (f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase))
                set.Add(f);
        }
        var list = set.ToList();
        int i = list.FindIndex(x => x.StartsWith(FirstSong, StringComparison.OrdinalIgnoreCase));
        // When the first song is already at index 0, or is missing (-1), the order is left
        // alphabetical.
        if (i > 0) { var w = list[i]; list.RemoveAt(i); list.Insert(0, w); }  // "Dark Ambient" is song 1
        return list;
    }

    private void NextSong() => PlaySong(_song + 1);

    /// <summary>Start song i (wraps around) — silently skips missing files.</summary>
    public void PlaySong(int i)
    {
        if (_songs.Count == 0) return;
        for (int tries = 0; tries < _songs.Count; tries++, i++)
        {
            // The double modulo wraps negative indexes too, e.g. i = -1 with 3 songs gives ((-1 %
            // 3) + 3) % 3 = 2, the last song.
            int idx = ((i % _songs.Count) + _songs.Count) % _songs.Count;
            if (Load(MusicFolder + _songs[idx]) is AudioStream s)
            {
                // Looping is turned off so `Finished` fires and the playlist advances instead of
                // repeating one track.
                if (s is AudioStreamMP3 mp3) mp3.Loop = false;
                else if (s is AudioStreamOggVorbis ogg) ogg.Loop = false;
                // If no file in the whole list loads, the loop ends and the index, stream and
                // state stay unchanged.
                _song = idx; _music.Stream = s; _music.Play(); Music = MusicState.Playing;
                ApplyVolumes(); MusicChanged?.Invoke();
                return;
            }
        }
    }

    public void NextMusic() => PlaySong(_song + 1);
    public void PreviousMusic() => PlaySong(_song - 1);
    public void PlayPauseMusic()
    {
        // Pause and resume only change the state; `ApplyVolumes` applies it through
        // `StreamPaused`, which keeps the playback position.
        if (Music == MusicState.Playing) { Music = MusicState.Paused; ApplyVolumes(); }
        else if (Music == MusicState.Paused) { Music = MusicState.Playing; ApplyVolumes(); }
        else { PlaySong(Math.Max(0, _song)); return; }
        MusicChanged?.Invoke();
    }
    public void StopMusic() { _music.Stop(); Music = MusicState.Stopped; MusicChanged?.Invoke(); }

    public bool MusicMuted
    {
        get => App.I.Settings.MusicMuted;
        // The setter saves the settings at once, unlike the reset in `_Ready`.
        set { App.I.Settings.MusicMuted = value; App.I.SaveSettings(); ApplyVolumes(); MusicChanged?.Invoke(); }
    }

    // ---------- Synthesis helpers: short tone bursts with fast decay (no system noise) ----------
    float Noise() => (float)(_rnd.NextDouble() * 2 - 1);
    /// <summary>
    /// Each tock is a fast-decaying tone, a quieter overtone at 2.7 times the pitch, and a noise
    /// snap that dies out within a few milliseconds.
    /// </summary>
    float Tock(float t, float f, float a)
    {
        if (t < 0) return 0;
        float tone = Mathf.Sin(t * Mathf.Tau * f) * Mathf.Exp(-t * 38f)
                   + Mathf.Sin(t * Mathf.Tau * f * 2.7f) * 0.35f * Mathf.Exp(-t * 70f);
        float snap = Noise() * Mathf.Exp(-t * 400f) * 0.6f;
        return (tone + snap) * a * 0.6f;
    }
    float Whoosh(float t, float len, float a)
    {
        if (t < 0 || t > len) return 0;
        // The squared sine rises from 0 to 1 at the midpoint of len and falls back to 0, so the
        // noise swells and fades without clicks.
        float env = Mathf.Sin(t / len * Mathf.Pi); env *= env;
        return Noise() * env * a;
    }
    static float Bell(float t, float f)
    {
        if (t < 0) return 0;
        // The Min(1, t * 400) term ramps the attack in over 2.5 ms, which avoids a click at the
        // start.
        return (Mathf.Sin(t * Mathf.Tau * f) + 0.3f * Mathf.Sin(t * Mathf.Tau * f * 2.01f))
            * Mathf.Exp(-t * 4.5f) * Mathf.Min(1f, t * 400f);
    }
    static float Arp(float t, float[] notes, float step)
    {
        float v = 0;
        // Note i starts i * step seconds later, and earlier notes keep ringing, so the notes stack
        // into a chord as they decay.
        for (int i = 0; i < notes.Length; i++) v += Bell(t - i * step, notes[i]);
        return v;
    }
    static float Pad(float t, float[] notes, float len)
    {
        if (t < 0 || t > len) return 0;
        // Fades in over the first 1/6 s and out over the last 0.4 s before len; the sum is divided
        // by the note count, so more notes do not mean more volume.
        float env = Mathf.Min(1f, t * 6f) * Mathf.Min(1f, (len - t) * 2.5f);
        float s = 0;
        foreach (var f in notes) s += Mathf.Sin(t * Mathf.Tau * f) + 0.25f * Mathf.Sin(t * Mathf.Tau * f * 2f);
        return s / notes.Length * env;
    }
    float Shimmer(float t)
    {
        if (t < 0) return 0;
        // The final factor swings the amplitude between 0 and 1 at 40 rad/s, giving a flutter.
        return (Mathf.Sin(t * Mathf.Tau * 3520f) * 0.5f + Mathf.Sin(t * Mathf.Tau * 4186f) * 0.5f)
            * Mathf.Exp(-t * 3f) * (0.5f + 0.5f * Mathf.Sin(t * 40f));
    }

    static AudioStreamWav Make(float seconds, Func<float, float> wave, int rate = Rate, bool loop = false)
    {
        // For example, 0.16 s gives 7056 samples and a 14112-byte buffer.
        int n = (int)(seconds * rate);
        var data = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            // Clamping, then scaling by 30000 instead of 32767, keeps summed layers from wrapping
            // around the 16-bit range.
            short v = (short)(Math.Clamp(wave(i / (float)rate), -1f, 1f) * 30000);
            // Writes the sample low byte first, the little-endian order the 16-bit WAV format
            // uses.
            data[i * 2] = (byte)(v & 255);
            data[i * 2 + 1] = (byte)((v >> 8) & 255);
        }
        var s = new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = rate, Stereo = false, Data = data };
        if (loop) { s.LoopMode = AudioStreamWav.LoopModeEnum.Forward; s.LoopBegin = 0; s.LoopEnd = n; }
        return s;
    }

    /// <summary>Layered hand applause: 70 waves of soft, staggered claps of filtered noise,
    /// with live tails (comb echo), over a warm crowd swell — separate clap bursts, not one continuous wash.</summary>
    AudioStreamWav MakeApplause(float len)   // Prosedurale, “menneske-aktige” bifallet.
    {
        int n = (int)(len * Rate);
        var buf = new float[n];
        // Its own fixed seed makes the applause come out the same on every run.
        var rnd = new System.Random(42);

        // 70 små klapp-bølger rundt om i mikset, med tilfeldige tettheter
        for (int c = 0; c < 70; c++)
        {
            float start = (float)rnd.NextDouble() * 0.5f;                // klapp begynne tidlig så det bygger seg opp
            float end = len * (0.55f + (float)rnd.NextDouble() * 0.42f);
            float density = 3f + (float)rnd.NextDouble() * 3f;           // 3-6 klapp per sek i denne bølgen
            float loud = 0.25f + (float)rnd.NextDouble() * 0.75f;
            float dark = 0.25f + (float)rnd.NextDouble() * 0.6f;
            float pitch = 0.004f + (float)rnd.NextDouble() * 0.006f;     // klappens lengde
            // Claps are spaced 1/density seconds apart, jittered by ±15%, so each wave claps
            // unevenly.
            for (float t = start; t < end; t += (1f / density) * (0.85f + (float)rnd.NextDouble() * 0.3f))
            {
                // Each wave fades in over 0.35 s from its start and out over its last 0.6 s.
                float env = Mathf.Min(1f, (t - start) / 0.35f) * Mathf.Clamp((end - t) / 0.6f, 0f, 1f);
                int j0 = (int)(t * Rate); float lp = 0, prev = 0;
                // A clap lasts six decay constants, e.g. pitch 0.005 gives a 220-sample constant
                // and about 1323 samples in all.
                for (int i = 0; i < (int)(pitch * 6 * Rate) && j0 + i < n; i++)
                {
                    float nz = (float)(rnd.NextDouble() * 2 - 1);
                    // A one-pole low-pass; a smaller `dark` value smooths the noise more, making a
                    // duller clap.
                    lp += (nz - lp) * dark;
                    // The difference of successive low-pass outputs adds back a brighter edge.
                    float bp = lp - prev; prev = lp;
                    buf[j0 + i] += (lp * 0.6f + bp * 0.9f) * Mathf.Exp(-i / (pitch * Rate)) * loud * env;
                }
            }
        }

        // ---------- en myk, varm «vrål‑og‑hvin» ----------
        for (int w = 0; w < 9; w++)
        {
            float s = 0.3f + (float)rnd.NextDouble() * (len * 0.6f);
            float dur = 0.5f + (float)rnd.NextDouble() * 0.7f;
            float baseF = 260f + (float)rnd.NextDouble() * 260f;
            float vowel = (rnd.NextDouble() < 0.35) ? 1f : 0f;       // glidende vokal
            float ph = 0;
            // The end is capped at n, so a voice that starts late is cut off at the buffer's end.
            for (int i = (int)(s * Rate); i < Math.Min(n, (int)((s + dur) * Rate)); i++)
            {
                float t = i / (float)Rate - s;
                float env = Mathf.Sin(t / dur * Mathf.Pi) * (vowel > 0 ? 0.10f : 0.07f);
                // Gliding voices sweep from 2200 Hz up to 3100 Hz and back; the others bend up to
                // 45% above their base pitch.
                float f = vowel > 0 ? (2200f + 900f * Mathf.Sin(t / dur * Mathf.Pi)) : (baseF * (1 + 0.45f * Mathf.Sin(t / dur * Mathf.Pi * 0.9f)));
                // The phase is accumulated sample by sample, so the changing pitch stays smooth.
                ph += f / Rate;
                float ringout = vowel > 0 ? Mathf.Sin(ph * Mathf.Tau)
                    : Mathf.Sin(ph * Mathf.Tau) + 0.5f * Mathf.Sin(ph * Mathf.Tau * 2) + 0.3f * Mathf.Sin(ph * Mathf.Tau * 3) + 0.15f * (float)(rnd.NextDouble() * 2 - 1);
                // A 5.5 Hz wobble of ±15% makes the voices waver.
                buf[i] += ringout * env * (1f + 0.15f * Mathf.Sin(i / (float)Rate * Mathf.Tau * 5.5f));
            }
        }

        // ---------- a little room reverb: two delay combs ----------
        {
            int d1 = 1367, d2 = 2954;
            // Running from the end backwards means each sample adds only unmodified earlier
            // samples, giving two single echoes, about 31 ms and 67 ms, with no feedback.
            for (int i = n - 1; i >= d2; i--)
                buf[i] = buf[i] + buf[i - d1] * 0.28f + buf[i - d2] * 0.16f;
        }

        // Starting the peak at 0.0001 avoids dividing by zero if the buffer is silent.
        float peak = 0.0001f; foreach (var v in buf) peak = Math.Max(peak, Math.Abs(v));
        // Scales the loudest sample to 0.85 of full scale; the j >= n guard covers rounding at the
        // last sample.
        return Make(len,t =>  { int j = (int)(t * Rate); return j >= n ? 0f : buf[j] / peak * 0.85f; }, Rate);
    }

    /// <summary>Defeat: a slow funereal descending phrase — held notes, short silences,
    /// gentle vibrato so the last note lingers in the ear.</summary>
    AudioStreamWav MakeDefeat()
    {
        // a descending chromatic line, deep and brown — a final resolution on the bottom
        var notes = new[] { 233.08f, 220.00f, 207.65f, 196.00f };
        var at    = new[] { 0f, 0.42f, 0.84f, 1.26f };
        // Each short note lasts 0.38 s of its 0.42 s spacing, leaving 40 ms of silence between
        // notes; the last note runs from 1.26 s to 2.61 s inside the 2.8 s buffer.
        var dur   = new[] { 0.38f, 0.38f, 0.38f, 1.35f };
        // The closure keeps this phase between calls, which works because `Make` calls the wave
        // once per sample in order.
        float ph = 0f;
        return Make(2.8f, t =>
        {
            int note = -1;
            for (int k = 0; k < 4; k++) if (t >= at[k] && t < at[k] + dur[k]) note = k;
            if (note < 0) return 0f;
            float tt = t - at[note];
            // vibrato with soft onset + late pitch sag for the long final note
            float vib = note == 3 ? Mathf.Sin(tt * Mathf.Tau * 5.5f) * 0.03f * Mathf.Min(1f, tt * 2f) : 0f;
            float trem = note == 3 ? -0.04f * Mathf.Min(1f, tt / 1.2f) : 0f;
            // The last factor starts each note 1.5% flat and brings it up to pitch within 1/12 s;
            // on the last note, vibrato up to ±3% fades in while the pitch sags up to 4%.
            float f = notes[note] * (1f + vib + trem) * (0.985f + 0.015f * Mathf.Min(1f, tt * 12f));
            ph += f / Rate; // continuous phase keeps note tails clean
            // Timbre: brighter, fuller ring at the attack; warm ring-out into the sustain
            float bright = 0.5f + 0.5f * Mathf.Sin(Mathf.Min(1f, tt / 0.2f) * Mathf.Pi * 0.5f);
            float s = 0f;
            // Harmonic h has amplitude 1/h; harmonics above the second are scaled by `bright`,
            // which rises from 0.5 to 1 over the first 0.2 s.
            for (int h = 1; h <= 8; h++) s += Mathf.Sin(ph * Mathf.Tau * h) / h * (h <= 2 ? 1f : bright);
            // A 40 ms fade-in and a 125 ms fade-out before each note's end.
            float env = Mathf.Min(1f, tt * 25f) * Mathf.Min(1f, (dur[note] - tt) * 8f);
            return s * env * 0.32f;
        }, Rate);
    }

    // ---------- Play with throttling (only slight pitch variation for tactile sounds) ----------
    public void Play(Sfx s)    // play a sound; replacement audio is used instead of the synth when present.
    {
        float vol = App.I.Settings.SoundVolume;
        // Below this volume, nothing plays and no player is used.
        if (vol <= 0.001f) { return; } // if effects off
        if (!_streams.TryGetValue(s, out var synth)) { return; }  
        AudioStream stream = _override.GetValueOrDefault(s) ?? synth; // try replacing synth with a file found in "Assets/Audio/sfx/"
        if (s == Sfx.Hover)
        {
            ulong now = Time.GetTicksMsec();                           // if hovering over button, the respective sound cannot 
            // Unsigned tick math; a hover that comes within 60 ms of the last one is dropped and
            // does not move the window.
            if (now - _lastHover < 60) { return; }                     // play more than once in 60ms window
            _lastHover = now;
        }
        var p = _players[_next++ % _players.Count];
        p.Stream = stream;
        // Linear volume becomes decibels, e.g. 0.5 is about -6 dB.
        p.VolumeDb = Mathf.LinearToDb(vol);
        // Only these board sounds get a random pitch of 0.96 to 1.04, so repeated moves do not
        // sound identical.
        p.PitchScale = s is Sfx.Move or Sfx.Capture or Sfx.OpponentMove
            ? 0.96f + (float)_rnd.NextDouble() * 0.08f : 1f;
        p.Play();
    }

    /// <summary>
    /// Accepts a scenery but does nothing; music comes only from the playlist.
    /// </summary>
    public void SetAmbience(Scenery sc) { /* music is now played from Assets — no generative ambience */ }

    public void ApplyVolumes()
    {
        var set = App.I.Settings; // used for music volume and mute
        // The floor of 0.0001 gives -80 dB instead of negative infinity when the volume is 0.
        _music.VolumeDb = Mathf.LinearToDb(Math.Max(0.0001f, set.MusicVolume));
        // Mute, near-zero volume and the Paused state all pause the stream rather than stop it, so
        // the song resumes where it left off.
        _music.StreamPaused = set.MusicMuted || set.MusicVolume <= 0.001f || Music == MusicState.Paused;
    }
}
