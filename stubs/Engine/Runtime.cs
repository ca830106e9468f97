// Stand-in for Unity's runtime services: time, application, screen, textures and fonts, screenshots.
// ScreenCapture writes a blank PNG of the screen's size (times the factor asked for) at the end of the frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledTime => realtimeSinceStartup;
        public static float time { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        public static bool runInBackground { get; set; }
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Game";
        public static int targetFrameRate { get; set; } = 60;
        public static bool isPlaying => true;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum SystemLanguage { Chinese = 6, English = 10, French = 14, German = 15, Japanese = 22, Korean = 23, Russian = 30, Spanish = 34, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 43 }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) => this.format = format;
        public TextureFormat format { get; } = TextureFormat.RGBA32;
        Color32[] _pixels;
        /// <summary>
        /// The array is stored as given, with no size check; Unity's SetPixels32 rejects an array
        /// smaller than width times height.
        /// </summary>
        public void SetPixels32(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32> colors) => _pixels = colors;
        /// <summary>Uploads to the GPU: nothing to do here.</summary>
        public void Apply() { }
        static Texture2D _white;
        public static Texture2D whiteTexture => _white ? _white : _white = new Texture2D(4, 4) { name = "white" };
    }

    public sealed class Font : Object
    {
        public int fontSize { get; private set; }
        /// <summary>
        /// No OS font is looked up: the font only carries the name and size asked for, whatever
        /// fonts the system has.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new() { name = name, fontSize = size };
    }

    public static class ScreenCapture
    {
        internal static readonly List<(string path, int scale)> Pending = new();
        public static void CaptureScreenshot(string path) => CaptureScreenshot(path, 1);
        public static void CaptureScreenshot(string path, int superSize) => Pending.Add((path, Math.Max(1, superSize)));

        internal static void WritePending()
        {
            foreach (var (path, scale) in Pending)
            {
                try { File.WriteAllBytes(path, BlankPng(Screen.width * scale, Screen.height * scale)); }
                catch (Exception e) { Console.Error.WriteLine("[ScreenCapture] " + e.Message); }
            }
            Pending.Clear();
        }

        /// <summary>A black RGB image in the PNG format.</summary>
        static byte[] BlankPng(int w, int h)
        {
            var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h);
            ihdr[8] = 8; ihdr[9] = 2;
            Chunk(ms, "IHDR", ihdr);
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * 3];
                for (var y = 0; y < h; y++) z.Write(row);
            }
            Chunk(ms, "IDAT", raw.ToArray());
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        static void BE(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, data.Length);
            for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            var crc = 0xFFFFFFFFu;
            foreach (var b in head.AsSpan(4)) crc = Crc(crc, b);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            BE(tail, 0, (int)~crc);
            s.Write(tail);
        }

        static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }
}
