// Stand-in for UnityEngine.Networking's audio download (UnityWebRequestMultimedia.GetAudioClip,
// DownloadHandlerAudioClip): reads the file of a file:/// URL and decodes it into an AudioClip, WAV
// here, Ogg Vorbis with NVorbis and MP3 with NLayer. A file it can't read or decode gives a failed
// result with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AsyncOperation
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string url;
        internal AudioType audioType;
        internal AudioClip clip;

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        /// <summary>Does the whole request at once; the operation it returns is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // "file:///" + an absolute Linux path gives four slashes; the path keeps one of them.
            string path = url.StartsWith("file:///") ? url.Substring("file:///".Length) : url;
            if (path.StartsWith("//")) path = path.Substring(1);
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { return Fail(Result.ConnectionError, "Cannot read file: " + e.Message); }
            try { clip = AudioDecoder.Decode(bytes, audioType); }
            catch (Exception e) { return Fail(Result.DataProcessingError, "Cannot decode audio: " + e.Message); }
            result = Result.Success;
            return new UnityWebRequestAsyncOperation();
        }

        private UnityWebRequestAsyncOperation Fail(Result failure, string message)
        {
            result = failure;
            error = message;
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>
        /// Empty, unlike Unity's Dispose, which releases the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest { url = uri, audioType = audioType };
    }

    public class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }

    internal static class AudioDecoder
    {
        public static AudioClip Decode(byte[] bytes, AudioType type)
        {
            float[] samples;
            int channels, rate;
            switch (type)
            {
                case AudioType.WAV:
                    samples = DecodeWav(bytes, out channels, out rate);
                    break;
                case AudioType.OGGVORBIS:
                    using (var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
                    {
                        channels = reader.Channels;
                        rate = reader.SampleRate;
                        samples = ReadAll(reader.ReadSamples);
                    }
                    break;
                case AudioType.MPEG:
                    using (var mpeg = new NLayer.MpegFile(new MemoryStream(bytes)))
                    {
                        channels = mpeg.Channels;
                        rate = mpeg.SampleRate;
                        samples = ReadAll(mpeg.ReadSamples);
                    }
                    break;
                // Only WAV, Ogg Vorbis and MP3 decode here. Any other type ends as a
                // DataProcessingError, whereas Unity's loader also handles types such as AIFF.
                default:
                    throw new NotSupportedException($"audio type {type}");
            }
            if (channels <= 0 || rate <= 0 || samples.Length < channels) throw new InvalidDataException("no audio in file");
            var clip = AudioClip.Create("", samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static float[] ReadAll(Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buffer = new float[4096];
            int n;
            while ((n = read(buffer, 0, buffer.Length)) > 0)
                all.AddRange(new ArraySegment<float>(buffer, 0, n));
            return all.ToArray();
        }

        /// <summary>RIFF WAVE with integer PCM (8, 16, 24 or 32 bit) or 32-bit float samples, plain or extensible.</summary>
        private static float[] DecodeWav(byte[] b, out int channels, out int rate)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF WAVE file");
            int format = 0, bits = 0;
            channels = rate = 0;
            for (int pos = 12; pos + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format's first two bytes.
                    if (format == unchecked((short)0xFFFE) && size >= 26) format = BitConverter.ToInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || (format != 1 && !(format == 3 && bits == 32)) || bits % 8 != 0 || bits == 0 || bits > 32)
                        throw new InvalidDataException($"unsupported WAV format {format} with {bits} bits");
                    int width = bits / 8;
                    var samples = new float[size / width];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int at = body + i * width;
                        samples[i] = format == 3 ? BitConverter.ToSingle(b, at)
                            : width == 1 ? (b[at] - 128) / 128f
                            : (float)((BitConverter.ToInt32(Widen(b, at, width), 0)) / 2147483648.0);
                    }
                    return samples;
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("WAV file has no data chunk");
        }

        /// <summary>A little-endian sample of 2, 3 or 4 bytes, shifted up to fill 32 bits.</summary>
        private static byte[] Widen(byte[] b, int at, int width)
        {
            var word = new byte[4];
            Array.Copy(b, at, word, 4 - width, width);
            return word;
        }
    }
}
