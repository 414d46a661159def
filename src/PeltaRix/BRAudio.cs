using PeltaRix.Backend;
using PeltaRix.Wrappers;
using CSCore.CoreAudioAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PeltaRix
{
    /// <summary>
    /// Static entry point of the library. The Set... members that look a device up by friendly name
    /// never throw: they log any failure and return false. DEFAULT_ENDPOINT stands for the default
    /// device.
    /// </summary>
    public static class BRAudio
    {
        /// <summary>
        /// One AudioPolicyConfig per data flow, built when the class is first used. Building one
        /// only stores its flow, so no Windows audio object is created until a per-process device
        /// is set.
        /// </summary>
        private static readonly Dictionary<DataFlow, AudioPolicyConfig> dictAudioPolicyConfig = new Dictionary<DataFlow, AudioPolicyConfig>()
        {
            { DataFlow.Render, new AudioPolicyConfig(DataFlow.Render) },
            { DataFlow.Capture, new AudioPolicyConfig(DataFlow.Capture) },
            { DataFlow.All, new AudioPolicyConfig(DataFlow.All) }
        };


        #region Application Volume

        /// <summary>
        /// Sets the volume of an application while maintaining current mute status
        /// </summary>
        /// <param name="applicationName">Application Name</param>
        /// <param name="volumeTarget">Volume Target [0-100]</param>
        public static Task<bool> SetAppVolume(string applicationName, int volumeTarget, int fadeLength)
        {
            return AppVolume.SetAppVolume(applicationName, volumeTarget, fadeLength);
        }

        /// <summary>
        /// Gets a list of applications currently playing audio.
        /// </summary>
        /// <returns>List of applications</returns>
        public static Task<List<AudioApplication>> GetVolumeApplications()
        {
            return AppVolume.GetVolumeApplications();
        }

        /// <summary>
        /// Toggles the mute status for the given application name
        /// </summary>
        /// <param name="applicationName">Application Name</param>
        public static Task<bool> ToggleAppMute(string applicationName)
        {
            return AppVolume.ToggleAppMute(applicationName);
        }

        /// <summary>
        /// Adjusts the application volume by the volumeTarget value
        /// </summary>
        /// <param name="applicationName">Application Name</param>
        /// <param name="volumeStep">Volume step (positive or negative value)</param>
        /// <returns></returns>
        public static Task<bool> AdjustAppVolume(string applicationName, int volumeStep)
        {
            return AppVolume.AdjustAppVolume(applicationName, volumeStep);
        }

        /// <summary>
        /// Sets the app's playback device to the playback device friendly name given. Does not change the default playback device.
        /// </summary>
        /// <param name="applicationName">Application name</param>
        /// <param name="playbackDeviceName">Playback Device friendly name. If not given - defaults to original device.</param>
        /// <returns>true if successful, false otherwise</returns>
        public static async Task<bool> SetAppPlaybackDeviceByDeviceFriendlyName(string applicationName, string playbackDeviceName = DEFAULT_ENDPOINT)
        {
            // Every failure below ends in the catch and returns false. That includes a null list
            // from a failed enumeration.
            try
            {
                if (!dictAudioPolicyConfig.TryGetValue(DataFlow.Render, out AudioPolicyConfig policyConfig))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetAppPlaybackDeviceByDeviceFriendlyName Internal Error! Missing Policy Config!");
                    return false;
                }

                // Names match exactly and case-sensitively. Every session of the application is
                // kept, so a process with several sessions appears more than once.
                List<AudioApplication> apps = (await GetVolumeApplications()).Where(a => a.Name == applicationName).ToList();

                if (apps.Count == 0)
                {
                    Logger.Instance.LogMessage(TracingLevel.WARN, $"SetAppPlaybackDeviceByDeviceFriendlyName No applications found with name: {applicationName}");
                    return false;
                }

                // Stays null for DEFAULT_ENDPOINT. A null id makes SetProcessDefaultEndPoint clear
                // the per-process choice, so the application follows the system default again.
                string playbackDeviceId = null;
                // Default, let system decide
                if (playbackDeviceName != DEFAULT_ENDPOINT)
                {
                    // If several active devices share the friendly name, the first one enumerated
                    // is taken. A device whose name is literally DEFAULT_ENDPOINT can never be
                    // chosen here.
                    var playbackDevice = (await GetAllPlaybackDevices()).FirstOrDefault(d => d.FriendlyName == playbackDeviceName);
                    playbackDeviceId = playbackDevice?.DeviceID;
                }

                // Reached only for a named device that is not among the active ones. Nothing has
                // been changed yet, so returning here leaves every application as it was.
                if (playbackDeviceName != DEFAULT_ENDPOINT && string.IsNullOrEmpty(playbackDeviceId))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetAppPlaybackDeviceByDeviceFriendlyName Could not find DeviceId for playback device: " + playbackDeviceName);
                    return false;
                }

                // Each matching entry is set for the roles Console and Multimedia. If one call
                // throws, the entries handled before it keep their new device.
                foreach (var app in apps)
                {
                    policyConfig.SetProcessDefaultEndPoint(app.ProcessId, playbackDeviceId);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"SetAppPlaybackDeviceByDeviceFriendlyName Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sets the app's playback device to the playback device friendly name given. Does not change the default playback device.
        /// </summary>
        /// <param name="processId">Process ID to set the default playback device for</param>
        /// <param name="playbackDeviceName">Playback Device friendly name. If not given - defaults to original device.</param>
        /// <returns>true if successful, false otherwise</returns>
        public static async Task<bool> SetAppPlaybackDeviceByProcessId(uint processId, string playbackDeviceName = DEFAULT_ENDPOINT)
        {
            try
            {
                if (!dictAudioPolicyConfig.TryGetValue(DataFlow.Render, out AudioPolicyConfig policyConfig))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetAppPlaybackDeviceByProcessId Internal Error! Missing Policy Config!");
                    return false;
                }
                // Kept in a variable so the warning can report how many applications were seen in
                // total.
                var volumeApplications = await GetVolumeApplications();
                // Several sessions can share one PID, so the same process may be set more than
                // once below.
                List<AudioApplication> apps = volumeApplications.Where(a => a.ProcessId == processId).ToList();

                if (apps.Count == 0)
                {
                    Logger.Instance.LogMessage(TracingLevel.WARN, $"SetAppPlaybackDeviceByProcessId No volume applications found with PID: {processId}. Total Volume Apps: {volumeApplications.Count}");

                    return false;
                }

                string playbackDeviceId = null;
                // Default, let system decide
                if (playbackDeviceName != DEFAULT_ENDPOINT)
                {
                    // Same rules as the lookup by application name: exact friendly name, first
                    // match wins, and DEFAULT_ENDPOINT leaves the id null.
                    var playbackDevice = (await GetAllPlaybackDevices()).FirstOrDefault(d => d.FriendlyName == playbackDeviceName);
                    playbackDeviceId = playbackDevice?.DeviceID;
                }

                if (playbackDeviceName != DEFAULT_ENDPOINT && string.IsNullOrEmpty(playbackDeviceId))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetAppPlaybackDeviceByProcessId Could not find DeviceId for playback device: " + playbackDeviceName);
                    return false;
                }

                foreach (var app in apps)
                {
                    policyConfig.SetProcessDefaultEndPoint(app.ProcessId, playbackDeviceId);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"SetAppPlaybackDeviceByProcessId Exception: {ex}");
                return false;
            }
        }

        #endregion


        #region System Volume

        /// <summary>
        /// Sentinel meaning "the default device" rather than a real friendly name. It is also the
        /// default parameter value throughout this class.
        /// </summary>
        public const string DEFAULT_ENDPOINT = "DEFAULT_ENDPOINT";

        /// <summary>
        /// Gets all currently active playback devices
        /// </summary>
        /// <returns>List of playback devices</returns>
        public static Task<List<EndpointMetadata>> GetAllPlaybackDevices()
        {
            // Only devices in the Active state are listed, so disabled or unplugged devices can't
            // be found by name. The list is null if enumeration fails.
            return AppVolume.GetAllActiveAudioEndpoints(DataFlow.Render);
        }

        /// <summary>
        /// Gets all currently active recording devices
        /// </summary>
        /// <returns>List of recording devices</returns>
        public static Task<List<EndpointMetadata>> GetAllRecordingDevices()
        {
            return AppVolume.GetAllActiveAudioEndpoints(DataFlow.Capture);
        }

        /// <summary>
        /// Sets the default playback device to the playback device friendly name given
        /// </summary>
        /// <param name="playbackDeviceName">Playback Device Name</param>
        /// <returns>true or false for success</returns>
        public static async Task<bool> SetDefaultPlaybackDeviceByDeviceFriendlyName(string playbackDeviceName)
        {
            try
            {
                // First active device with exactly this friendly name. DEFAULT_ENDPOINT is not
                // special here and fails like any unknown name.
                var playbackDevice = (await GetAllPlaybackDevices()).FirstOrDefault(d => d.FriendlyName == playbackDeviceName);
                string playbackDeviceId = playbackDevice?.DeviceID;
                if (string.IsNullOrEmpty(playbackDeviceId))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetDefaultPlaybackDeviceByDeviceFriendlyName Could not find DeviceId for playback device: " + playbackDeviceName);
                    return false;
                }

                Logger.Instance.LogMessage(TracingLevel.INFO, "SetDefaultPlaybackDeviceByDeviceFriendlyName: Setting default playback device to " + playbackDeviceName);
                // Sets the roles Console and Multimedia. The Communications default is left
                // unchanged.
                await AppVolume.SetDefaultEndpoint(playbackDeviceId);
                // Runs only after the switch has been awaited. An exception above skips it and
                // returns false.
                SystemVolume.DefaultEndpointsChanged();
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"SetDefaultPlaybackDeviceByDeviceFriendlyName Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sets the default playback device for communication to the friendly name given
        /// </summary>
        /// <param name="communicationDeviceName">Playback Device Name</param>
        /// <returns>true or false for success</returns>
        public static async Task<bool> SetDefaultPlaybackCommunicationDeviceFriendlyName(string communicationDeviceName)
        {
            try
            {
                var playbackDevice = (await GetAllPlaybackDevices()).FirstOrDefault(d => d.FriendlyName == communicationDeviceName);
                string playbackDeviceId = playbackDevice?.DeviceID;
                if (string.IsNullOrEmpty(playbackDeviceId))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetDefaultPlaybackCommunicationDeviceFriendlyName Could not find DeviceId for device: " + communicationDeviceName);
                    return false;
                }

                Logger.Instance.LogMessage(TracingLevel.INFO, "SetDefaultPlaybackCommunicationDeviceFriendlyName: Setting default communication device to " + communicationDeviceName);
                // Sets only the Communications role. The Console and Multimedia defaults stay as
                // they are.
                await AppVolume.SetDefaultCommunicationDevice(playbackDeviceId);
                SystemVolume.DefaultEndpointsChanged();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"SetDefaultPlaybackCommunicationDeviceFriendlyName Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Get the name of the active default playback device
        /// </summary>
        /// <returns>Name of the default playback device</returns>
        public static string GetDefaultPlaybackDeviceName()
        {
            return SystemVolume.GetPlaybackDeviceName(DEFAULT_ENDPOINT);
        }

        /// <summary>
        /// Get the name of the active default playback communication device
        /// </summary>
        /// <returns>Name of the default communication device</returns>
        public static string GetDefaultCommunicationDeviceName()
        {
            return SystemVolume.GetCommunicationDeviceName(DEFAULT_ENDPOINT);
        }

        /// <summary>
        /// Get the name of the active default recording device
        /// </summary>
        /// <returns>Name of the default recording device</returns>
        public static string GetDefaultRecordingDeviceName()
        {
            return SystemVolume.GetRecordingDeviceName(DEFAULT_ENDPOINT);
        }

        /// <summary>
        /// Set the active default recording device to the device friendly name given
        /// </summary>
        /// <param name="recordingDeviceName">Recording Device Name</param>
        /// <returns>true or false for success</returns>
        public static async Task<bool> SetDefaultRecordingDeviceByDeviceFriendlyName(string recordingDeviceName)
        {
            try
            {
                var recordingDevice = (await GetAllRecordingDevices()).FirstOrDefault(d => d.FriendlyName == recordingDeviceName);
                string recordingDeviceId = recordingDevice?.DeviceID;
                if (string.IsNullOrEmpty(recordingDeviceId))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetDefaultRecordingDeviceByDeviceFriendlyName Could not find DeviceId for recording device: " + recordingDeviceName);
                    return false;
                }

                Logger.Instance.LogMessage(TracingLevel.INFO, "SetDefaultRecordingDeviceByDeviceFriendlyName: Setting default recording device to " + recordingDeviceName);
                // The device id alone selects the device, so the call used for playback also sets
                // the recording default.
                await AppVolume.SetDefaultEndpoint(recordingDeviceId);
                SystemVolume.DefaultEndpointsChanged();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"SetDefaultRecordingDeviceByDeviceFriendlyName Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Sets the default recording device for communication to the friendly name given
        /// </summary>
        /// <param name="communicationDeviceName">Playback Device Name</param>
        /// <returns>true or false for success</returns>
        public static async Task<bool> SetDefaultRecordingCommunicationDeviceFriendlyName(string communicationDeviceName)
        {
            try
            {
                var recordingDevice = (await GetAllRecordingDevices()).FirstOrDefault(d => d.FriendlyName == communicationDeviceName);
                string recordingDeviceId = recordingDevice?.DeviceID;
                if (string.IsNullOrEmpty(recordingDeviceId))
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, "SetDefaultRecordingCommunicationDeviceFriendlyName Could not find DeviceId for device: " + communicationDeviceName);
                    return false;
                }

                Logger.Instance.LogMessage(TracingLevel.INFO, "SetDefaultRecordingCommunicationDeviceFriendlyName: Setting default communication device to " + communicationDeviceName);
                // As with playback, only the Communications role changes.
                await AppVolume.SetDefaultCommunicationDevice(recordingDeviceId);
                SystemVolume.DefaultEndpointsChanged();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(TracingLevel.ERROR, $"SetDefaultRecordingCommunicationDeviceFriendlyName Exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Gets the playback device volume as a percent value
        /// </summary>
        /// <param name="playbackDeviceName">Playback Device Name, Empty for default device</param>
        /// <returns>Playback device volume as a percentage (0-100) or -1 for error</returns>
        public static int GetPlaybackDeviceVolume(string playbackDeviceName = DEFAULT_ENDPOINT)
        {
            return SystemVolume.GetPlaybackDeviceVolume(playbackDeviceName);
        }


        /// <summary>
        /// Gets the recording device volume as a percent value
        /// </summary>
        /// <param name="recordingDeviceName">Recording Device Name, Empty for default device</param>
        /// <returns>Playback device volume as a percentage (0-100) or -1 for error</returns>
        public static int GetRecordingDeviceVolume(string recordingDeviceName = DEFAULT_ENDPOINT)
        {
            return SystemVolume.GetRecordingDeviceVolume(recordingDeviceName);
        }

        /// <summary>
        /// Sets the playback device volume in percentages
        /// </summary>
        /// <param name="volume">Volume in percentages [0-100]</param>
        /// <param name="playbackDeviceName">Playback Device Name (optional)</param>
        /// <param name="fadeLength">Fade length in milliseconds</param>
        public static void SetPlaybackDeviceVolume(int volume, string playbackDeviceName = DEFAULT_ENDPOINT, int fadeLength = 0)
        {
            SystemVolume.SetPlaybackDeviceVolume(volume, playbackDeviceName, fadeLength);
        }

        /// <summary>
        /// Sets the recording device volume in percentages
        /// </summary>
        /// <param name="volume">Volume in percentages [0-100]</param>
        /// <param name="recordingDeviceName">Recording Device Name (optional)</param>
        /// <param name="fadeLength">Fade length in milliseconds</param>
        public static void SetRecordingDeviceVolume(int volume, string recordingDeviceName = DEFAULT_ENDPOINT, int fadeLength = 0)
        {
            SystemVolume.SetRecordingDeviceVolume(volume, recordingDeviceName, fadeLength);
        }

        /// <summary>
        /// Gets the playback device mute status
        /// </summary>
        /// <param name="playbackDeviceName">Playback Device Name, leave as DEFAULT_ENDPOINT for default device</param>
        /// <returns>null if device not found, true if muted, false if not muted</returns>
        public static bool? GetPlaybackDeviceMuteStatus(string playbackDeviceName = DEFAULT_ENDPOINT)
        {
            return SystemVolume.GetPlaybackDeviceMuteStatus(playbackDeviceName);
        }

        /// <summary>
        /// Gets the recording device mute status
        /// </summary>
        /// <param name="recordingDeviceName">Recording Device Name, leave as DEFAULT_ENDPOINT for default device</param>
        /// <returns>null if device not found, true if muted, false if not muted</returns>
        public static bool? GetRecordingDeviceMuteStatus(string recordingDeviceName = DEFAULT_ENDPOINT)
        {
            return SystemVolume.GetRecordingDeviceMuteStatus(recordingDeviceName);
        }

        /// <summary>
        /// Toggles the mute status of the playback device given
        /// </summary>
        /// <param name="playbackDeviceName">Playback Device Name, Empty for default device</param>
        /// <returns>true or false for success</returns>
        public static bool TogglePlaybackDeviceMuteStatus(string playbackDeviceName = DEFAULT_ENDPOINT)
        {
            return SystemVolume.TogglePlaybackDeviceMuteStatus(playbackDeviceName);
        }

        /// <summary>
        /// Toggles the mute status fof the recording device given
        /// </summary>
        /// <param name="recordingDeviceName">Recording Device Name, Empty for default device</param>
        /// <returns>true or false for success</returns>
        public static bool ToggleRecordingDeviceMuteStatus(string recordingDeviceName = DEFAULT_ENDPOINT)
        {
            return SystemVolume.ToggleRecordingDeviceMuteStatus(recordingDeviceName);
        }
        #endregion
    }
}
