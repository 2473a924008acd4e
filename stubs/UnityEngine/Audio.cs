// Stand-in of Unity's audio: AudioClip (length and format read from the WAV or Ogg file's headers; WAV samples
// are decoded), AudioSource (keeps its values and reports time passing on the audio clock; no sound is
// made) and AudioSettings.dspTime.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public static class AudioSettings
    {
        /// <summary>The audio clock: it runs with the frames' real time.</summary>
        public static double dspTime => Engine.realtime;
    }

    public sealed class AudioClip : Object
    {
        float[] data;   // interleaved samples, when decoded

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioClipLoadType loadType { get; private set; }

        public bool GetData(float[] dest, int offsetSamples)
        {
            // Ogg clips, and any file this stub fails to parse, have no samples here, so GetData
            // returns false for them. Unity decodes Ogg clips that are loaded with
            // DecompressOnLoad.
            if (data == null) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, Math.Min(start, data.Length), dest, 0, Math.Max(0, Math.Min(dest.Length, data.Length - start)));
            return true;
        }

        /// <summary>A clip from a file's bytes: WAV (PCM 8/16/24/32-bit or float) is decoded, Ogg gives its length.</summary>
        internal static AudioClip FromBytes(string name, byte[] b, AudioType type, bool stream)
        {
            var c = new AudioClip { name = name, loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad };
            try
            {
                if (b.Length >= 12 && Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WAVE") c.ReadWav(b);
                else if (b.Length >= 4 && Encoding.ASCII.GetString(b, 0, 4) == "OggS") c.ReadOgg(b);
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException) { }
            return c;
        }

        void ReadWav(byte[] b)
        {
            int pos = 12, fmt = 1, bits = 16;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    fmt = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    frequency = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    if (fmt == -2 && size >= 26) fmt = BitConverter.ToInt16(b, body + 24);   // extensible
                }
                else if (id == "data")
                {
                    int bytesPer = bits / 8, n = Math.Min(size, b.Length - body) / Math.Max(1, bytesPer);
                    data = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        int o = body + i * bytesPer;
                        data[i] = fmt == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    samples = n / Math.Max(1, channels);
                }
                pos = body + size + (size & 1);
            }
        }

        void ReadOgg(byte[] b)
        {
            // The Vorbis identification header gives channels and rate; the last page's granule position the length.
            int v = IndexOf(b, Encoding.ASCII.GetBytes("\u0001vorbis"), 0);
            if (v >= 0 && v + 16 <= b.Length) { channels = b[v + 11]; frequency = BitConverter.ToInt32(b, v + 12); }
            var tag = Encoding.ASCII.GetBytes("OggS");
            for (int p = b.Length - 14; p >= 0; p--)
                if (b[p] == tag[0] && b[p + 1] == tag[1] && b[p + 2] == tag[2] && b[p + 3] == tag[3])
                {
                    long g = BitConverter.ToInt64(b, p + 6);
                    if (g > 0) { samples = (int)Math.Min(int.MaxValue, g); break; }
                }
        }

        static int IndexOf(byte[] b, byte[] what, int from)
        {
            for (int i = from; i + what.Length <= b.Length; i++)
            {
                int k = 0;
                while (k < what.Length && b[i + k] == what[k]) k++;
                if (k == what.Length) return i;
            }
            return -1;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        double startDsp = double.NaN;   // audio-clock time at which position 0 plays
        float pausedAt = -1;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;

        float Position => double.IsNaN(startDsp) ? 0f : (float)((AudioSettings.dspTime - startDsp) * pitch);

        /// <summary>Playing from its start time until the clip's end (forever when looping).</summary>
        public bool isPlaying
        {
            get
            {
                if (double.IsNaN(startDsp) || clip == null || pausedAt >= 0) return false;
                if (AudioSettings.dspTime < startDsp) return true;
                return loop || Position < clip.length;
            }
        }

        public float time
        {
            get
            {
                if (pausedAt >= 0) return pausedAt;
                if (clip == null || double.IsNaN(startDsp)) return 0f;
                float p = Mathf.Max(0f, Position);
                return loop && clip.length > 0 ? p % clip.length : Mathf.Min(p, clip.length);
            }
            set
            {
                if (double.IsNaN(startDsp)) { seek = value; return; }
                startDsp = AudioSettings.dspTime - value / (pitch != 0 ? pitch : 1f);
            }
        }
        float seek;

        public void Play() { pausedAt = -1; startDsp = AudioSettings.dspTime - seek / (pitch != 0 ? pitch : 1f); seek = 0; }
        public void PlayScheduled(double time) { pausedAt = -1; startDsp = time; }
        /// <summary>
        /// PlayOneShot plays nothing in this stub and leaves isPlaying and time unchanged. In Unity
        /// it plays the clip once, layered over whatever the source is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public void Stop() { startDsp = double.NaN; pausedAt = -1; seek = 0; }
        public void Pause() { if (isPlaying) pausedAt = time; }
    }
}
