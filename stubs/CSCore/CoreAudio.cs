// Stand-in for the CSCore package's Core Audio API: only the members that PeltaRix calls, with the package's names,
// each object pointing at a simulated device or session of World.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CSCore.CoreAudioAPI
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, UnPlugged = 8, All = 15 }

    public abstract class ComObject : IDisposable
    {
        internal object Target;

        /// <summary>
        /// Always succeeds with a new object on the same simulated device or session, whereas
        /// CSCore queries the native object and throws when the interface is not supported.
        /// </summary>
        public T QueryInterface<T>() where T : ComObject, new() => new T { Target = Target };

        /// <summary>
        /// Does nothing here; in CSCore it releases the underlying COM object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class MMDeviceEnumerator : ComObject
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            new MMDevice { Target = World.GetDefault(dataFlow, role) ?? throw new InvalidOperationException($"No default {dataFlow} device for {role}") };

        public MMDeviceCollection EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            lock (World.Devices)
            {
                MMDeviceCollection devices = new MMDeviceCollection();
                devices.AddRange(World.Devices.Where(d => (dataFlow == DataFlow.All || d.Flow == dataFlow) && (d.State & stateMask) != 0)
                    .Select(d => new MMDevice { Target = d }));
                return devices;
            }
        }
    }

    public class MMDeviceCollection : List<MMDevice>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class MMDevice : ComObject
    {
        private SimDevice Device => (SimDevice)Target;
        public string DeviceID => Device.Id;
        public string FriendlyName => Device.Name;
        public DataFlow DataFlow => Device.Flow;
        public string DevicePath => $@"\\?\SWD#MMDEVAPI#{Device.Id}#" + (Device.Flow == DataFlow.Capture ? "{2eef81be-33fa-4800-9670-1cd474972c3f}" : "{e6327cad-dcec-4949-ae8a-991e976a79d2}");
    }

    public class AudioEndpointVolume : ComObject
    {
        private SimDevice Device => (SimDevice)Target;
        public float MasterVolumeLevelScalar { get => Device.Volume; set => Device.Volume = value; }
        public bool IsMuted { get => Device.Muted; set => Device.Muted = value; }

        public static AudioEndpointVolume FromDevice(MMDevice device) => new AudioEndpointVolume { Target = device.Target };
    }

    public class AudioSessionManager2 : ComObject
    {
        public static AudioSessionManager2 FromMMDevice(MMDevice device) => new AudioSessionManager2 { Target = device.Target };

        public AudioSessionEnumerator GetSessionEnumerator()
        {
            lock (World.Devices)
            {
                AudioSessionEnumerator sessions = new AudioSessionEnumerator();
                sessions.AddRange(((SimDevice)Target).Sessions.Select(s => new AudioSessionControl { Target = s }));
                return sessions;
            }
        }
    }

    public class AudioSessionEnumerator : List<AudioSessionControl>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class AudioSessionControl : ComObject
    {
        internal SimSession Session => (SimSession)Target;
        public string DisplayName => Session.DisplayName;
    }

    public class AudioSessionControl2 : AudioSessionControl
    {
        public int ProcessID => Session.ProcessId;
        public Process Process => null; // simulated sessions belong to no running process
    }

    public class SimpleAudioVolume : ComObject
    {
        private SimSession Session => (SimSession)Target;
        public float MasterVolume { get => Session.Volume; set => Session.Volume = value; }
        public bool IsMuted { get => Session.Muted; set => Session.Muted = value; }
    }
}
