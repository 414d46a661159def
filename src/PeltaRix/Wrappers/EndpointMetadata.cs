/*
 * Holds an audio endpoint's id, path, friendly name and data flow, built either from raw values or
 * from a CSCore MMDevice.
 */
using CSCore.CoreAudioAPI;

namespace PeltaRix.Wrappers
{
    public class EndpointMetadata
    {
        public string DeviceID { get; }
        public string FriendlyName { get; }
        public string DevicePath { get; }
        public DataFlow DataFlow { get; }
        /// <summary>
        /// An endpoint whose flow is All counts as playback, as does one whose flow is Render;
        /// Capture alone gives false.
        /// </summary>
        public bool IsPlaybackDevice => DataFlow == DataFlow.Render || DataFlow == DataFlow.All;
        public EndpointMetadata(string deviceId, string devicePath, string friendlyName, DataFlow deviceDataFlow)
        {
            DeviceID = deviceId;
            DevicePath = devicePath;
            FriendlyName = friendlyName;
            DataFlow = deviceDataFlow;
        }

        public EndpointMetadata(MMDevice endpoint) : this(endpoint?.DeviceID, endpoint?.DevicePath, endpoint?.FriendlyName, endpoint.DataFlow)
        {
        }
    }
}
