// STAND-IN for WinRT audio (Windows.Media.Playback.MediaPlayer, Windows.Media.Core.MediaSource,
// Windows.Media.Devices.MediaDevice, Windows.Devices.Enumeration.DeviceInformation and
// Stream.AsRandomAccessStream), which is not served for net48 here. Only the members
// NativeCallSounds uses. Nothing is decoded or heard:
//   - a player keeps the state the code sets; setting a source raises MediaOpened (MediaFailed for
//     an empty source) shortly after, as a real player does;
//   - each Play/Pause is written to standard output as "[audio] play|pause <source> vol=.. loop=..
//     out=.."; a source shows its content type, size and first bytes as text;
//   - a non-looping sound raises MediaEnded once it has played its length (its size at 128 kbit/s);
//   - the device list is one default output device.
using System.Globalization;
using System.Text;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Devices;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream
    {
        Stream AsStreamForRead();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamAdapter(stream);

        private sealed class StreamAdapter(Stream stream) : IRandomAccessStream
        {
            public Stream AsStreamForRead() => stream;
        }
    }
}

namespace Windows.Media.Core
{
    public sealed class MediaSource
    {
        private readonly string _text;
        private MediaSource(string contentType, byte[] head, long length)
        {
            Length = length;
            var shown = Encoding.ASCII.GetString(head).Select(c => c is >= ' ' and <= '~' ? c : '.').ToArray();
            _text = $"{contentType} {length} bytes \"{new string(shown)}\"";
        }

        internal long Length { get; }

        public static MediaSource CreateFromStream(IRandomAccessStream stream, string contentType)
        {
            var s = stream.AsStreamForRead();
            var length = s.Length - s.Position;
            var head = new byte[Math.Min(24, length)];
            s.Read(head, 0, head.Length);
            return new MediaSource(contentType, head, length);
        }

        public override string ToString() => _text;
    }
}

namespace Windows.Media.Playback
{
    public enum MediaPlayerError { Unknown, Aborted, NetworkError, DecodingError, SourceNotSupported }

    public sealed class MediaPlayerFailedEventArgs(MediaPlayerError error, string errorMessage)
    {
        public MediaPlayerError Error { get; } = error;
        public string ErrorMessage { get; } = errorMessage;
    }

    public sealed class MediaPlaybackCommandManager
    {
        public bool IsEnabled { get; set; } = true;
    }

    public sealed class MediaPlayer : IDisposable
    {
        private readonly object _gate = new();
        private MediaSource? _source;
        private Timer? _end;
        private int _gen; // bumped by Pause/Source/Dispose so a pending end of an older play is ignored

        public MediaPlaybackCommandManager CommandManager { get; } = new();
        public bool AutoPlay { get; set; } = true;
        public double Volume { get; set; } = 1.0;
        public bool IsLoopingEnabled { get; set; }
        public DeviceInformation? AudioDevice { get; set; }

        public event TypedEventHandler<MediaPlayer, object?>? MediaOpened;
        public event TypedEventHandler<MediaPlayer, object?>? MediaEnded;
        public event TypedEventHandler<MediaPlayer, MediaPlayerFailedEventArgs>? MediaFailed;

        public MediaSource? Source
        {
            get => _source;
            set
            {
                lock (_gate) { CancelEnd(); _source = value; }
                if (value is null) return;
                Task.Run(() =>
                {
                    if (value.Length == 0) { MediaFailed?.Invoke(this, new(MediaPlayerError.SourceNotSupported, "The source holds no data.")); return; }
                    MediaOpened?.Invoke(this, null);
                    if (AutoPlay) Play();
                });
            }
        }

        public void Play()
        {
            lock (_gate)
            {
                if (_source is not { } s) return;
                CancelEnd();
                Write("play", s);
                var gen = _gen;
                if (!IsLoopingEnabled) _end = new Timer(_ => Ended(gen), null, s.Length * 8 / 128, Timeout.Infinite);
            }
        }

        public void Pause()
        {
            MediaSource? s;
            lock (_gate) { CancelEnd(); s = _source; }
            if (s is not null) Write("pause", s);
        }

        public void Dispose()
        {
            lock (_gate) { CancelEnd(); _source = null; }
        }

        private void Ended(int gen)
        {
            lock (_gate) { if (gen != _gen) return; CancelEnd(); }
            MediaEnded?.Invoke(this, null);
        }

        private void CancelEnd()
        {
            _gen++;
            _end?.Dispose();
            _end = null;
        }

        private void Write(string what, MediaSource s) => Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            "[audio] {0} {1} vol={2:0.00} loop={3} out={4}", what, s, Volume, IsLoopingEnabled, AudioDevice?.Name ?? "default"));
    }
}

namespace Windows.Media.Devices
{
    public enum AudioDeviceRole { Default, Communications }

    public static class MediaDevice
    {
        private const string AudioRenderSelector = "System.Devices.InterfaceClassGuid:=\"{E6327CAD-DCEC-4949-AE8A-991E976A79D2}\"";

        // The one output device serves every role.
        public static string GetDefaultAudioRenderId(AudioDeviceRole role) => DeviceInformation.All[0].Id;

        public static string GetAudioRenderSelector() => AudioRenderSelector;
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation(string id, string name)
    {
        // The machine's audio outputs: one default output device.
        internal static readonly DeviceInformation[] All = [new("{0.0.0.00000000}.{default-output}", "Speakers")];

        public string Id { get; } = id;
        public string Name { get; } = name;

        public static Task<DeviceInformation> CreateFromIdAsync(string id) =>
            Task.FromResult(All.FirstOrDefault(d => d.Id == id) ?? throw new ArgumentException($"No device with id '{id}'.", nameof(id)));

        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector) =>
            Task.FromResult<IReadOnlyList<DeviceInformation>>(selector == MediaDevice.GetAudioRenderSelector() ? All : []);
    }
}
