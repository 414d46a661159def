using CSCore.CoreAudioAPI;

namespace PeltaRix.Backend
{
    /// <summary>
    /// Per-process default audio devices of one data flow
    /// </summary>
    internal class AudioPolicyConfig
    {
        /// <summary>
        /// The first slot takes the device id and the second the interface GUID, giving
        /// \\?\SWD#MMDEVAPI#{id}#{guid}.
        /// </summary>
        private const string DEVICE_INTERFACE_PATH = @"\\?\SWD#MMDEVAPI#{0}#{1}";
        private const string RENDER_INTERFACE = "{e6327cad-dcec-4949-ae8a-991e976a79d2}";
        private const string CAPTURE_INTERFACE = "{2eef81be-33fa-4800-9670-1cd474972c3f}";

        private readonly DataFlow dataFlow;

        public AudioPolicyConfig(DataFlow dataFlow)
        {
            this.dataFlow = dataFlow;
        }

        /// <summary>
        /// Sets the process's device (roles Console and Multimedia); a null deviceId lets it follow the default device again
        /// </summary>
        public void SetProcessDefaultEndPoint(int processId, string deviceId)
        {
            // Every flow other than Capture, including All, gets the render interface GUID.
            string deviceInterfacePath = deviceId == null ? null
                : string.Format(DEVICE_INTERFACE_PATH, deviceId, dataFlow == DataFlow.Capture ? CAPTURE_INTERFACE : RENDER_INTERFACE);
            // Communications is not set, so that role keeps the process's previous choice.
            foreach (Role role in new[] { Role.Console, Role.Multimedia })
            {
                AudioPolicyConfigFactory.SetPersistedDefaultAudioEndpoint(processId, dataFlow, role, deviceInterfacePath);
            }
        }
    }
}
