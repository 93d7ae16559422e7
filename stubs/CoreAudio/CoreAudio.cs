/*
 * Stand-in for the Windows audio endpoints (WASAPI, NAudio.Wasapi), which need Windows COM and do
 * not exist here. Each .wav file of the folder named by VOICE_LOOPBACK_ENDPOINTS is one active
 * render endpoint: its id is the file name, its friendly name the name without extension, and the
 * first in name order is the default. Loopback capture plays the file's samples in its own format,
 * in ~10 ms buffers at the real-time pace, and then delivers nothing until StopRecording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    public enum Role { Console, Multimedia, Communications }
    [Flags] public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public class MMDevice
    {
        internal MMDevice(string path) { Path = path; }
        internal string Path { get; }
        public string ID => System.IO.Path.GetFileName(Path);
        public string FriendlyName => System.IO.Path.GetFileNameWithoutExtension(Path);
    }

    public class MMDeviceEnumerator
    {
        // 0x80070490 is what Windows answers when the element is not found.
        static COMException NotFound() => new COMException("Element not found.", unchecked((int)0x80070490));

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            string folder = Environment.GetEnvironmentVariable("VOICE_LOOPBACK_ENDPOINTS");
            if (dataFlow == DataFlow.Capture || (stateMask & DeviceState.Active) == 0 ||
                string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new MMDevice[0];
            return Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new MMDevice(f)).ToList();
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault() ?? throw NotFound();
        }

        public MMDevice GetDevice(string id)
        {
            return EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .FirstOrDefault(d => d.ID == id) ?? throw NotFound();
        }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IDisposable
    {
        readonly WaveFileReader reader;
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        Thread thread;
        int stopped;

        public WasapiLoopbackCapture(MMDevice captureDevice)
        {
            reader = new WaveFileReader(captureDevice.Path);
        }

        public WaveFormat WaveFormat => reader.WaveFormat;
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            thread = new Thread(Capture) { IsBackground = true };
            thread.Start();
        }

        void Capture()
        {
            Exception error = null;
            try
            {
                int block = WaveFormat.BlockAlign;
                var buffer = new byte[Math.Max(block, WaveFormat.AverageBytesPerSecond / 100 / block * block)];
                var clock = Stopwatch.StartNew();
                long delivered = 0;
                int read;
                while (!stop.WaitOne(0) && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                    delivered += read;
                    // Waits until the audio delivered so far has had time to play.
                    long due = delivered * 1000 / WaveFormat.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                    if (due > 0) stop.WaitOne((int)due);
                }
                stop.WaitOne();
            }
            catch (Exception e) { error = e; }
            if (Interlocked.Exchange(ref stopped, 1) == 0) RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void StopRecording()
        {
            stop.Set();
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
        }

        public void Dispose()
        {
            StopRecording();
            reader.Dispose();
        }
    }
}
