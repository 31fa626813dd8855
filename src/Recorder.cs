// Records 16 kHz 16-bit mono PCM with winmm waveIn into one buffer of up to two minutes; plays the sounds.
using System.Runtime.InteropServices;
using System.Text;

namespace Speakpad;

sealed class Recorder : IDisposable
{
    /// <summary>
    /// MaxBytes is two minutes at 32000 bytes a second, 3,840,000 bytes; WAVE_MAPPER lets the
    /// system choose the input device.
    /// </summary>
    const int MaxBytes = 120 * 32000, WAVE_MAPPER = -1;

    [StructLayout(LayoutKind.Sequential)]
    struct WaveFormat { public short Tag, Channels; public int Rate, ByteRate; public short BlockAlign, Bits, Size; }

    [StructLayout(LayoutKind.Sequential)]
    struct WaveHeader { public IntPtr Data; public int Length, Recorded; public IntPtr User; public int Flags, Loops; public IntPtr Next, Reserved; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    struct WaveInCaps { public short Mid, Pid; public int Version; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; public int Formats; public short Channels, Reserved; }

    [DllImport("winmm.dll")] static extern int waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Ansi)] static extern int waveInGetDevCaps(IntPtr id, ref WaveInCaps caps, int size);
    [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, int device, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
    [DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
    [DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);
    [DllImport("winmm.dll", CharSet = CharSet.Ansi)] static extern bool PlaySound(string sound, IntPtr module, int flags);

    static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();
    /// <summary>
    /// _handle is non-zero exactly while recording; _header points to unmanaged memory from Start
    /// until Stop frees it.
    /// </summary>
    IntPtr _handle, _header;

    public bool IsRecording => _handle != IntPtr.Zero;

    /// <summary>
    /// Only device 0 is judged by name: with avoidance on and a Bluetooth-like name there, the
    /// first later device without one is chosen, else the mapper. With a headset listed first and a
    /// microphone array second the result is 1; with avoidance off, or the order reversed, it is
    /// -1.
    /// </summary>
    public static int PickDevice(IReadOnlyList<string> names, bool avoidBluetooth)
    {
        static bool IsBluetooth(string name) =>
            new[] { "Bluetooth", "AirPods", "Hands-Free", "Headset" }.Any(w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        if (!avoidBluetooth || names.Count == 0 || !IsBluetooth(names[0])) return WAVE_MAPPER;
        for (var i = 1; i < names.Count; i++)
            if (!IsBluetooth(names[i])) return i;
        return WAVE_MAPPER;
    }

    public void Start(bool avoidBluetooth)
    {
        if (IsRecording) return;
        // Names are listed in device index order so the index PickDevice returns can go straight
        // to waveInOpen.
        var names = Enumerable.Range(0, waveInGetNumDevs()).Select(i =>
        {
            var caps = new WaveInCaps();
            waveInGetDevCaps((IntPtr)i, ref caps, Marshal.SizeOf<WaveInCaps>());
            return caps.Name;
        }).ToList();
        // Tag 1 is PCM; BlockAlign 2 and ByteRate 32000 follow from one 16-bit channel at 16000
        // samples a second.
        var format = new WaveFormat { Tag = 1, Channels = 1, Rate = 16000, ByteRate = 32000, BlockAlign = 2, Bits = 16 };
        // A zero callback with flags 0 asks winmm for no notifications, so Stop reads the header
        // directly.
        var error = waveInOpen(out _handle, PickDevice(names, avoidBluetooth), ref format, IntPtr.Zero, IntPtr.Zero, 0);
        if (error != 0) throw new InvalidOperationException($"No microphone could be opened (error {error}).");
        _header = Marshal.AllocHGlobal(HeaderSize);
        // One buffer holds the whole take; it is prepared and queued before waveInStart so capture
        // goes straight into it.
        Marshal.StructureToPtr(new WaveHeader { Data = Marshal.AllocHGlobal(MaxBytes), Length = MaxBytes }, _header, false);
        waveInPrepareHeader(_handle, _header, HeaderSize);
        waveInAddBuffer(_handle, _header, HeaderSize);
        waveInStart(_handle);
    }

    public byte[] Stop()
    {
        if (!IsRecording) return Array.Empty<byte>();
        waveInReset(_handle);   // hands back the buffer with what was recorded so far
        // The header must be unprepared before the device closes and before its memory is freed
        // below.
        waveInUnprepareHeader(_handle, _header, HeaderSize);
        waveInClose(_handle);
        var header = Marshal.PtrToStructure<WaveHeader>(_header);
        var pcm = new byte[header.Recorded];
        Marshal.Copy(header.Data, pcm, 0, pcm.Length);
        Marshal.FreeHGlobal(header.Data);
        Marshal.FreeHGlobal(_header);
        // Zeroing the handle makes IsRecording false, so a second Stop or Dispose returns an empty
        // array.
        _handle = IntPtr.Zero;
        return pcm;
    }

    public static void PlaySound(bool start) =>
        PlaySound(start ? "DeviceConnect" : "DeviceDisconnect", IntPtr.Zero, 0x10001);   // SND_ALIAS | SND_ASYNC

    /// <summary>
    /// Writes the 44-byte RIFF header for mono 16-bit audio, then the samples: 10 PCM bytes give 54
    /// bytes, with 46 as the RIFF size and 32000 as the byte rate at 16000 Hz. The stream is
    /// rewound so readers start at the header.
    /// </summary>
    public static MemoryStream ToWav(byte[] pcm, int rate)
    {
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav, Encoding.ASCII);
        w.Write("RIFF".ToCharArray());
        w.Write(36 + pcm.Length);
        w.Write("WAVEfmt ".ToCharArray());
        w.Write(16);
        w.Write(0x00010001);   // PCM, one channel
        w.Write(rate);
        w.Write(rate * 2);
        w.Write(0x00100002);   // 2 bytes a sample, 16 bits
        w.Write("data".ToCharArray());
        w.Write(pcm.Length);
        w.Write(pcm);
        wav.Position = 0;
        return wav;
    }

    public void Dispose() => Stop();
}
