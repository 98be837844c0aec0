using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

// The programs take their root from the running assembly's folder, which every test shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Fixtures
{
    protected static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

    protected Fixtures()
    {
        foreach (var folder in new[] { "private", "jukebox" })
            if (Directory.Exists(Path.Combine(Root, folder))) Directory.Delete(Path.Combine(Root, folder), true);
        foreach (var file in new[] { "version.txt", "VoiceEditor.exe" }) File.Delete(Path.Combine(Root, file));
    }

    protected static string Write(string path, string text)
    {
        path = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    protected static string Write(string path, byte[] bytes)
    {
        path = Write(path, "");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    protected static T Get<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    protected static object Call(object target, string method, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Invoke(target is Type ? null : target, args);
    }

    // A mono ADX of the given length at 8000 Hz: each frame's scale is 0x00FF and each code 1.
    protected static byte[] AdxFile(double seconds)
    {
        int samples = (int)(seconds * 8000), frames = (samples + 31) / 32;
        var b = new List<byte> { 0x80, 0x00, 0x00, 0x1C, 0x03, 0x12, 0x04, 0x01 };
        b.AddRange(Be32(8000)); b.AddRange(Be32(samples));
        b.AddRange(new byte[] { 0x01, 0xF4, 0x03, 0x00 });
        b.AddRange(new byte[0x1A - b.Count]);
        b.AddRange(Encoding.ASCII.GetBytes("(c)CRI"));
        for (int i = 0; i < frames; i++)
            b.AddRange(new byte[] { 0x00, 0xFF }.Concat(Enumerable.Repeat((byte)0x11, 16)));
        b.AddRange(new byte[] { 0x80, 0x01, 0x00, 0x0E }.Concat(new byte[14]));
        return b.ToArray();
    }

    static byte[] Be32(int n) { return new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }; }

    // An AFS archive of the named files; a size may be set past the archive's end.
    protected static byte[] Afs(params Tuple<string, byte[], uint>[] files)
    {
        var body = new MemoryStream();
        var table = new BinaryWriter(new MemoryStream());
        table.Write(0x00534641); table.Write(files.Length);
        int start = 8 + 8 * (files.Length + 1);
        foreach (var file in files)
        {
            table.Write(start + (int)body.Length); table.Write(file.Item3 != 0 ? file.Item3 : (uint)file.Item2.Length);
            body.Write(file.Item2, 0, file.Item2.Length);
        }
        table.Write(start + (int)body.Length); table.Write(48 * files.Length);
        foreach (var file in files)
        {
            var name = new byte[48];
            Encoding.ASCII.GetBytes(file.Item1).CopyTo(name, 0);
            body.Write(name, 0, 48);
        }
        return ((MemoryStream)table.BaseStream).ToArray().Concat(body.ToArray()).ToArray();
    }

    protected static Tuple<string, byte[], uint> Entry(string name, byte[] data, uint size = 0)
    {
        return Tuple.Create(name, data, size);
    }
}
