/*
 * Reads and changes the name, volume and mute of whole playback and recording devices. Every
 * operation ends in WithEndpoint, which picks either the named active device of the flow or the
 * default device for a role. It runs the action and turns a missing device or an exception into a
 * log line and the error value. Volume and mute go through WithEndpointVolume, which uses the
 * Multimedia default. Default devices stay cached by flow and role until DefaultEndpointsChanged
 * drops them, and Fade is shared with AppVolume.
 */
using CSCore.CoreAudioAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PeltaRix.Backend
{
    /// <summary>
    /// Names, volumes (percent) and mute status of the playback and recording devices. A device name of
    /// BRAudio.DEFAULT_ENDPOINT, null or empty means the default device; the error values are null, -1 and false.
    /// </summary>
    internal static class SystemVolume
    {
        /// <summary>
        /// With 20 ms steps a 300 ms fade has 15 steps; a fade shorter than 40 ms has a single step
        /// and no wait.
        /// </summary>
        private const int FADE_STEP_MS = 20;
        /// <summary>
        /// Keeps the default devices for reuse and owns them, disposing them only in
        /// DefaultEndpointsChanged; the dictionary is also the lock object.
        /// </summary>
        private static readonly Dictionary<(DataFlow, Role), MMDevice> defaultEndpoints = new Dictionary<(DataFlow, Role), MMDevice>();

        /// <summary>Drops the default endpoints looked up so far, so that the next call reads the new defaults</summary>
        internal static void DefaultEndpointsChanged()
        {
            lock (defaultEndpoints)
            {
                foreach (MMDevice device in defaultEndpoints.Values)
                {
                    device.Dispose();
                }
                defaultEndpoints.Clear();
            }
        }

        /// <summary>
        /// For a named device this returns the name back when that device is active and null
        /// otherwise, so it also checks that a name exists.
        /// </summary>
        internal static string GetPlaybackDeviceName(string playbackDeviceName) =>
            WithEndpoint(playbackDeviceName, DataFlow.Render, Role.Multimedia, null, device => device.FriendlyName);

        internal static string GetCommunicationDeviceName(string communicationDeviceName) =>
            WithEndpoint(communicationDeviceName, DataFlow.Render, Role.Communications, null, device => device.FriendlyName);

        internal static string GetRecordingDeviceName(string recordingDeviceName) =>
            WithEndpoint(recordingDeviceName, DataFlow.Capture, Role.Multimedia, null, device => device.FriendlyName);

        internal static int GetPlaybackDeviceVolume(string playbackDeviceName) =>
            GetDeviceVolume(playbackDeviceName, DataFlow.Render);

        internal static int GetRecordingDeviceVolume(string recordingDeviceName) =>
            GetDeviceVolume(recordingDeviceName, DataFlow.Capture);

        internal static void SetPlaybackDeviceVolume(int volume, string playbackDeviceName, int fadeLength) =>
            SetDeviceVolume(volume, playbackDeviceName, DataFlow.Render, fadeLength);

        internal static void SetRecordingDeviceVolume(int volume, string recordingDeviceName, int fadeLength) =>
            SetDeviceVolume(volume, recordingDeviceName, DataFlow.Capture, fadeLength);

        /// <summary>
        /// bool? is given explicitly so that null can be the error value, apart from false for not
        /// muted.
        /// </summary>
        internal static bool? GetPlaybackDeviceMuteStatus(string playbackDeviceName) =>
            WithEndpointVolume<bool?>(playbackDeviceName, DataFlow.Render, null, volume => volume.IsMuted);

        internal static bool? GetRecordingDeviceMuteStatus(string recordingDeviceName) =>
            WithEndpointVolume<bool?>(recordingDeviceName, DataFlow.Capture, null, volume => volume.IsMuted);

        internal static bool TogglePlaybackDeviceMuteStatus(string playbackDeviceName) =>
            WithEndpointVolume(playbackDeviceName, DataFlow.Render, false, ToggleMute);

        internal static bool ToggleRecordingDeviceMuteStatus(string recordingDeviceName) =>
            WithEndpointVolume(recordingDeviceName, DataFlow.Capture, false, ToggleMute);

        /// <summary>Moves a volume (0-1) to the target in steps over fadeLength milliseconds; at once for 0</summary>
        internal static async Task Fade(float from, float to, int fadeLength, Action<float> setVolume)
        {
            // For example, fadeLength 0 gives max(1, 0) = 1 step, which sets the target at once;
            // 300 gives 15 steps.
            int steps = Math.Max(1, fadeLength / FADE_STEP_MS);
            for (int step = 1; step <= steps; step++)
            {
                // Linear in the step: from 0.5 to 0.2 over 15 steps, step 1 sets 0.48 and step 15
                // sets 0.2, up to float rounding.
                setVolume(from + (to - from) * step / steps);
                if (step < steps)
                {
                    // There is no wait after the last step, so the task completes right after the
                    // target is set; 15 steps mean 14 waits of 20 ms, about 280 ms for a 300 ms
                    // fade.
                    await Task.Delay(fadeLength / steps).ConfigureAwait(false);
                }
            }
        }

        private static bool ToggleMute(AudioEndpointVolume volume)
        {
            volume.IsMuted = !volume.IsMuted;
            return true;
        }

        /// <summary>
        /// Percent of the scalar, rounded, e.g. 0.456 gives 46; -1 when the device is missing or
        /// reading fails.
        /// </summary>
        private static int GetDeviceVolume(string deviceName, DataFlow flow, [CallerMemberName] string caller = null) =>
            WithEndpointVolume(deviceName, flow, -1, volume => (int)Math.Round(volume.MasterVolumeLevelScalar * 100), caller);

        private static void SetDeviceVolume(int volume, string deviceName, DataFlow flow, int fadeLength, [CallerMemberName] string caller = null) =>
            WithEndpointVolume(deviceName, flow, false, endpointVolume =>
            {
                // Blocks the calling thread for the whole fade. Fade's awaits use
                // ConfigureAwait(false), so its continuations need no free caller context. A
                // failure surfaces here as an AggregateException, which WithEndpoint logs.
                Fade(endpointVolume.MasterVolumeLevelScalar, volume / 100f, fadeLength, v => endpointVolume.MasterVolumeLevelScalar = v).Wait();
                return true;
            }, caller);

        /// <summary>
        /// The volume interface is opened on each call and disposed after the action; the device
        /// itself is not disposed here.
        /// </summary>
        private static T WithEndpointVolume<T>(string deviceName, DataFlow flow, T errorValue, Func<AudioEndpointVolume, T> action, [CallerMemberName] string caller = null) =>
            WithEndpoint(deviceName, flow, Role.Multimedia, errorValue, device =>
            {
                using (AudioEndpointVolume volume = AudioEndpointVolume.FromDevice(device))
                {
                    return action(volume);
                }
            }, caller);

        /// <summary>
        /// Names are compared exactly and case-sensitively among the active devices of the flow;
        /// with two devices of the same name the first is used.
        /// </summary>
        private static T WithEndpoint<T>(string deviceName, DataFlow flow, Role role, T errorValue, Func<MMDevice, T> action, [CallerMemberName] string caller = null)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceName) || deviceName == BRAudio.DEFAULT_ENDPOINT)
                {
                    return action(GetDefaultEndpoint(flow, role));
                }

                using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
                using (MMDeviceCollection devices = enumerator.EnumAudioEndpoints(flow, DeviceState.Active))
                {
                    MMDevice device = devices.FirstOrDefault(d => d.FriendlyName == deviceName);
                    if (device == null)
                    {
                        Logger.Instance.LogMessage(TracingLevel.WARN, $"{caller} Could not find device: {deviceName}");
                        return errorValue;
                    }
                    return action(device);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"{caller} Exception: {ex}");
                return errorValue;
            }
        }

        /// <summary>
        /// If the lookup throws, nothing is stored and the next call asks again; the enumerator is
        /// disposed but the device it returned is kept.
        /// </summary>
        private static MMDevice GetDefaultEndpoint(DataFlow flow, Role role)
        {
            lock (defaultEndpoints)
            {
                if (!defaultEndpoints.TryGetValue((flow, role), out MMDevice device))
                {
                    using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
                    {
                        defaultEndpoints[(flow, role)] = device = enumerator.GetDefaultAudioEndpoint(flow, role);
                    }
                }
                return device;
            }
        }
    }
}
