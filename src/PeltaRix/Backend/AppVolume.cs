/*
 * Lists and changes the volume and mute of the audio sessions of applications, and sets default
 * endpoints through the Windows policy interface. GetSessions walks every active playback device
 * and returns its sessions as VolumeObject wrappers, which the caller must dispose. ForEachSession
 * keeps the sessions whose process name equals the given name, or whose display name does when
 * there is no process. It opens a SimpleAudioVolume on each and runs the action on all of them at
 * once. Every operation except the two default-endpoint setters goes through Run, which turns any
 * exception into a log line and the error value.
 */
using CSCore.CoreAudioAPI;
using PeltaRix.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PeltaRix.Backend
{
    /// <summary>
    /// Volume (percent) and mute of the applications playing audio, matched by name on every session; the audio endpoints
    /// and their defaults. The error values are null and false.
    /// </summary>
    internal static class AppVolume
    {
        /// <summary>
        /// Returns null, not an empty list, when anything throws; with no sessions at all it
        /// returns an empty list.
        /// </summary>
        internal static Task<List<AudioApplication>> GetVolumeApplications() => Run(null, () =>
        {
            List<AudioApplication> applications = new List<AudioApplication>();
            foreach (VolumeObject session in GetSessions())
            {
                // Each wrapper is disposed once its values are copied, so the returned list holds
                // only names and numbers.
                using (session)
                using (SimpleAudioVolume volume = session.AudioSession.QueryInterface<SimpleAudioVolume>())
                {
                    // The volume is the session scalar as a rounded percent, e.g. 0.456 gives 45.6
                    // and then 46.
                    applications.Add(new AudioApplication(GetApplicationName(session), volume.IsMuted, (float)Math.Round(volume.MasterVolume * 100), session.PID));
                }
            }
            return Task.FromResult(applications);
        });

        /// <summary>Fades every session of the application to the volume over fadeLength milliseconds, keeping its mute</summary>
        internal static Task<bool> SetAppVolume(string applicationName, int volumeTarget, int fadeLength) =>
            ForEachSession(applicationName, volume =>
                SystemVolume.Fade(volume.MasterVolume, volumeTarget / 100f, fadeLength, v => volume.MasterVolume = v));

        /// <summary>Adjusts the volume of every session of the application by volumeStep, kept within 0-100</summary>
        internal static Task<bool> AdjustAppVolume(string applicationName, int volumeStep) =>
            ForEachSession(applicationName, volume =>
            {
                // Works in whole percents and clamps before scaling back: at 0.8 a step of 30
                // gives 110, clamped to 100, so 1.0; a step of -150 from 100 gives -50, clamped to
                // 0.
                volume.MasterVolume = Math.Max(0, Math.Min(100, (int)Math.Round(volume.MasterVolume * 100) + volumeStep)) / 100f;
                return Task.CompletedTask;
            });

        /// <summary>
        /// Flips each session on its own, so an application whose sessions differ in mute keeps
        /// them differing, each inverted.
        /// </summary>
        internal static Task<bool> ToggleAppMute(string applicationName) =>
            ForEachSession(applicationName, volume =>
            {
                volume.IsMuted = !volume.IsMuted;
                return Task.CompletedTask;
            });

        /// <summary>
        /// Each EndpointMetadata is built while the collection is still open; the error value is
        /// null.
        /// </summary>
        internal static Task<List<EndpointMetadata>> GetAllActiveAudioEndpoints(DataFlow dataFlow) => Run(null, () =>
        {
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            using (MMDeviceCollection devices = enumerator.EnumAudioEndpoints(dataFlow, DeviceState.Active))
            {
                return Task.FromResult(devices.Select(device => new EndpointMetadata(device)).ToList());
            }
        });

        /// <summary>Sets the default device of its data flow for the roles Console and Multimedia</summary>
        internal static Task SetDefaultEndpoint(string deviceId) => Task.Run(() => SetDefaultEndpoint(deviceId, Role.Console, Role.Multimedia));

        /// <summary>
        /// Unlike the methods built on Run, these two setters do not catch, so a COM failure faults
        /// the returned task.
        /// </summary>
        internal static Task SetDefaultCommunicationDevice(string deviceId) => Task.Run(() => SetDefaultEndpoint(deviceId, Role.Communications));

        /// <summary>
        /// Creating PolicyConfigClient instantiates the COM class, and the cast queries it for
        /// IPolicyConfig; the roles are set one after another with the same device ID.
        /// </summary>
        private static void SetDefaultEndpoint(string deviceId, params Role[] roles)
        {
            IPolicyConfig policyConfig = (IPolicyConfig)new PolicyConfigClient();
            foreach (Role role in roles)
            {
                policyConfig.SetDefaultEndpoint(deviceId, role);
            }
        }

        /// <summary>
        /// Listing and matching both use this name, so any name that GetVolumeApplications shows is
        /// one that ForEachSession matches.
        /// </summary>
        private static string GetApplicationName(VolumeObject session) => session.AudioSession.Process?.ProcessName ?? session.AudioSession.DisplayName;

        /// <summary>
        /// Only render devices are searched, so recording sessions are never listed or changed;
        /// sessions come in device order, then enumerator order.
        /// </summary>
        private static List<VolumeObject> GetSessions()
        {
            List<VolumeObject> sessions = new List<VolumeObject>();
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            using (MMDeviceCollection devices = enumerator.EnumAudioEndpoints(DataFlow.Render, DeviceState.Active))
            {
                foreach (MMDevice device in devices)
                {
                    using (device)
                    using (AudioSessionManager2 sessionManager = AudioSessionManager2.FromMMDevice(device))
                    using (AudioSessionEnumerator sessionEnumerator = sessionManager.GetSessionEnumerator())
                    {
                        foreach (AudioSessionControl control in sessionEnumerator)
                        {
                            using (control)
                            {
                                // QueryInterface gives a separate object, which stays usable after
                                // control is disposed at the end of this block and is owned by the
                                // returned VolumeObject.
                                AudioSessionControl2 session = control.QueryInterface<AudioSessionControl2>();
                                sessions.Add(new VolumeObject(session.ProcessID, session));
                            }
                        }
                    }
                }
            }
            return sessions;
        }

        /// <summary>
        /// caller is passed on to Run so that log lines name the public method, not ForEachSession.
        /// </summary>
        private static Task<bool> ForEachSession(string applicationName, Func<SimpleAudioVolume, Task> action, [CallerMemberName] string caller = null) => Run(false, async () =>
        {
            List<VolumeObject> sessions = GetSessions();
            List<SimpleAudioVolume> volumes = new List<SimpleAudioVolume>();
            try
            {
                // Matching is an exact, case-sensitive comparison and takes sessions on any
                // playback device and from any number of processes.
                volumes.AddRange(sessions.Where(s => GetApplicationName(s) == applicationName)
                    .Select(s => s.AudioSession.QueryInterface<SimpleAudioVolume>()));
                // Finding no match is not an exception: it logs a warning and gives false.
                if (volumes.Count == 0)
                {
                    Logger.Instance.LogMessage(TracingLevel.WARN, $"{caller} No applications found with name: {applicationName}");
                    return false;
                }

                // The actions run concurrently, so fading several sessions takes about one fade
                // length rather than one per session.
                await Task.WhenAll(volumes.Select(action)).ConfigureAwait(false);
                return true;
            }
            finally
            {
                // Runs after the actions have finished or thrown, and frees the volume interfaces
                // before the sessions they came from.
                volumes.ForEach(v => v.Dispose());
                sessions.ForEach(s => s.Dispose());
            }
        }, caller);

        /// <summary>Runs the action off the caller's thread; logs an exception and returns errorValue for it</summary>
        private static Task<T> Run<T>(T errorValue, Func<Task<T>> action, [CallerMemberName] string caller = null)
        {
            // A synchronous throw from action and a faulted task both land in the catch, so the
            // returned task never faults.
            return Task.Run(async () =>
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(TracingLevel.ERROR, $"{caller} Exception: {ex}");
                    return errorValue;
                }
            });
        }
    }
}
