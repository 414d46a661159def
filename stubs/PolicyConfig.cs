// Stand-in for Backend/PolicyConfig.cs off Windows: the same type names, acting on the simulated devices of the
// CSCore stand-in instead of Windows'.
using CSCore.CoreAudioAPI;
using System;
using System.Linq;

namespace PeltaRix.Backend
{
    internal interface IPolicyConfig
    {
        void SetDefaultEndpoint(string deviceId, Role role);
    }

    internal class PolicyConfigClient : IPolicyConfig
    {
        public void SetDefaultEndpoint(string deviceId, Role role)
        {
            lock (World.Devices)
            {
                SimDevice device = FindActive(deviceId);
                foreach (SimDevice other in World.Devices.Where(d => d.Flow == device.Flow))
                {
                    other.DefaultFor.Remove(role);
                }
                device.DefaultFor.Add(role);
            }
        }

        internal static SimDevice FindActive(string deviceId) =>
            World.Devices.FirstOrDefault(d => d.Id == deviceId && d.State == DeviceState.Active) ?? throw new ArgumentException("No active device " + deviceId);
    }

    internal static class AudioPolicyConfigFactory
    {
        // Moves the process's sessions to the device of the interface path, or to the flow's default device when it is null
        public static void SetPersistedDefaultAudioEndpoint(int processId, DataFlow flow, Role role, string deviceInterfacePath)
        {
            lock (World.Devices)
            {
                SimDevice target = deviceInterfacePath == null ? World.GetDefault(flow, role) : PolicyConfigClient.FindActive(deviceInterfacePath.Split('#')[2]);
                foreach (SimDevice device in World.Devices.Where(d => d != target))
                {
                    target.Sessions.AddRange(device.Sessions.Where(s => s.ProcessId == processId));
                    device.Sessions.RemoveAll(s => s.ProcessId == processId);
                }
            }
        }
    }
}
