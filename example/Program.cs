// The library's example: prints the devices, the defaults and the applications, then fades the default playback volume.
using PeltaRix;

Console.WriteLine("Playback devices: " + string.Join(", ", (await BRAudio.GetAllPlaybackDevices()).Select(d => d.FriendlyName)));
Console.WriteLine("Recording devices: " + string.Join(", ", (await BRAudio.GetAllRecordingDevices()).Select(d => d.FriendlyName)));
Console.WriteLine($"Default playback: {BRAudio.GetDefaultPlaybackDeviceName()}; communication: {BRAudio.GetDefaultCommunicationDeviceName()}; recording: {BRAudio.GetDefaultRecordingDeviceName()}");

int volume = BRAudio.GetPlaybackDeviceVolume();
Console.WriteLine($"Default playback volume: {volume}");
// Each entry is one audio session, so an application with several processes or sessions is printed
// once per session.
foreach (var app in await BRAudio.GetVolumeApplications())
{
    Console.WriteLine($"Application {app.Name} (process {app.ProcessId}): volume {app.Volume}, muted {app.IsMuted}");
}

// Picks a target on the other side of 50, e.g. 50 gives 75 and 80 gives 25, so the volume always
// moves; the next line prints what it reads once the call returns.
BRAudio.SetPlaybackDeviceVolume(volume > 50 ? 25 : 75, fadeLength: 300);
Console.WriteLine($"Default playback volume after a 300 ms fade: {BRAudio.GetPlaybackDeviceVolume()}");
