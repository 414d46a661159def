/*
 * Pairs a process id with its CSCore audio session; disposing the wrapper also disposes the
 * session, if one was given.
 */
using CSCore.CoreAudioAPI;
using System;

namespace PeltaRix.Wrappers
{

    internal class VolumeObject : IDisposable
    {
        internal int PID { get; private set; }
        internal AudioSessionControl2 AudioSession { get; private set; }

        public VolumeObject(int pid, AudioSessionControl2 audioSession)
        {
            this.PID = pid;
            this.AudioSession = audioSession;
        }

        public void Dispose()
        {
            AudioSession?.Dispose();
        }
    }
}
