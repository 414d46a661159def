/*
 * Checks BRAudio against the simulated devices: the device and application lists, the
 * default-device setters, device volume and mute, per-application volume, mute and routing, and
 * the error values with their log lines. State is read back through BRAudio's getters, and in
 * Defaults and DevicesOf directly through the CSCore API. Every test that changes something sets
 * it back, so each one starts from the state that DEFAULTS and APPS describe. The helpers turn
 * that state into single strings, so one assertion compares all of it.
 */
using CSCore.CoreAudioAPI;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// The simulated devices of devices.json are one per process: tests run one at a time and put back what they change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeltaRix.Tests
{
    public class BRAudioTests
    {
        // Default playback, playback communication, recording and recording communication devices
        private const string DEFAULTS = "Speakers|Headset Earphone|Microphone|Headset Microphone";
        /// <summary>
        /// Name, process ID, volume percent and mute of each session, in the process-ID order that
        /// Applications sorts by; Chrome has two processes, one of them muted.
        /// </summary>
        private const string APPS = "Spotify 4100 80 False, Discord 5200 90 False, Chrome 6300 100 False, Chrome 6304 100 True";

        [Fact]
        public async Task ListsOnlyActiveDevicesOfEachFlowAndTheDefaults()
        {
            // Only active devices of each flow appear, in enumeration order.
            Assert.Equal(new[] { "Speakers", "Headset Earphone" }, (await BRAudio.GetAllPlaybackDevices()).Select(d => d.FriendlyName));
            Assert.Equal(new[] { "Microphone", "Headset Microphone" }, (await BRAudio.GetAllRecordingDevices()).Select(d => d.FriendlyName));
            Assert.Equal(DEFAULTS, Defaults());
        }

        /// <summary>
        /// Each row sets one of the four defaults to the other device of its flow and expects only
        /// that field to change, which leaves both fields of the flow equal; previousName then
        /// restores it.
        /// </summary>
        [Theory]
        [InlineData(0, "Headset Earphone", "Headset Earphone|Headset Earphone|Microphone|Headset Microphone", "Speakers")]
        [InlineData(1, "Speakers", "Speakers|Speakers|Microphone|Headset Microphone", "Headset Earphone")]
        [InlineData(2, "Headset Microphone", "Speakers|Headset Earphone|Headset Microphone|Headset Microphone", "Microphone")]
        [InlineData(3, "Microphone", "Speakers|Headset Earphone|Microphone|Microphone", "Headset Microphone")]
        public async Task SetsOneDefaultDeviceByNameAndLeavesTheOthers(int setterIndex, string deviceName, string defaults, string previousName)
        {
            // Delegates cannot be attribute arguments, so each row passes an index into this array
            // of setters.
            Func<string, Task<bool>> setDefault = new Func<string, Task<bool>>[]
            {
                BRAudio.SetDefaultPlaybackDeviceByDeviceFriendlyName, BRAudio.SetDefaultPlaybackCommunicationDeviceFriendlyName,
                BRAudio.SetDefaultRecordingDeviceByDeviceFriendlyName, BRAudio.SetDefaultRecordingCommunicationDeviceFriendlyName
            }[setterIndex];
            Assert.Equal(DEFAULTS, Defaults());
            Assert.True(await setDefault(deviceName));
            Assert.Equal(defaults, Defaults());
            Assert.True(await setDefault(previousName));
            Assert.Equal(DEFAULTS, Defaults());
        }

        [Fact]
        public async Task ReadsVolumeAndMuteOfTheDefaultDeviceOrOfANamedOne()
        {
            // The DEFAULT_ENDPOINT name and the empty string both read the default playback
            // device; a name reads that device.
            Assert.Equal(new[] { 50, 50, 30 }, new[] { BRAudio.DEFAULT_ENDPOINT, "", "Headset Earphone" }.Select(BRAudio.GetPlaybackDeviceVolume));
            Assert.Equal(new bool?[] { false, true }, new[] { null, "Headset Microphone" }.Select(BRAudio.GetRecordingDeviceMuteStatus));
            // The expected 60 True is the Headset Microphone's state, so the getters without a
            // name must follow the new default rather than a device looked up before the change.
            await BRAudio.SetDefaultRecordingDeviceByDeviceFriendlyName("Headset Microphone");
            Assert.Equal("60 True", $"{BRAudio.GetRecordingDeviceVolume()} {BRAudio.GetRecordingDeviceMuteStatus()}");
            await BRAudio.SetDefaultRecordingDeviceByDeviceFriendlyName("Microphone");
        }

        [Fact]
        public void SetsTheVolumeWithAFadeOfTheGivenLength()
        {
            Stopwatch watch = Stopwatch.StartNew();
            BRAudio.SetPlaybackDeviceVolume(20, "Headset Earphone", 300);
            // With Fade's 20 ms steps, 300 ms gives 14 waits, about 280 ms, so the lower bound of
            // 250 shows that the call waited for the fade; 2000 bounds it above.
            Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);
            BRAudio.SetRecordingDeviceVolume(45);
            Assert.Equal("20 45", $"{BRAudio.GetPlaybackDeviceVolume("Headset Earphone")} {BRAudio.GetRecordingDeviceVolume()}");
            // Puts back the starting volumes: 30 for Headset Earphone and 70 for the recording
            // default.
            BRAudio.SetPlaybackDeviceVolume(30, "Headset Earphone");
            BRAudio.SetRecordingDeviceVolume(70);
        }

        [Fact]
        public void TogglesTheMuteOfEachFlow()
        {
            Assert.True(BRAudio.TogglePlaybackDeviceMuteStatus());
            Assert.True(BRAudio.ToggleRecordingDeviceMuteStatus("Headset Microphone"));
            // The playback default was unmuted and Headset Microphone was muted, so each toggle
            // shows as the opposite.
            Assert.Equal("True False", $"{BRAudio.GetPlaybackDeviceMuteStatus()} {BRAudio.GetRecordingDeviceMuteStatus("Headset Microphone")}");
            BRAudio.TogglePlaybackDeviceMuteStatus();
            BRAudio.ToggleRecordingDeviceMuteStatus("Headset Microphone");
        }

        [Fact]
        public async Task UnknownOrInactiveDeviceGivesTheErrorValueWithALogLineAndChangesNothing()
        {
            StringWriter log = new StringWriter();
            // Logger writes to Console.Error on each call, so redirecting it captures every line
            // the failures below write.
            Console.SetError(log);
            Assert.False(await BRAudio.SetDefaultPlaybackDeviceByDeviceFriendlyName("HDMI Output"));
            // Speakers is a playback device, so it is not found among the recording devices.
            Assert.False(await BRAudio.SetDefaultRecordingDeviceByDeviceFriendlyName("Speakers"));
            Assert.Equal(-1, BRAudio.GetPlaybackDeviceVolume("HDMI Output"));
            BRAudio.SetRecordingDeviceVolume(10, "Nothing");
            Assert.Null(BRAudio.GetRecordingDeviceMuteStatus("Nothing"));
            Assert.False(BRAudio.TogglePlaybackDeviceMuteStatus("Nothing"));
            // Six failing calls, including the void setter, are expected to give exactly six
            // warning or error lines.
            Assert.Equal(6, ErrorLines(log));
            Assert.Equal(DEFAULTS, Defaults());
            // Nothing changed: the recording default keeps its 70 and the playback default is
            // still unmuted.
            Assert.Equal("70 False", $"{BRAudio.GetRecordingDeviceVolume()} {BRAudio.GetPlaybackDeviceMuteStatus()}");
        }

        [Fact]
        public async Task ListsEverySessionOnEveryActivePlaybackDevice()
        {
            // The list spans both playback devices: Discord's session is on Headset Earphone.
            Assert.Equal(APPS, await Applications());
        }

        [Fact]
        public async Task SetsTheVolumeOfEverySessionWithAFadeKeepingItsMute()
        {
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(await BRAudio.SetAppVolume("Chrome", 30, 300));
            // Both Chrome sessions fade at once, so the whole call stays near one 300 ms fade.
            Assert.InRange(watch.ElapsedMilliseconds, 250, 2000);
            Assert.EndsWith("Chrome 6300 30 False, Chrome 6304 30 True", await Applications());
            await BRAudio.SetAppVolume("Chrome", 100, 0);
        }

        [Fact]
        public async Task AdjustsTheVolumeByAStepWithin0To100()
        {
            // 80 + 30 = 110 is clamped to 100; then 100 - 150 = -50 is clamped to 0; adding 80
            // restores 80.
            Assert.True(await BRAudio.AdjustAppVolume("Spotify", 30));
            Assert.StartsWith("Spotify 4100 100 False", await Applications());
            Assert.True(await BRAudio.AdjustAppVolume("Spotify", -150));
            Assert.StartsWith("Spotify 4100 0 False", await Applications());
            await BRAudio.AdjustAppVolume("Spotify", 80);
            Assert.Equal(APPS, await Applications());
        }

        [Fact]
        public async Task TogglesTheMuteOfEverySessionOfTheApplication()
        {
            Assert.True(await BRAudio.ToggleAppMute("Chrome"));
            // Each session flips on its own: 6300 goes from unmuted to muted and 6304 the other
            // way.
            Assert.EndsWith("Chrome 6300 100 True, Chrome 6304 100 False", await Applications());
            await BRAudio.ToggleAppMute("Chrome");
        }

        [Fact]
        public async Task RoutesEveryProcessOfTheApplicationToTheNamedDeviceAndBackToTheDefault()
        {
            Assert.True(await BRAudio.SetAppPlaybackDeviceByDeviceFriendlyName("Chrome", "Headset Earphone"));
            // Both Chrome processes move, while Spotify, process 4100, stays on Speakers.
            Assert.Equal("Speakers Headset Earphone Headset Earphone", DevicesOf(4100, 6300, 6304));
            // Without a device name the processes go back to the default playback device,
            // Speakers.
            Assert.True(await BRAudio.SetAppPlaybackDeviceByDeviceFriendlyName("Chrome"));
            Assert.Equal("Speakers Speakers Speakers", DevicesOf(4100, 6300, 6304));
        }

        [Fact]
        public async Task RoutesOneProcessById()
        {
            Assert.True(await BRAudio.SetAppPlaybackDeviceByProcessId(6304, "Headset Earphone"));
            Assert.Equal("Speakers Headset Earphone", DevicesOf(6300, 6304));
            Assert.True(await BRAudio.SetAppPlaybackDeviceByProcessId(6304));
            Assert.Equal("Speakers Speakers", DevicesOf(6300, 6304));
        }

        [Fact]
        public async Task UnknownApplicationProcessOrDeviceGivesFalseWithALogLineAndMovesNothing()
        {
            StringWriter log = new StringWriter();
            Console.SetError(log);
            Assert.False(await BRAudio.ToggleAppMute("Nothing"));
            Assert.False(await BRAudio.SetAppPlaybackDeviceByDeviceFriendlyName("Nothing", "Speakers"));
            Assert.False(await BRAudio.SetAppPlaybackDeviceByDeviceFriendlyName("Discord", "HDMI Output"));
            Assert.False(await BRAudio.SetAppPlaybackDeviceByProcessId(9999, "Speakers"));
            Assert.False(await BRAudio.SetAppPlaybackDeviceByProcessId(5200, "Nothing"));
            // Five failing calls give five log lines, and Discord's session, every volume and
            // every mute stay unchanged.
            Assert.Equal(5, ErrorLines(log));
            Assert.Equal("Headset Earphone", DevicesOf(5200));
            Assert.Equal(APPS, await Applications());
        }

        /// <summary>
        /// Logger prints the level between spaces after the time, so the space-padded names match
        /// only level fields.
        /// </summary>
        private static int ErrorLines(StringWriter log) => log.ToString().Split('\n').Count(line => line.Contains(" WARN ") || line.Contains(" ERROR "));

        /// <summary>
        /// The fourth field, the recording communication device, is read directly through the
        /// CSCore enumerator.
        /// </summary>
        private static string Defaults() =>
            $"{BRAudio.GetDefaultPlaybackDeviceName()}|{BRAudio.GetDefaultCommunicationDeviceName()}|{BRAudio.GetDefaultRecordingDeviceName()}|"
            + new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).FriendlyName;

        /// <summary>
        /// Sorting by process ID keeps the string independent of the order in which devices and
        /// sessions are enumerated.
        /// </summary>
        private static async Task<string> Applications() =>
            string.Join(", ", (await BRAudio.GetVolumeApplications()).OrderBy(a => a.ProcessId).Select(a => $"{a.Name} {a.ProcessId} {a.Volume} {a.IsMuted}"));

        // The playback device of each process's session, read through the CSCore API
        private static string DevicesOf(params int[] processIds) =>
            string.Join(" ", processIds.Select(processId => new MMDeviceEnumerator().EnumAudioEndpoints(DataFlow.Render, DeviceState.Active)
                .Single(device => AudioSessionManager2.FromMMDevice(device).GetSessionEnumerator()
                    .Any(session => session.QueryInterface<AudioSessionControl2>().ProcessID == processId)).FriendlyName));
    }
}
