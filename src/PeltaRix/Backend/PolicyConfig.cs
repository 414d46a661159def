/*
 * Declares COM interop for two Windows audio policy interfaces that set default devices.
 * PolicyConfigClient is created as a COM class and cast to IPolicyConfig to set a system-wide
 * default for each role. AudioPolicyConfigFactory activates a Windows runtime factory once, from
 * an HSTRING class name. It uses that factory to persist a default endpoint for one process,
 * creating and freeing an HSTRING for the device path around each call.
 */
using CSCore.CoreAudioAPI;
using System;
using System.Runtime.InteropServices;

namespace PeltaRix.Backend
{
    // Undocumented Windows interfaces; the methods before the one called hold its place in the vtable.
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        void GetMixFormat();
        void GetDeviceFormat();
        void ResetDeviceFormat();
        void SetDeviceFormat();
        void GetProcessingPeriod();
        void SetProcessingPeriod();
        void GetShareMode();
        void SetShareMode();
        void GetPropertyValue();
        void SetPropertyValue();
        /// <summary>
        /// Only the position of the placeholders above counts, which makes this the eleventh
        /// method; under default COM interop a failing HRESULT throws instead of being returned.
        /// </summary>
        void SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
    }

    /// <summary>
    /// A ComImport class with only a GUID: new creates the COM object for that class ID, and a cast
    /// to an interface it does not implement throws InvalidCastException.
    /// </summary>
    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    internal class PolicyConfigClient
    {
    }

    // A Windows runtime factory: IInspectable's three methods come first
    [ComImport, Guid("ab3d4648-e242-459f-b02f-541c70306324"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioPolicyConfigFactory
    {
        void GetIids();
        void GetRuntimeClassName();
        void GetTrustLevel();
        void add_CtxVolumeChange();
        void remove_CtxVolumeChanged();
        void add_RingerVibrateStateChanged();
        void remove_RingerVibrateStateChange();
        void SetVolumeGroupGainForId();
        void GetVolumeGroupGainForId();
        void GetActiveVolumeGroupForEndpointId();
        void GetVolumeGroupsForEndpoint();
        void GetCurrentVolumeContext();
        void SetVolumeGroupMuteForId();
        void GetVolumeGroupMuteForId();
        void SetRingerVibrateState();
        void GetRingerVibrateState();
        void SetPreferredChatApplication();
        void ResetPreferredChatApplication();
        void GetPreferredChatApplication();
        void GetCurrentChatApplications();
        void add_ChatContextChanged();
        void remove_ChatContextChanged();
        /// <summary>
        /// The device path is passed as a raw HSTRING handle, so the caller creates and deletes it;
        /// IntPtr.Zero is passed for a null path.
        /// </summary>
        void SetPersistedDefaultAudioEndpoint(uint processId, DataFlow flow, Role role, IntPtr deviceId);
    }

    internal static class AudioPolicyConfigFactory
    {
        /// <summary>
        /// Activated once, on first use; Lazy's default mode also caches an exception from
        /// activation and rethrows it on every later call.
        /// </summary>
        private static readonly Lazy<IAudioPolicyConfigFactory> factory = new Lazy<IAudioPolicyConfigFactory>(() =>
        {
            Guid iid = typeof(IAudioPolicyConfigFactory).GUID;
            IntPtr className = CreateHString("Windows.Media.Internal.AudioPolicyConfig");
            try
            {
                RoGetActivationFactory(className, ref iid, out IAudioPolicyConfigFactory result);
                return result;
            }
            finally
            {
                WindowsDeleteString(className);
            }
        });

        /// <summary>Persists the process's default endpoint for the flow and role; a null path clears it</summary>
        public static void SetPersistedDefaultAudioEndpoint(int processId, DataFlow flow, Role role, string deviceInterfacePath)
        {
            IntPtr deviceId = deviceInterfacePath == null ? IntPtr.Zero : CreateHString(deviceInterfacePath);
            try
            {
                // The ID is cast unchecked, so a negative value wraps, e.g. -1 becomes 4294967295.
                factory.Value.SetPersistedDefaultAudioEndpoint((uint)processId, flow, role, deviceId);
            }
            finally
            {
                WindowsDeleteString(deviceId);
            }
        }

        private static IntPtr CreateHString(string value)
        {
            // Length counts UTF-16 code units, which is what WindowsCreateString expects; a null
            // value would throw here, and both callers avoid passing one.
            WindowsCreateString(value, value.Length, out IntPtr hstring);
            return hstring;
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, so these void signatures
        /// still report errors.
        /// </summary>
        [DllImport("combase.dll", PreserveSig = false)]
        private static extern void RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAudioPolicyConfigFactory factory);

        [DllImport("combase.dll", PreserveSig = false)]
        private static extern void WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out IntPtr hstring);

        [DllImport("combase.dll", PreserveSig = false)]
        private static extern void WindowsDeleteString(IntPtr hstring);
    }
}
