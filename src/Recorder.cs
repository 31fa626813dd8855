/*
 * Records 16 kHz, 16-bit mono PCM from a microphone with winmm's waveIn functions, and plays the
 * start and stop sounds. A pump thread hands the driver's filled buffers back to it until Stop.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Speakpad;

sealed class Recorder : IDisposable
{
    const int Rate = 16000, BufferBytes = 3200, WAVE_MAPPER = -1, WHDR_DONE = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct WaveFormat
    {
        public short Tag, Channels;
        public int SamplesPerSec, AvgBytesPerSec;
        public short BlockAlign, BitsPerSample, Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WaveHeader
    {
        public IntPtr Data;
        public int BufferLength, BytesRecorded;
        public IntPtr User;
        public int Flags, Loops;
        public IntPtr Next, Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct WaveInCaps
    {
        public short Mid, Pid;
        public int DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public int Formats;
        public short Channels, Reserved;
    }

    [DllImport("winmm.dll")] static extern int waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Ansi)] static extern int waveInGetDevCaps(IntPtr id, ref WaveInCaps caps, int size);
    [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr handle, int device, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] static extern int waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] static extern int waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] static extern int waveInClose(IntPtr handle);
    [DllImport("winmm.dll", CharSet = CharSet.Ansi)] static extern bool PlaySound(string sound, IntPtr module, int flags);

    static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();
    static readonly string[] BluetoothWords = { "Bluetooth", "AirPods", "Hands-Free", "Headset" };

    readonly MemoryStream _pcm = new();
    readonly List<IntPtr> _headers = new();
    IntPtr _handle;
    Thread? _pump;
    volatile bool _stopping;

    public bool IsRecording => _handle != IntPtr.Zero;

    /// <summary>
    /// The device to record from: the default (WAVE_MAPPER), or with avoidBluetooth on and a
    /// Bluetooth default (the first name), the first other input.
    /// </summary>
    public static int PickDevice(IReadOnlyList<string> names, bool avoidBluetooth)
    {
        bool IsBluetooth(string name) => BluetoothWords.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        if (!avoidBluetooth || names.Count == 0 || !IsBluetooth(names[0])) return WAVE_MAPPER;
        for (var i = 1; i < names.Count; i++)
            if (!IsBluetooth(names[i])) return i;
        return WAVE_MAPPER;
    }

    static List<string> DeviceNames()
    {
        var names = new List<string>();
        for (var i = 0; i < waveInGetNumDevs(); i++)
        {
            var caps = new WaveInCaps();
            waveInGetDevCaps((IntPtr)i, ref caps, Marshal.SizeOf<WaveInCaps>());
            names.Add(caps.Name);
        }
        return names;
    }

    public void Start(bool avoidBluetooth)
    {
        if (IsRecording) return;
        var format = new WaveFormat
        {
            Tag = 1, Channels = 1, SamplesPerSec = Rate, AvgBytesPerSec = Rate * 2, BlockAlign = 2, BitsPerSample = 16,
        };
        var error = waveInOpen(out var handle, PickDevice(DeviceNames(), avoidBluetooth), ref format, IntPtr.Zero, IntPtr.Zero, 0);
        if (error != 0) throw new InvalidOperationException($"No microphone could be opened (error {error}).");
        _handle = handle;
        _pcm.SetLength(0);
        _stopping = false;
        for (var i = 0; i < 4; i++)
        {
            var header = Marshal.AllocHGlobal(HeaderSize);
            Marshal.StructureToPtr(new WaveHeader { Data = Marshal.AllocHGlobal(BufferBytes), BufferLength = BufferBytes }, header, false);
            waveInPrepareHeader(_handle, header, HeaderSize);
            waveInAddBuffer(_handle, header, HeaderSize);
            _headers.Add(header);
        }
        waveInStart(_handle);
        _pump = new Thread(Pump) { IsBackground = true };
        _pump.Start();
    }

    /// <summary>Copies each filled buffer out and gives it back to the driver.</summary>
    void Pump()
    {
        while (!_stopping)
        {
            foreach (var header in _headers)
            {
                if (!Collect(header)) continue;
                waveInAddBuffer(_handle, header, HeaderSize);
            }
            Thread.Sleep(10);
        }
    }

    bool Collect(IntPtr header)
    {
        var h = Marshal.PtrToStructure<WaveHeader>(header);
        if ((h.Flags & WHDR_DONE) == 0) return false;
        var bytes = new byte[h.BytesRecorded];
        Marshal.Copy(h.Data, bytes, 0, bytes.Length);
        lock (_pcm) _pcm.Write(bytes, 0, bytes.Length);
        h.Flags &= ~WHDR_DONE;
        h.BytesRecorded = 0;
        Marshal.StructureToPtr(h, header, false);
        return true;
    }

    /// <summary>Stops recording and returns what was heard.</summary>
    public byte[] Stop()
    {
        if (!IsRecording) return Array.Empty<byte>();
        _stopping = true;
        _pump?.Join();
        waveInReset(_handle);
        foreach (var header in _headers)
        {
            Collect(header);
            waveInUnprepareHeader(_handle, header, HeaderSize);
            Marshal.FreeHGlobal(Marshal.PtrToStructure<WaveHeader>(header).Data);
            Marshal.FreeHGlobal(header);
        }
        _headers.Clear();
        waveInClose(_handle);
        _handle = IntPtr.Zero;
        lock (_pcm) return _pcm.ToArray();
    }

    /// <summary>The system's device-connect sound when listening starts, disconnect when it stops.</summary>
    public static void PlaySound(bool start) =>
        PlaySound(start ? "DeviceConnect" : "DeviceDisconnect", IntPtr.Zero, 0x10000 | 0x1);   // SND_ALIAS | SND_ASYNC

    /// <summary>Wraps 16-bit mono PCM in a WAV header.</summary>
    public static MemoryStream ToWav(byte[] pcm, int rate)
    {
        var wav = new MemoryStream(44 + pcm.Length);
        using (var w = new BinaryWriter(wav, Encoding.ASCII, leaveOpen: true))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + pcm.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(pcm.Length);
            w.Write(pcm);
        }
        wav.Position = 0;
        return wav;
    }

    public void Dispose() => Stop();
}
