using System.Reflection;
using System.Text.Json;
using BrameNex.Helper;
using Xunit;

namespace BrameNex.Tests
{
    /// <summary>The page's sound actions through NativeCallSounds.TryHandle; what plays is read from the console.</summary>
    public sealed class CallSoundsTests : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _out = new();

        public CallSoundsTests()
        {
            // Sounds left over from another test are stopped before capture begins, so their pause
            // lines don't show up in this output.
            NativeCallSounds.StopAll("test");
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            NativeCallSounds.StopAll("test");
            Console.SetOut(_console);
        }

        private string Send(string action, string data = "{}")
        {
            using var doc = JsonDocument.Parse($"{{\"action\":\"{action}\",\"data\":{data}}}");
            Assert.True(NativeCallSounds.TryHandle(doc.RootElement.GetProperty("action").GetString()!, doc.RootElement, "main"));
            return Output;
        }

        /// <summary>
        /// Lines such as the timed preview stop are written after Send returns, from another
        /// thread, so the captured text is read under a lock.
        /// </summary>
        private string Output { get { lock (Console.Out) return _out.ToString(); } }

        /// <summary>
        /// Clearing the private static cache makes the next read load the settings file again. This
        /// proves the values were really saved to disk.
        /// </summary>
        private static void DropCachedSettings() =>
            typeof(NativeCallSounds).GetField("_prefs", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        [Fact]
        public void Settings_are_saved_and_read_back()
        {
            Send("setIncomingRingtone", "{\"ringtone\":\"bell\"}");
            Send("setRingtoneVolumes", "{\"volumes\":{\"incomingRingtone\":70}}");
            Send("setNotificationSound", "{\"enabled\":true,\"level\":\"low\",\"volume\":83}");
            // The settings file must be written under the test home.
            Assert.StartsWith(TestHome.Root, NativeCallSounds.PrefsPath);
            Assert.Contains("\"bell\"", File.ReadAllText(NativeCallSounds.PrefsPath));

            DropCachedSettings();
            Assert.Equal("bell", NativeCallSounds.SelectedRingtone);
            Assert.Equal(70, NativeCallSounds.IncomingVolume);
            // low of push 83 => 0.50
            Assert.Contains("[audio] play audio/mpeg 12 bytes \"notification\" vol=0.50", Send("previewNotificationSound"));
        }

        [Fact]
        public void PlayCallSound_rings_the_chosen_ringtone_at_the_incoming_volume_until_stopped()
        {
            Send("setIncomingRingtone", "{\"ringtone\":\"bell\"}");
            Send("setRingtoneVolumes", "{\"volumes\":{\"incomingRingtone\":70}}");
            // The incoming sound uses the chosen ringtone at volume 70, which plays as 0.70 and
            // loops until stopped.
            Assert.Contains("[audio] play audio/mpeg 13 bytes \"ringtone_bell\" vol=0.70 loop=True out=default",
                Send("playCallSound", "{\"channel\":\"ring\",\"sound\":\"incoming\",\"loop\":true,\"id\":\"c1\"}"));

            Send("setCallSoundVolume", "{\"channel\":\"ring\",\"volume\":0.4}");
            // The later channel volume applies to the ringing sound, so the pause line shows 0.40.
            Assert.Contains("[audio] pause audio/mpeg 13 bytes \"ringtone_bell\" vol=0.40", Send("stopCallSound", "{\"channel\":\"ring\"}"));
        }

        [Fact]
        public void Preview_stops_at_its_maximum_length()
        {
            // maxMs 100 is raised to the 500 ms floor
            Send("playCallSound", "{\"channel\":\"preview\",\"sound\":\"calm\",\"loop\":true,\"maxMs\":100}");
            Thread.Sleep(250);
            // At 250 ms the preview is still playing, so the 100 ms was not used as given. By
            // about 1250 ms the 500 ms floor has passed.
            Assert.DoesNotContain("pause audio/mpeg 13 bytes \"ringtone_calm\"", Output);
            Thread.Sleep(1000);
            Assert.Contains("pause audio/mpeg 13 bytes \"ringtone_calm\"", Output);
        }

        [Fact]
        public void Unknown_saved_ringtone_plays_default()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NativeCallSounds.PrefsPath)!);
            // A ringtone name the app doesn't know plays the plain "ringtone" sound instead of
            // failing.
            File.WriteAllText(NativeCallSounds.PrefsPath, "{\"Ringtone\":\"retro\",\"IncomingVolume\":100}");
            DropCachedSettings();
            Assert.Contains("[audio] play audio/mpeg 8 bytes \"ringtone\" vol=1.00",
                Send("playCallSound", "{\"channel\":\"ring\",\"sound\":\"incoming\",\"loop\":true}"));
        }

        [Fact]
        public void Unknown_output_device_falls_back_to_default()
        {
            const string tone = "{\"channel\":\"tone\",\"sound\":\"endCall\"}";
            Send("setCallSoundOutput", "{\"deviceId\":\"x1\",\"label\":\"Speakers (Realtek Audio)\"}");
            // With an unknown device id, the first label still gives an output named Speakers,
            // while the second label falls back to default.
            Assert.Contains("\"end-call\" vol=1.00 loop=False out=Speakers", Send("playCallSound", tone));
            Send("setCallSoundOutput", "{\"deviceId\":\"usb-9\",\"label\":\"USB Headset\"}");
            Assert.Contains("\"end-call\" vol=1.00 loop=False out=default", Send("playCallSound", tone));
        }
    }
}
