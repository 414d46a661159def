/*
 * Describes one application's audio session: its name, volume, mute state and process id,
 * serialized under the lower-camel JSON keys given. Because the setters are private, the two
 * override methods are the only way to change volume or mute after construction.
 */
using Newtonsoft.Json;

namespace PeltaRix.Wrappers
{
    public class AudioApplication
    {
        [JsonProperty("name")]
        public string Name { get; private set; }

        [JsonProperty("volume")]
        public float Volume { get; private set; }

        [JsonProperty("isMuted")]
        public bool IsMuted { get; private set; }

        [JsonProperty("processId")]
        public int ProcessId { get; private set; }

        public void OverrideVolumeValue(float volume)
        {
            this.Volume = volume;
        }

        public void OverrideMuteValue(bool value)
        {
            this.IsMuted = value;
        }

        /// <summary>
        /// The parameter order puts isMuted before volume, unlike the property order.
        /// </summary>
        public AudioApplication(string applicationName, bool isMuted, float volume, int processId)
        {
            this.Name = applicationName;
            this.Volume = volume;
            this.IsMuted = isMuted;
            this.ProcessId = processId;
        }
    }
}
