/*
 * Plays DTMF keypad tones through winmm's PlaySound from WAV images held in memory. Play maps a
 * key to its low and high frequencies and has RenderWav build a 16-bit mono WAV for it once. It
 * pins that buffer, keeps the handle in a shared cache and starts asynchronous playback from the
 * pinned address.
 */
using System.Runtime.InteropServices;

namespace Welranex.Mobile.Platforms.Windows;

internal static class WindowsKeyTones
{
    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(nint pszSound, nint hmod, uint fdwSound);

    /// <summary>
    /// Shared by concurrent callers under Gate; it holds one pinned WAV buffer per key, created on
    /// the first press and reused after.
    /// </summary>
    private static readonly Dictionary<char, GCHandle> Cache = new();
    private static readonly object Gate = new();

    /// <summary>Plays the DTMF pair of a keypad button from memory, apart from the call's audio.</summary>
    public static void Play(char key)
    {
        (int lo, int hi) = key switch
        {
            '1' => (697, 1209),
            '2' => (697, 1336),
            '3' => (697, 1477),
            '4' => (770, 1209),
            '5' => (770, 1336),
            '6' => (770, 1477),
            '7' => (852, 1209),
            '8' => (852, 1336),
            '9' => (852, 1477),
            '*' => (941, 1209),
            '0' => (941, 1336),
            '#' => (941, 1477),
            _ => (0, 0),
        };
        if (lo == 0)
        {
            return;
        }

        GCHandle pinned;
        lock (Gate)
        {
            if (!Cache.TryGetValue(key, out pinned))
            {
                // The buffer is pinned because SND_ASYNC returns before playback ends, and the
                // player keeps reading from the address it was given.
                pinned = GCHandle.Alloc(RenderWav(lo, hi), GCHandleType.Pinned);
                Cache[key] = pinned;
            }
        }

        try
        {
            /* SND_MEMORY | SND_ASYNC | SND_NODEFAULT: memory only, return immediately. */
            PlaySound(pinned.AddrOfPinnedObject(), nint.Zero, 0x0000_0004 | 0x0001 | 0x0002);
        }
        catch
        {
            /* Never let a tone error disturb the button. */
        }
    }

    private static byte[] RenderWav(int lo, int hi)
    {
        const int rate = 16000;
        // 1760 samples at 16000 Hz give 0.11 s of tone, and the 192-sample ramp is 12 ms at each
        // end.
        const int samples = 1760;
        const int ramp = 192;
        const double amplitude = 5000;
        byte[] pcm = new byte[samples * 2];
        double wlo = 2 * Math.PI * lo / rate;
        double whi = 2 * Math.PI * hi / rate;
        for (int i = 0; i < samples; i++)
        {
            // This is a linear fade in and out: i = 96 gives 0.5, and i = 1700 gives 60/192 ≈
            // 0.31, so the wave starts and ends near zero instead of with a jump.
            double env = i < ramp
                ? i / (double)ramp
                : i > samples - ramp ? (samples - i) / (double)ramp : 1;
            // Two unit sines sum to at most 2, so the peak is 10000, inside short range.
            short value = (short)((Math.Sin(wlo * i) + Math.Sin(whi * i)) * amplitude * env);
            pcm[2 * i] = (byte)value;
            pcm[2 * i + 1] = (byte)(value >> 8);
        }

        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts what follows this field: 4 for WAVE, 24 for the fmt chunk, 8
            // for the data header, plus 3520 PCM bytes, giving 3556.
            writer.Write(36 + pcm.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(rate);
            writer.Write(rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(pcm.Length);
            writer.Write(pcm);
        }
        return stream.ToArray();
    }
}
