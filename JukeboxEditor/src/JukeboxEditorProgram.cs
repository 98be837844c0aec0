/*
 * Runs JukeboxEditor as the main window, defines plain holders for tracks and albums, and turns
 * ADX audio into an in-memory 16-bit PCM WAV for preview. ToWav checks the header through Header,
 * derives two fixed-point prediction coefficients from the cutoff and sample rate, then decodes
 * one frame per channel at a time, interleaving the channels. A 44-byte blank header is written
 * first and filled in once the PCM length is known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class JukeboxEditorProgram {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new JukeboxEditor());
    }
}

internal class Track {
    public string File;
    public string Name;
    public string Path;
    public long Offset;
    public long Size;
    public double Seconds;
}

internal class Album {
    public string Tab;
    public string Title;
    public string Folder;
    public List<Track> Tracks = new List<Track>();
}

// ADX to WAV, for the preview
internal static class Adx {
    static int Be16(byte[] b, int at) { return (b[at] << 8) | b[at + 1]; }
    /// <summary>
    /// The uint cast keeps counts with the top bit set positive once widened to long.
    /// </summary>
    static long Be32(byte[] b, int at) { return (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]); }

    public static bool Header(byte[] b, out int channels, out int rate, out long samples) {
        channels = 0; rate = 0; samples = 0;
        if (b.Length < 20 || b[0] != 0x80 || b[1] != 0x00) return false;
        // Byte 7 holds the channel count, bytes 8 to 11 the rate and bytes 12 to 15 the samples
        // per channel, all big-endian.
        channels = b[7]; rate = (int)Be32(b, 8); samples = Be32(b, 12);
        return channels > 0 && rate > 0;
    }

    public static byte[] ToWav(byte[] b) {
        int channels, rate; long total_samples;
        if (!Header(b, out channels, out rate, out total_samples))
            throw new InvalidDataException("not an ADX file");
        int data = Be16(b, 2) + 4;   // the offset is counted from byte 4
        int cutoff = Be16(b, 16);
        if (b[4] != 0x03 || b[5] != 0x12 || b[6] != 0x04 || b[19] != 0x00 || cutoff == 0 || channels > 8)
            throw new InvalidDataException("an ADX kind the preview cannot play");

        // the prediction filter from the cutoff
        float cos = (float)Math.Cos(2 * Math.PI * cutoff / rate), sqrt2 = 1.41421356f;
        float diff = sqrt2 - cos, sqrt2_less_1 = 0.41421354f;
        float alpha = (diff - (float)Math.Sqrt((diff + sqrt2_less_1) * (diff - sqrt2_less_1)))
                      / sqrt2_less_1;
        // Both coefficients are scaled by 4096 to match the shift by 12 below: coef1 is 2·alpha
        // and coef2 is −alpha².
        int coef1 = (short)(alpha * 8192), coef2 = (short)(alpha * alpha * -4096);

        MemoryStream pcm = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(pcm);
        writer.Write(new byte[44]);
        // Holds each channel's last two outputs, carried across frames.
        int[,] prev = new int[channels, 2];
        long decoded = 0; short[] pcm32 = new short[32 * channels];
        int at = data;
        // Also stops when a whole set of channel frames no longer fits in the buffer.
        while (decoded < total_samples && at + 18 * channels <= b.Length) {
            if (b[at] == 0x80 && b[at + 1] == 0x01) break;   // an end, whatever the header count says
            for (int c = 0; c < channels; c++) {
                // Each 18-byte frame is a big-endian scale, stored as one less than its value,
                // followed by 32 four-bit codes.
                int block = at + c * 18, scale = (short)Be16(b, block) + 1;
                for (int i = 0; i < 32; i++) {
                    int packed = b[block + 2 + i / 2];
                    // The high nibble comes first, and xor 8 minus 8 sign-extends it: 0xF gives −1
                    // and 0x8 gives −8.
                    int code = (((i & 1) == 0 ? (packed >> 4) : (packed & 0xF)) ^ 8) - 8;
                    int audio = code * scale + ((coef1 * prev[c, 0] + coef2 * prev[c, 1]) >> 12);
                    audio = audio > 32767 ? 32767 : audio < -32768 ? -32768 : audio;
                    prev[c, 1] = prev[c, 0]; prev[c, 0] = audio;
                    pcm32[i * channels + c] = (short)audio;
                }
            }
            // Trims the last frame, so 100 samples are written as 32, 32, 32 and 4.
            long these = Math.Min(32, total_samples - decoded);
            for (int i = 0; i < these * channels; i++) writer.Write(pcm32[i]);
            decoded += these; at += 18 * channels;
        }
        writer.Flush();
        byte[] data_written = pcm.ToArray();
        int pcm_bytes = data_written.Length - 44;
        // fill in the header
        using (BinaryWriter h = new BinaryWriter(new MemoryStream(data_written))) {
            h.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); h.Write(36 + pcm_bytes);
            h.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); h.Write(16);
            h.Write((short)1); h.Write((short)channels); h.Write(rate);
            h.Write(rate * channels * 2); h.Write((short)(channels * 2)); h.Write((short)16);
            h.Write(System.Text.Encoding.ASCII.GetBytes("data")); h.Write(pcm_bytes);
        }
        return data_written;
    }
}
