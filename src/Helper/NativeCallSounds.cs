/*
 * Plays call sounds, ringtones and notification sounds natively through Windows MediaPlayer. They
 * are started either by JSON actions that web views send to TryHandle or by direct calls. The
 * sounds are MP3s embedded as manifest resources: their bytes are cached once, and a player can be
 * opened ahead of time ("warmed") per sound so that Play only has to call Play(). Each of the four
 * channels holds at most one Playing entry in a shared dictionary. A new Play on a channel
 * releases the old entry, and entries also leave through Stop, StopOwner, StopAll, media end or
 * failure, or a one-shot max-duration timer. One lock guards the channel and warm dictionaries,
 * the cached prefs and the chosen output device, while player disposal runs afterwards on the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Core;
using Windows.Media.Devices;
using Windows.Media.Playback;

namespace BrameNex.Helper;

public static class NativeCallSounds
{
    // chuna hua ringtone + volumes yahan save hote hain
    internal static string PrefsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarriToApp", "ringtone-settings.json");

    /// <summary>
    /// Notification ki awaaz ka level → final volume (0..1).
    /// high = 100%, medium = pushVolume, low = 60% of pushVolume.
    /// </summary>
    internal static double NotificationVolumeFor(string level, int pushVolume)
    {
        // pushVolume is clamped to 0..100 first. Worked values: "low" with 83 gives
        // round(49.8)=50, so 0.5; "medium" with 83 gives 0.83; "high" gives 1.0 whatever
        // pushVolume is.
        pushVolume = Math.Min(Math.Max(pushVolume, 0), DefaultIncomingVolume);
        // Any level other than "high" or "low", including null or an unknown string, takes the
        // medium branch.
        int effective = level switch
        {
            "high" => DefaultIncomingVolume,             // seedha 100%
            "low" => (int)Math.Round(pushVolume * 0.6),  // 0.60 × push%
            _ => pushVolume,                              // "medium" → push% seedha
        };
        return effective / 100.0;
    }

    // maxMs ki hadd — failsafe, awaaz kabhi atak na sake.
    private const int DefaultMaxMs = 60_000;
    /// <summary>
    /// Play clamps every positive maxMs into MinMaxMs..CapMaxMs (500..160000 ms); zero or a
    /// negative value becomes DefaultMaxMs first.
    /// </summary>
    private const int MinMaxMs = 500;
    private const int CapMaxMs = 160_000;

    /// <summary>Ringtone setting ki ids — resource `Ringtones/ringtone_&lt;id&gt;.mp3` ("default" ⇒ ringtone.mp3).</summary>
    public static readonly string[] RingtoneIds =
        ["default", "original", "bling", "arcade", "amiable", "bell", "metro", "calm", "caribbean"];
    /// <summary>
    /// Besides being the incoming default, 100 is the upper bound of every percentage clamp in this
    /// class.
    /// </summary>
    public const int DefaultIncomingVolume = 100;

    /// <summary>
    /// A script string that sets a global flag to 1 on the page's window object; nothing in this
    /// class runs it.
    /// </summary>
    public const string FlagScript = "window.__garritoNativeCallSounds = 1;";

    /// <summary>Push (native notification) ki default awaaz — 83%.</summary>
    public const int DefaultPushVolume = 83;

    /// <summary>
    /// Guards _channels, _warm, _output, the _outputGen comparison and _prefs; _bytes is guarded by
    /// locking itself instead.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Keyed by channel name ("ring", "tone", "preview", "notify"), so a channel never has two live
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, Playing> _channels = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by resolved sound name, with at most one warmed player per sound; TakeWarm removes the
    /// entry it hands out, so a player is never shared.
    /// </summary>
    private static readonly Dictionary<string, Warm> _warm = new(StringComparer.Ordinal);
    private static DeviceInformation? _output;  // null = Windows ka default output
    /// <summary>
    /// Each SetOutputAsync call increments this, and only the call whose number is still current
    /// when it finishes applies its device.
    /// </summary>
    private static int _outputGen;              // output superseded ho gaya to purana baad me aaye toh asar na kare
    /// <summary>
    /// Loaded once and then reused, so later edits to the file on disk are not seen during this
    /// process.
    /// </summary>
    private static Prefs? _prefs;               // cache — ringtone-settings.json file se

    // DLL me embedded awaazein
    private const string ResourcePrefix = "GarritoSounds.";
    private static readonly System.Reflection.Assembly _asm = typeof(NativeCallSounds).Assembly;
    /// <summary>
    /// Built on the first SoundExists call; Lazy's default mode runs the factory once even when
    /// several threads race.
    /// </summary>
    private static readonly Lazy<HashSet<string>> _resources = new(() =>
        new HashSet<string>(_asm.GetManifestResourceNames().Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)),
            StringComparer.Ordinal));
    /// <summary>
    /// Keyed by full resource name; each array is read once and then shared by every MediaSource
    /// made from it.
    /// </summary>
    private static readonly Dictionary<string, byte[]> _bytes = new(StringComparer.Ordinal);

    /// <summary>
    /// One live sound on a channel. Release pauses it, disposes its timer and disposes its player,
    /// so an entry must be removed from _channels before it is released.
    /// </summary>
    private sealed class Playing
    {
        public MediaPlayer Player = null!;
        public string Id = null!;
        public string Owner = null!;   // the webview that asked — its link went away ⇒ so does its sound
        public string Channel = null!;
        public string Sound = null!;   // resolved: "default" ya id, "endCall"
        public bool FollowsIncomingVolume; // incoming volume badle to iska volume bhi badle
        public Timer? MaxTimer;
    }

    // Pre-warmed player — Opened = MediaOpened aa chuka, ab sirf Play() karo.
    private sealed class Warm
    {
        public MediaPlayer Player = null!;
        /// <summary>
        /// Set from the MediaOpened handler, which does not take _lock, and read by TakeWarm on
        /// other threads.
        /// </summary>
        public volatile bool Opened;
    }

    /// <summary>
    /// Shape of the settings JSON. Null fields mean the user never chose, which
    /// TryPlayNotificationSound treats differently from an explicit false.
    /// </summary>
    private sealed class Prefs
    {
        public string? Ringtone { get; set; }
        public int? IncomingVolume { get; set; }
        public bool? NotificationEnabled { get; set; }
        public string? NotificationLevel { get; set; }
        public int? NotificationVolume { get; set; }
    }

    /// <summary>
    /// True only when both the default ringtone and the end-call sound are embedded; it gates
    /// Prewarm and TryPlayNotificationSound.
    /// </summary>
    public static bool IsAvailable => SoundExists("default") && SoundExists("endCall");

    /// <summary>
    /// Caller must hold _lock. A missing or unreadable file, or one holding JSON null, leaves an
    /// empty Prefs cached, and the file is not read again.
    /// </summary>
    private static Prefs LoadPrefsLocked()
    {
        if (_prefs is not null) return _prefs;
        try
        {
            if (File.Exists(PrefsPath))
                _prefs = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(PrefsPath));
        }
        catch (Exception ex)
        {
            Log("WARN", $"ringtone-settings.json parh nahi saka: {ex.Message}");
        }
        return _prefs ?? (_prefs = new Prefs());
    }

    /// <summary>
    /// Caller must hold _lock. The JSON goes to a .tmp file first and is then swapped in with
    /// File.Replace, or moved when no file exists yet, so the settings file is replaced whole;
    /// errors are only logged.
    /// </summary>
    private static void SavePrefsLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            var tmp = PrefsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_prefs));
            if (File.Exists(PrefsPath)) File.Replace(tmp, PrefsPath, null); else File.Move(tmp, PrefsPath);
        }
        catch (Exception ex)
        {
            Log("WARN", $"ringtone-settings.json likh nahi saka: {ex.Message}");
        }
    }

    /// <summary>Abhi chunna hua incoming ringtone id — file gayab/out-of-list ⇒ "default"</summary>
    public static string SelectedRingtone
    {
        get
        {
            string chosen;
            lock (_lock) chosen = LoadPrefsLocked().Ringtone ?? "";
            // Falls back to "default" when the stored id is empty, not in RingtoneIds, or has no
            // embedded file.
            return IsRingtoneId(chosen) && SoundExists(chosen) ? chosen : "default";
        }
    }

    public static int IncomingVolume
    {
        // Unset means 100; stored values are clamped to 0..100 on every read.
        get { lock (_lock) return Math.Min(Math.Max(LoadPrefsLocked().IncomingVolume ?? DefaultIncomingVolume, 0), DefaultIncomingVolume); }
    }

    public static void SetIncomingRingtone(string? id)
    {
        // A null or unknown id is logged and ignored without touching prefs.
        if (!IsRingtoneId(id))
        {
            Log("WARN", $"setIncomingRingtone: anjaan '{id}'");
            return;
        }
        lock (_lock)
        {
            var p = LoadPrefsLocked();
            // Choosing the current ringtone again writes nothing and warms nothing.
            if (p.Ringtone == id) return;
            p.Ringtone = id;
            SavePrefsLocked();
        }
        Log("INFO", $"incoming ringtone → {id}" + (SoundExists(id!) ? "" : " (file nahi — Default bajegi)"));
        // Runs outside the lock on the thread pool and warms whatever "incoming" now resolves to,
        // which is "default" if the chosen file is missing.
        _ = Task.Run(() => WarmOne(ResolveSound("incoming"))); // naya ringtone turant warm
    }

    public static void SetIncomingVolume(int percent)
    {
        // For example, 150 becomes 100 and -5 becomes 0.
        percent = Math.Min(Math.Max(percent, 0), DefaultIncomingVolume);
        List<Playing> followers;
        lock (_lock)
        {
            var p = LoadPrefsLocked();
            if (p.IncomingVolume != percent) { p.IncomingVolume = percent; SavePrefsLocked(); }
            // chal raha incoming khud-ba-khud isi volume par aa jaye
            followers = _channels.Values.Where(x => x.FollowsIncomingVolume).ToList();
        }
        // Only entries flagged FollowsIncomingVolume change: incoming sounds started without an
        // explicit volume, and previews. A failing player is skipped so the others still update.
        foreach (var f in followers) { try { f.Player.Volume = percent / 100.0; } catch { } }
        // Stop gets the entry's id, so a preview started after followers was collected is not
        // stopped.
        if (percent == 0)
            // volume 0 ⇒ preview roko, warna bajta rehta
            foreach (var f in followers.Where(x => x.Channel == "preview"))
                Stop("preview", f.Id, "volume 0");
    }

    /// <summary>Settings ‣ Notification Sound ki setting save karo</summary>
    public static void SetNotificationSound(bool enabled, string? level, int? volume)
    {
        // Any level other than "low" or "high" is stored as "medium"; a null volume becomes 83,
        // and every volume is clamped to 0..100.
        level = level is "low" or "high" ? level : "medium";
        var pv = Math.Min(Math.Max(volume ?? DefaultPushVolume, 0), DefaultIncomingVolume);
        lock (_lock)
        {
            var p = LoadPrefsLocked();
            // An identical setting returns early with no save, log or warm.
            if (p.NotificationEnabled == enabled && p.NotificationLevel == level && p.NotificationVolume == pv) return;
            p.NotificationEnabled = enabled;
            p.NotificationLevel = level;
            p.NotificationVolume = pv;
            SavePrefsLocked();
        }
        Log("INFO", $"notification sound → {(enabled ? level : "off")}, push volume {pv}");
        if (enabled) _ = Task.Run(() => WarmOne("notification")); // warm
    }

    /// <summary>
    /// Toast ke saath native notification awaaz bajao.
    /// True ⇒ handle ho gaya (bajaya, ya setting Off hai).
    /// False ⇒ awaaz nahi ya setting abhi chuni nahi — caller bajaye.
    /// </summary>
    public static bool TryPlayNotificationSound(string owner)
    {
        // False lets the caller play its own sound when the native files are missing.
        if (!IsAvailable || !SoundExists("notification")) return false;
        bool? enabled;
        string level;
        int pushVolume;
        lock (_lock)
        {
            var p = LoadPrefsLocked();
            enabled = p.NotificationEnabled;
            level = p.NotificationLevel ?? "medium";
            pushVolume = Math.Min(Math.Max(p.NotificationVolume ?? DefaultPushVolume, 0), DefaultIncomingVolume);
        }
        // Null means the user never chose, so the decision is handed back to the caller.
        if (enabled is null) return false;        // abhi tak chuna nahi → caller bajaye
        if (enabled == false)
        {
            Log("INFO", "push sound off (Settings → Notification Sound) — toast khamosh");
            return true;
        }
        // Plays once on the notify channel with a 5000 ms cap, replacing whatever was playing on
        // notify.
        Play(owner, "notify", "notification", false, NotificationVolumeFor(level, pushVolume), 5000, null);
        return true;
    }

    /// <summary>Picker ka preview — chuna hua level + volume</summary>
    public static void PreviewNotificationSound(string owner)
    {
        bool? enabled; string level; int pushVolume;
        lock (_lock)
        {
            var p = LoadPrefsLocked();
            enabled = p.NotificationEnabled;
            level = p.NotificationLevel ?? "medium";
            pushVolume = Math.Min(Math.Max(p.NotificationVolume ?? DefaultPushVolume, 0), DefaultIncomingVolume);
        }
        // abhi tak chuna hi nahi — tab bhi default level/volume se bajao
        if (enabled == false) return; // 'Off' ⇒ khamosh
        // There is no IsAvailable check here; Play itself logs and returns when the notification
        // file is missing.
        Play(owner, "notify", "notification", false, NotificationVolumeFor(level, pushVolume), 5000, null);
    }

    /// <summary>Call sound / ringtone / notification sound ke actions. Anjaan action ⇒ false.</summary>
    public static bool TryHandle(string action, JsonElement root, string owner)
    {
        // Returns false only for unknown actions. A known action returns true even when its data
        // is missing or its handler throws.
        if (action is not ("playCallSound" or "stopCallSound" or "setCallSoundVolume" or "setCallSoundOutput"
            or "setRingtoneVolumes" or "setIncomingRingtone" or "stopRingtonePreview" or "previewIncomingRingtone"
            or "setNotificationSound" or "previewNotificationSound"))
            return false;

        JsonElement d = default;
        bool has = false;
        // These local helpers read from d only once has is true; a missing key or wrong JSON type
        // gives null, or false for Bool, which is true only for a JSON true.
        string? Str(string k) => has && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        double? NumOrNull(string k) => has && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) ? n : null;
        bool Bool(string k) => has && d.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

        try
        {
            // A missing or non-object "data" leaves has false, so every helper then yields null or
            // false.
            d = root.TryGetProperty("data", out var dd) && dd.ValueKind == JsonValueKind.Object ? dd : default;
            has = d.ValueKind == JsonValueKind.Object;

            switch (action)
            {
                case "playCallSound":
                    // A missing channel passes null, which IsChannel rejects with a warning. A
                    // missing maxMs means 60000 ms, and a missing volume lets Play choose its
                    // default.
                    Play(owner, Str("channel")!, Str("sound"), Bool("loop"), NumOrNull("volume"), (int)(NumOrNull("maxMs") ?? DefaultMaxMs), Str("id"));
                    break;
                case "stopCallSound":
                    // With no id, whatever is on the channel is stopped.
                    Stop(Str("channel")!, Str("id"), $"React ({owner})");
                    break;
                case "setCallSoundVolume":
                    // A missing volume means full volume, 1.0.
                    SetVolume(Str("channel")!, NumOrNull("volume") ?? 1.0);
                    break;
                case "setCallSoundOutput":
                    // Not awaited, so the handler returns before the device lookup finishes.
                    _ = SetOutputAsync(Str("deviceId"), Str("label"));
                    break;
                case "setIncomingRingtone":
                    SetIncomingRingtone(Str("ringtone"));
                    break;
                case "setRingtoneVolumes":
                    // Only data.volumes.incomingRingtone is used, rounded to an int; for example
                    // 72.6 becomes 73.
                    if (has && d.TryGetProperty("volumes", out var vols) && vols.ValueKind == JsonValueKind.Object
                        && vols.TryGetProperty("incomingRingtone", out var iv) && iv.ValueKind == JsonValueKind.Number
                        && iv.TryGetDouble(out var ivN))
                        SetIncomingVolume((int)Math.Round(ivN));
                    break;
                case "previewIncomingRingtone":
                    PreviewRingtone(owner, Str("ringtone"));
                    break;
                case "stopRingtonePreview":
                    Stop("preview", null, $"stopRingtonePreview ({owner})");
                    break;
                case "setNotificationSound":
                    // Notifications count as enabled unless "enabled" is explicitly JSON false; a
                    // missing field or missing data means enabled.
                    bool enabled = !has || !d.TryGetProperty("enabled", out var e) || e.ValueKind != JsonValueKind.False;
                    var level = Str("level");
                    var volumeNum = NumOrNull("volume");
                    // Math.Round rounds halves to even: 82.5 becomes 82 and 83.5 becomes 84.
                    int? volume = volumeNum is { } vn ? (int)Math.Round(vn) : null;
                    SetNotificationSound(enabled, level, volume);
                    break;
                case "previewNotificationSound":
                    PreviewNotificationSound(owner);
                    break;
            }
        }
        catch (Exception ex) { Log("WARN", $"{action} failed: {ex.Message}"); }
        // True is returned after any known action, including ones whose failure was only logged.
        return true;
    }

    // chuna hua ringtone incoming volume par preview karo (owner = webview ka naam)
    public static void PreviewRingtone(string owner, string? id)
    {
        if (!IsRingtoneId(id)) { Log("WARN", $"preview: anjaan ringtone '{id}'"); return; }
        if (!SoundExists(id!)) { Log("WARN", $"preview: '{id}' ki file nahi"); return; }
        var volume = IncomingVolume;
        // At volume 0 nothing is started, so a silent preview never occupies the channel.
        if (volume <= 0) { Log("INFO", $"preview {id} skip — volume 0"); return; }
        // The preview does not loop, so MediaEnded stops it; CapMaxMs is only the failsafe.
        Play(owner, "preview", id!, false, volume / 100.0, CapMaxMs, null);
    }

    /// <summary>JS ke loop mode wala asli flow — loop = player khud loop karta hai;
    /// ye chalega jab tak stopCallSound na aaye ya maxMs na katey.</summary>
    public static void Play(string owner, string channel, string? sound, bool loop, double? volume, int maxMs, string? id)
    {
        // Unknown channels, including null, are logged and ignored.
        if (!IsChannel(channel)) { Log("WARN", $"play: anjaan channel '{channel}'"); return; }
        var isIncoming = sound == "incoming";
        // "incoming" maps to the selected ringtone and "ringtone" to "default"; other names pass
        // through unchanged.
        var resolved = ResolveSound(sound);
        if (!SoundExists(resolved))
        {
            Log("WARN", $"play: '{sound}' ki awaaz DLL me nahi ({ResourceName(resolved) ?? "-"})");
            return;
        }

        if (maxMs <= 0) maxMs = DefaultMaxMs;
        // Worked values: 0 becomes 60000, 200 becomes 500, and 300000 becomes 160000.
        maxMs = Math.Min(Math.Max(maxMs, MinMaxMs), CapMaxMs);

        // An explicit volume wins. Without one, incoming uses the stored percent (83 gives 0.83)
        // and anything else plays at 1.0.
        var vol = volume ?? (isIncoming ? IncomingVolume / 100.0 : 1.0);
        // NaN or infinity becomes 1.0; other values are clamped, so 1.4 becomes 1.0 and -0.2
        // becomes 0.0.
        vol = !double.IsNaN(vol) && !double.IsInfinity(vol) ? Math.Min(Math.Max(vol, 0.0), 1.0) : 1.0;
        // A generated id lets the end, failure and timer callbacks match only this entry.
        if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N");
        var followsIncomingVolume = (isIncoming && volume is null) || channel == "preview";

        Playing? old, oldPreview = null;
        DeviceInformation? output;
        lock (_lock)
        {
            // A preview is refused while a ring or tone entry exists, so it never plays over a
            // call sound.
            if (channel == "preview"
                && (_channels.ContainsKey("ring") || _channels.ContainsKey("tone")))
            {
                // call ki awaaz baj rahi ho to preview mat bajao
                Log("INFO", "preview skip — call ki awaaz baj rahi hai");
                return;
            }

            // Old entries are taken out under the lock and released after it, because Release
            // calls the player and logs.
            old = TakeLocked(channel);
            // Starting ring or tone also ends a running preview.
            if (channel is "ring" or "tone") oldPreview = TakeLocked("preview"); // call shuru ⇒ preview band
            output = _output;
        }
        Release(old, "naye play ne hataya");
        Release(oldPreview, "call ki awaaz shuru");

        MediaPlayer? p = null;
        Playing? cur = null;
        try
        {
            // A warm player already has its Source open; a cold player gets its Source a few lines
            // below.
            p = TakeWarm(resolved); // pre-warmed hai? ⇒ turant play, warna abhi banao
            var warm = p is not null;
            p ??= NewPlayer();
            // If the device cannot be set, the sound still plays on the Windows default output.
            try { if (output is not null) p.AudioDevice = output; }
            catch (Exception ex) { Log("WARN", $"AudioDevice '{output!.Name}' set nahi hua: {ex.Message} — Windows default"); }
            p.IsLoopingEnabled = loop;
            p.Volume = vol;
            if (!warm) p.Source = SourceFor(resolved);

            // Handlers capture this id and channel. If a newer sound has taken the channel, Stop's
            // id check makes them do nothing.
            cur = new Playing { Player = p, Id = id!, Owner = owner, Channel = channel, Sound = resolved, FollowsIncomingVolume = followsIncomingVolume };
            var cId = id!; var cCh = channel;
            p.MediaFailed += (_, e) =>
            {
                Log("WARN", $"{cCh}/{resolved} MediaFailed: {e.Error} {e.ErrorMessage}");
                Stop(cCh, cId, "MediaFailed");
            };
            // A looping player never raises MediaEnded, so it ends only through Stop or the max
            // timer.
            if (!loop) p.MediaEnded += (_, _) => Stop(cCh, cId, "khatam");
            // One-shot timer: due after maxMs and never repeating.
            cur.MaxTimer = new Timer(_ => Stop(cCh, cId, $"maxMs {maxMs}ms failsafe"), null, maxMs, Timeout.Infinite);

            lock (_lock)
            {
                // A second take catches another Play that registered on this channel since the
                // first lock; the later caller wins.
                old = TakeLocked(channel); // koi aur player isi beech baj gaya ho to uska bhi hisaab
                _channels[channel] = cur;
            }
            Release(old, "naye play ne hataya");

            // Play is started only after registration, so an immediate MediaEnded or MediaFailed
            // finds the entry to stop.
            p.Play();
            Log("INFO", $"play {channel}/{resolved}{(isIncoming ? " (incoming)" : "")} loop={loop} vol={vol:0.00} max={maxMs}ms owner={owner} out={output?.Name ?? "Windows default"} {(warm ? "warm" : "COLD (warm player tayyar nahi tha)")}");
            // Replaces the warm player just consumed, so the next play of this sound can start
            // warm.
            _ = Task.Run(() => WarmOne(resolved)); // bajao tab agla tayyar karo — har call warm mile
        }
        catch (Exception ex)
        {
            Log("WARN", $"play {channel}/{resolved} failed: {ex.Message}");
            // Once cur exists, cleanup goes through Stop by id; before that, only the bare player
            // is disposed.
            if (cur is not null) Stop(channel, id, "play failed"); // remove vagairah ek hi jagah
            else { try { p?.Dispose(); } catch { } } // dict me gaya nahi abhi
        }
    }

    /// <summary>id diya ho to sirf wahi awaaz rokta hai</summary>
    public static void Stop(string channel, string? id, string why)
    {
        // Only the listed channels are accepted; a null channel returns here.
        if (!IsChannel(channel)) return;
        Playing? cur;
        lock (_lock)
        {
            if (!_channels.TryGetValue(channel, out cur)) return;
            // With an id, a different current id means a newer sound owns the channel, and it is
            // left playing.
            if (!string.IsNullOrEmpty(id) && cur.Id != id) return;
            _channels.Remove(channel);
        }
        Release(cur, why);
    }

    /// <summary>Is webview (owner) ki saari awaazein rokta hai.</summary>
    public static void StopOwner(string owner, string why)
    {
        List<Playing> taken;
        lock (_lock)
        {
            // Entries are matched by ordinal owner equality and removed under the lock; release
            // happens after it.
            taken = _channels.Values.Where(p => p.Owner == owner).ToList();
            foreach (var p in taken) _channels.Remove(p.Channel);
        }
        foreach (var p in taken) Release(p, why);
    }

    /// <summary>Saari awaazein band.</summary>
    public static void StopAll(string why)
    {
        List<Playing> taken;
        // Snapshots and clears all entries in one locked step, then releases them outside the
        // lock.
        lock (_lock) { taken = _channels.Values.ToList(); _channels.Clear(); }
        foreach (var p in taken) Release(p, why);
    }

    // JS se number aata hai (0..1)
    public static void SetVolume(string channel, double volume)
    {
        if (!IsChannel(channel)) return;
        // Same sanitising as Play: NaN or infinity becomes 1.0, and other values are clamped to
        // 0..1.
        volume = !double.IsNaN(volume) && !double.IsInfinity(volume) ? Math.Min(Math.Max(volume, 0.0), 1.0) : 1.0;
        Playing? cur;
        // Only the current entry changes; with no entry nothing is kept for the next sound.
        lock (_lock) _channels.TryGetValue(channel, out cur);
        if (cur is null) return;
        try { cur.Player.Volume = volume; } catch (Exception ex) { Log("WARN", $"volume {channel}: {ex.Message}"); }
    }

    /// <summary>
    /// Output change — agli awaazein aur jo pehle se baj rahi hain. label se match —
    /// pehle naam exact, phir label me naam. "communications" ⇒ Windows ka communications default;
    /// null/"default" ⇒ Windows ka default output.
    /// </summary>
    public static async Task SetOutputAsync(string? deviceId, string? label)
    {
        // The number taken here is compared with _outputGen under the lock after the awaits below.
        int gen = Interlocked.Increment(ref _outputGen);
        DeviceInformation? o = null;
        string how = "Windows default";
        try
        {
            // "communications", in any letter case, selects Windows' default communications
            // device.
            if (string.Equals(deviceId, "communications", StringComparison.OrdinalIgnoreCase))
            {
                // Windows ka communications default
                var id = MediaDevice.GetDefaultAudioRenderId(AudioDeviceRole.Communications);
                if (!string.IsNullOrEmpty(id)) { o = await DeviceInformation.CreateFromIdAsync(id); how = "communications default"; }
            }
            else if (!string.IsNullOrWhiteSpace(label) && !string.Equals(deviceId, "default", StringComparison.OrdinalIgnoreCase))
            {
                // Used only when a label is given and deviceId is not "default". Devices are
                // matched by label; deviceId itself is not looked up.
                var all = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioRenderSelector());
                // An exact name match comes first. Otherwise the first device whose name appears
                // inside the label is used, so a label "Headset (USB Audio)" matches a device
                // named "Headset".
                o = all.FirstOrDefault(d => string.Equals(d.Name, label, StringComparison.OrdinalIgnoreCase))
                    ?? all.FirstOrDefault(d => !string.IsNullOrEmpty(d.Name) && label!.IndexOf(d.Name, StringComparison.OrdinalIgnoreCase) >= 0);
                // No match leaves o null, which means the Windows default.
                how = o is not null ? "label match" : $"label '{label}' nahi mila — Windows default";
            }
        }
        catch (Exception ex) { Log("WARN", $"output dhoondte waqt: {ex.Message} — Windows default"); o = null; }

        List<Playing> playing;
        lock (_lock)
        {
            // A newer call has started since this one, so its result is dropped without touching
            // _output.
            if (gen != _outputGen) return; // iske jagah koi nayi badlai aa gayi — hamara kaam zyada purana hai
            // Null stands for the Windows default output, both here and in Play.
            _output = o;
            playing = _channels.Values.ToList();
        }
        Log("INFO", $"output → {o?.Name ?? "Windows default"} ({how}), bajti awaazein: {playing.Count}");
        // Players already sounding switch device outside the lock, and each failure is logged on
        // its own.
        foreach (var p in playing) { try { p.Player.AudioDevice = o; } catch (Exception ex) { Log("WARN", $"{p.Channel} par output badla nahi: {ex.Message}"); } }
    }

    /// <summary>
    /// Runs synchronously and only starts opening the players; Opened is set later when MediaOpened
    /// fires.
    /// </summary>
    public static void Prewarm()
    {
        if (!IsAvailable) return;
        // If the selection resolves to "default", the next call finds the key already present and
        // returns.
        WarmOne(ResolveSound("incoming")); // chuna hua incoming ringtone — pehli hi call baj aaye
        WarmOne("default");  // default ringtone
        WarmOne("endCall");
        WarmOne("notification");  // push/toast ki awaaz
    }

    // ----------------------------------------------------------------- internals

    private static MediaPlayer NewPlayer() =>
        new MediaPlayer { CommandManager = { IsEnabled = false }, AutoPlay = false };

    /// <summary>
    /// Maps a sound name to its resource, for example "bell" to
    /// GarritoSounds.Ringtones.ringtone_bell.mp3; an unknown name gives null.
    /// </summary>
    private static string? ResourceName(string sound) =>
        sound == "endCall" ? ResourcePrefix + "end-call.mp3" :
        sound == "notification" ? ResourcePrefix + "notification.mp3" :
        sound is "ringtone" or "default" ? ResourcePrefix + "ringtone.mp3" :
        IsRingtoneId(sound) ? ResourcePrefix + "Ringtones.ringtone_" + sound + ".mp3" :
        null;
    private static bool SoundExists(string sound)
    {
        // Any exception while listing the resources counts as not present.
        try { var n = ResourceName(sound); return n is not null && _resources.Value.Contains(n); }
        catch { return false; }
    }
    private static bool IsRingtoneId(string? id) => id is not null && RingtoneIds.Contains(id, StringComparer.Ordinal);

    // resource ke bytes — ek baar padho, cache karo
    private static byte[]? SoundBytes(string sound)
    {
        // Caching is keyed by resource name, so "ringtone" and "default" share one array.
        if (!SoundExists(sound)) return null;
        var key = ResourceName(sound)!;
        // The read happens under the lock, so concurrent first requests read the resource only
        // once.
        lock (_bytes)
        {
            if (_bytes.TryGetValue(key, out var b)) return b;
            using var stream = _asm.GetManifestResourceStream(key);
            if (stream is null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var buffer = ms.ToArray();
            _bytes[key] = buffer;
            return buffer;
        }
    }

    /// <summary>
    /// The stream wraps the cached array as non-writable; with no bytes the result is null.
    /// </summary>
    private static MediaSource? SourceFor(string sound) =>
        SoundBytes(sound) is { } bytes
            ? MediaSource.CreateFromStream(new MemoryStream(bytes, false).AsRandomAccessStream(), "audio/mpeg")
            : null;

    /// <summary>
    /// A null sound passes through as null, and SoundExists then rejects it.
    /// </summary>
    private static string ResolveSound(string? sound) => sound == "incoming" ? SelectedRingtone : sound == "ringtone" ? "default" : sound!;
    private static bool IsChannel(string c) => c is "ring" or "tone" or "preview" or "notify";

    /// <summary>Pre-warmed player hai — ⇒ lo (dict se nikaal do), warna null ⇒ caller cold banaye</summary>
    private static MediaPlayer? TakeWarm(string sound)
    {
        // Only opened players are taken. One still opening stays for its MediaOpened, and the
        // caller builds a cold player.
        lock (_lock)
            if (_warm.TryGetValue(sound, out var w) && w.Opened)
            {
                _warm.Remove(sound);
                return w.Player;
            }
        return null;
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private static Playing? TakeLocked(string channel)
    {
        if (_channels.TryGetValue(channel, out var e)) { _channels.Remove(channel); return e; }
        return null;
    }

    /// <summary>
    /// Release must run after the entry has left _channels.
    /// </summary>
    private static void Release(Playing? e, string why)
    {
        if (e is null) return;
        try { e.MaxTimer?.Dispose(); } catch { }
        // Pause runs synchronously so the sound stops at once; clearing the Source and disposing
        // happen on the thread pool.
        try { e.Player.Pause(); } catch { }
        Log("INFO", $"stop {e.Channel}/{e.Sound} — {why}");
        // source hatao, phir dispose — background me
        var p = e.Player;
        _ = Task.Run(() =>
        {
            try { p.Source = null; } catch { }
            try { p.Dispose(); } catch { }
        });
    }

    /// <summary>
    /// WarmOne — Source set karo, MediaOpened aane par player tayyar maana jaata hai. Play() phir sirf .Play() karta hai.
    /// MediaFailed ⇒ player dict se hatao aur phek do (leak nahi, retry agli baar).
    /// </summary>
    private static void WarmOne(string? sound)
    {
        // Fast exit here; the check is repeated under the lock before the entry is added.
        if (!SoundExists(sound!)) return;
        lock (_lock) { if (_warm.ContainsKey(sound!)) return; }
        MediaPlayer? p = null;
        try
        {
            p = NewPlayer();
            var w = new Warm { Player = p };
            // Playback is never started here, so opening only marks the player ready.
            p.MediaOpened += (_, _) => w.Opened = true;
            p.MediaFailed += (s, e) =>
            {
                bool mine;
                lock (_lock)
                {
                    // ReferenceEquals makes sure only this Warm instance is removed, not a newer
                    // one for the same sound.
                    mine = _warm.TryGetValue(sound!, out var cur) && ReferenceEquals(cur, w);
                    if (mine) _warm.Remove(sound!);
                }
                if (!mine) return; // dict me ab koi aur player hai — ye purana hai
                Log("WARN", $"warm {sound} MediaFailed: {e.Error} {e.ErrorMessage}");
                _ = Task.Run(() => { try { p!.Dispose(); } catch { } });
            };
            lock (_lock)
            {
                // Another thread warmed this sound between the two checks, so this player is
                // discarded.
                if (_warm.ContainsKey(sound!)) { p.Dispose(); return; }  // race: kisi aur ne pehle warm kar diya
                _warm[sound!] = w;
            }
            // The Source is set after registration, so a quick MediaFailed still finds and removes
            // this entry.
            p.Source = SourceFor(sound!);
        }
        catch (Exception ex)
        {
            Log("WARN", $"warm {sound} failed: {ex.Message}");
            // Removes the entry only if it still holds this player.
            lock (_lock) { if (_warm.TryGetValue(sound!, out var cur) && cur.Player == p) _warm.Remove(sound!); }
            try { p?.Dispose(); } catch { }
        }
    }

    private const string Tag = "CallSound";

    /// <summary>
    /// Exceptions from the logger are swallowed, so logging never breaks playback paths.
    /// </summary>
    private static void Log(string level, string msg) { try { AppDebugLogger.Write(level, Tag, msg); } catch { } }
}
