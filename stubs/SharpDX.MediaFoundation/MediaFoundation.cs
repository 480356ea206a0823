// Stand-in for SharpDX.MediaFoundation, which no registry serves; Windows Media Foundation cannot run here.
// It holds only the members that CreateImageFromMovie calls, and hands the decoding to ffprobe and ffmpeg:
// the reader always gives top-down RGB32 (BGRX) frames.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace SharpDX.MediaFoundation
{
    public static class MediaManager
    {
        // Nothing to start or to shut down: ffprobe and ffmpeg run for each call that needs them.
        public static void Startup() { }
        public static void Shutdown() { }
    }

    public enum SourceReaderIndex { FirstVideoStream, MediaSource }

    [Flags]
    public enum SourceReaderControlFlags { None = 0 }

    [Flags]
    public enum SourceReaderFlags { None = 0, EndOfStream = 2 }

    public class MediaAttributeKey<T>
    {
        /// <summary>
        /// This stub draws a new random GUID on each run, unlike SharpDX, whose attribute keys
        /// carry Media Foundation's fixed GUIDs.
        /// </summary>
        public Guid Guid { get; } = Guid.NewGuid();
    }

    public static class SourceReaderAttributeKeys
    {
        public static readonly MediaAttributeKey<bool> EnableVideoProcessing = new MediaAttributeKey<bool>();
    }

    public static class MediaTypeAttributeKeys
    {
        public static readonly MediaAttributeKey<Guid> MajorType = new MediaAttributeKey<Guid>();
        public static readonly MediaAttributeKey<Guid> Subtype = new MediaAttributeKey<Guid>();
        // Width in the high 32 bits, height in the low.
        public static readonly MediaAttributeKey<long> FrameSize = new MediaAttributeKey<long>();
        public static readonly MediaAttributeKey<int> DefaultStride = new MediaAttributeKey<int>();
    }

    public static class PresentationDescriptionAttributeKeys
    {
        // In 100 ns units.
        public static readonly MediaAttributeKey<long> Duration = new MediaAttributeKey<long>();
    }

    public static class MediaTypeGuids
    {
        /// <summary>
        /// This stub draws a random GUID on each run, unlike SharpDX, where this is Media
        /// Foundation's fixed video major-type GUID.
        /// </summary>
        public static readonly Guid Video = Guid.NewGuid();
    }

    public static class VideoFormatGuids
    {
        public static readonly Guid Rgb32 = Guid.NewGuid();
    }

    public class MediaAttributes : IDisposable
    {
        private readonly Dictionary<Guid, object> values = new Dictionary<Guid, object>();

        public void Set<T>(Guid guidKey, T value) { values[guidKey] = value; }
        public void Set<T>(MediaAttributeKey<T> guidKey, T value) { Set(guidKey.Guid, value); }
        public T Get<T>(MediaAttributeKey<T> guidKey) { return (T)values[guidKey.Guid]; }
        public void Dispose() { }
    }

    public class MediaType : MediaAttributes
    {
    }

    public class SourceReader : IDisposable
    {
        private readonly string url;
        private readonly int frameLength;
        private readonly MediaType currentType = new MediaType();
        private readonly MediaAttributes presentation = new MediaAttributes();
        private long position;
        private int samplesRead; // since the last SetCurrentPosition

        public SourceReader(string url, MediaAttributes attributes)
        {
            this.url = url;
            var info = new Dictionary<string, string>();
            string probe = Encoding.UTF8.GetString(Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height:format=duration -of default=noprint_wrappers=1 \"{url}\"", out _));
            foreach (string line in probe.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                info[line.Split('=')[0]] = line.Split('=')[1];
            int width = int.Parse(info["width"]);
            int height = int.Parse(info["height"]);
            frameLength = width * height * 4;
            currentType.Set(MediaTypeAttributeKeys.FrameSize, ((long)width << 32) | (uint)height);
            currentType.Set(MediaTypeAttributeKeys.DefaultStride, width * 4);
            presentation.Set(PresentationDescriptionAttributeKeys.Duration, Ticks(info["duration"]));
        }

        // The reader gives RGB32 only, which is what the caller asks for.
        public void SetCurrentMediaType(SourceReaderIndex streamIndex, MediaType mediaType) { }

        public MediaType GetCurrentMediaType(SourceReaderIndex streamIndex) => currentType;

        public T GetPresentationAttribute<T>(SourceReaderIndex streamIndex, MediaAttributeKey<T> guidAttribute)
            => presentation.Get(guidAttribute);

        public void SetCurrentPosition(long position)
        {
            this.position = position;
            samplesRead = 0;
        }

        // Gives the next frame at or after the position, or null with EndOfStream past the last frame.
        public Sample ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlags controlFlags,
            out int actualStreamIndex, out SourceReaderFlags streamFlags, out long timestamp)
        {
            // This stub ignores the stream index and control flags and always reports stream 0,
            // unlike SharpDX, where the reader reports the stream the sample came from.
            actualStreamIndex = 0;
            samplesRead++;
            string seconds = (position / 1e7).ToString("0.0######", CultureInfo.InvariantCulture);
            byte[] pixels = Run("ffmpeg", $"-hide_banner -nostdin -copyts -ss {seconds} -i \"{url}\" -map 0:v:0 -frames:v {samplesRead} -vf showinfo -f rawvideo -pix_fmt bgr0 -", out string log);
            if (pixels.Length < samplesRead * frameLength)
            {
                streamFlags = SourceReaderFlags.EndOfStream;
                timestamp = 0;
                return null;
            }
            streamFlags = SourceReaderFlags.None;
            timestamp = Ticks(Regex.Matches(log, @"pts_time:(\S+)")[samplesRead - 1].Groups[1].Value);
            var frame = new byte[frameLength];
            Array.Copy(pixels, (samplesRead - 1) * frameLength, frame, 0, frameLength);
            return new Sample(frame);
        }

        /// <summary>
        /// This stub's Dispose is empty, unlike SharpDX, where disposing releases the underlying
        /// Media Foundation COM object.
        /// </summary>
        public void Dispose() { }

        private static long Ticks(string seconds)
            => (long)Math.Round(double.Parse(seconds, CultureInfo.InvariantCulture) * 1e7);

        private static byte[] Run(string program, string arguments, out string log)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            using (var output = new MemoryStream())
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                log = error.Result;
                if (process.ExitCode != 0) throw new IOException($"{program}: {log.Trim()}");
                return output.ToArray();
            }
        }
    }

    public class Sample : IDisposable
    {
        private readonly byte[] pixels;

        internal Sample(byte[] pixels) { this.pixels = pixels; }

        public MediaBuffer ConvertToContiguousBuffer() => new MediaBuffer(pixels);

        public void Dispose() { }
    }

    public class MediaBuffer : IDisposable
    {
        private readonly byte[] data;
        private GCHandle handle;

        internal MediaBuffer(byte[] data) { this.data = data; }

        public IntPtr Lock(out int maxLength, out int currentLength)
        {
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            maxLength = currentLength = data.Length;
            return handle.AddrOfPinnedObject();
        }

        public void Unlock() { handle.Free(); }

        public void Dispose()
        {
            if (handle.IsAllocated) handle.Free();
        }
    }
}
