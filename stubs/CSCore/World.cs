// Stand-in for the Windows audio devices behind the CSCore package: simulated devices and sessions, read once per
// process from the file that CSCORE_DEVICES names, else from devices.json beside this assembly.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CSCore.CoreAudioAPI
{
    internal class SimDevice
    {
        public string Id, Name;
        public DataFlow Flow;
        public DeviceState State;
        public float Volume;
        public bool Muted;
        public List<Role> DefaultFor = new List<Role>();
        public List<SimSession> Sessions = new List<SimSession>();
    }

    internal class SimSession
    {
        public int ProcessId;
        public string DisplayName;
        public float Volume;
        public bool Muted;
    }

    internal static class World
    {
        private static readonly Lazy<List<SimDevice>> devices = new Lazy<List<SimDevice>>(() => JsonConvert.DeserializeObject<List<SimDevice>>(File.ReadAllText(
            Environment.GetEnvironmentVariable("CSCORE_DEVICES") ?? Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location), "devices.json"))));

        // All simulated devices; lock it while reading or changing them
        internal static List<SimDevice> Devices => devices.Value;

        internal static SimDevice GetDefault(DataFlow flow, Role role)
        {
            lock (Devices)
            {
                return Devices.FirstOrDefault(d => d.Flow == flow && d.State == DeviceState.Active && d.DefaultFor.Contains(role));
            }
        }
    }
}
