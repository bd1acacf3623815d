// Stand-in for Unity's audio and web requests (UnityEngine.AudioSource, AudioClip, UnityEngine.Audio,
// UnityEngine.Networking): clips hold their samples, sources keep play state by the clock; nothing is heard. Web requests
// read local files only. Plain; not Unity's code.
using System;
using System.IO;
using System.Text;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public sealed class AudioClip : Object
    {
        float[] _data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                loadState = AudioDataLoadState.Loaded, _data = new float[lengthSamples * channels],
            };

        /// <summary>A clip whose samples stay encoded: its format is known, its data is not readable.</summary>
        internal static AudioClip Encoded(string name, int lengthSamples, int channels, int frequency) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                loadType = AudioClipLoadType.CompressedInMemory, loadState = AudioDataLoadState.Loaded,
            };

        /// <summary>
        /// This stub loads nothing and only reports the load state, which every clip made here
        /// already has as Loaded; Unity starts loading the clip's audio data.
        /// </summary>
        public bool LoadAudioData() => loadState == AudioDataLoadState.Loaded;

        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data == null) return false;
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        AnimationCurve _rolloff;
        bool _playing;
        float _start;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float reverbZoneMix { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>Seconds into the clip, by the clock since Play.</summary>
        public float time
        {
            // This stub reports time by the clock with no clip end or looping applied, so it keeps
            // growing past the clip's length; in Unity the playback position stays within the
            // clip.
            get => _playing ? (Time.time - _start) * Mathf.Abs(pitch) : 0f;
            set => _start = Time.time - value / Mathf.Max(Mathf.Abs(pitch), 1e-6f);
        }

        public bool isPlaying => _playing && clip != null && time < clip.length;

        public void Play()
        {
            _playing = clip != null;
            _start = Time.time;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => type == AudioSourceCurveType.CustomRolloff ? _rolloff : null;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) _rolloff = curve;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        /// <summary>The groups a host put in; those whose name contains the sub-path match.</summary>
        public AudioMixerGroup[] groups { get; set; } = Array.Empty<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Array.FindAll(groups, g => g != null && g.name.Contains(subPath));
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal virtual string Receive(byte[] data) => null;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _name;

        /// <summary>
        /// The audioType argument is ignored in this stub: Receive always reads the file as Ogg
        /// Vorbis. Unity picks the decoder from the audio type.
        /// </summary>
        public DownloadHandlerAudioClip(string uri, AudioType audioType) => _name = Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath);
        public AudioClip audioClip { get; private set; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        /// <summary>Reads an Ogg Vorbis file's format and length from its headers; the samples are not decoded.</summary>
        internal override string Receive(byte[] d)
        {
            if (d.Length < 58 || Encoding.ASCII.GetString(d, 0, 4) != "OggS") return "not an Ogg file";
            var p = 27 + d[26];
            if (p + 16 > d.Length || d[p] != 1 || Encoding.ASCII.GetString(d, p + 1, 6) != "vorbis") return "not an Ogg Vorbis file";
            int channels = d[p + 11], rate = BitConverter.ToInt32(d, p + 12);
            long granule = 0;
            for (var i = d.Length - 14; i >= 0; i--)
                if (d[i] == 'O' && d[i + 1] == 'g' && d[i + 2] == 'g' && d[i + 3] == 'S') { granule = BitConverter.ToInt64(d, i + 6); break; }
            audioClip = AudioClip.Encoded(_name, (int)granule, channels, rate);
            return null;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, DataProcessingError = 4 }

        public UnityWebRequest(string url) => this.url = url;

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Runs at once: only local files are read; anything else is a connection error.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile) return Fail(op, Result.ConnectionError, "Cannot connect to destination host");
            if (!File.Exists(uri.LocalPath)) return Fail(op, Result.ConnectionError, "Cannot connect to destination host: no file " + uri.LocalPath);
            var why = downloadHandler?.Receive(File.ReadAllBytes(uri.LocalPath));
            if (why != null) return Fail(op, Result.DataProcessingError, why);
            result = Result.Success;
            return op;
        }

        UnityWebRequestAsyncOperation Fail(UnityWebRequestAsyncOperation op, Result r, string message)
        {
            result = r;
            error = message;
            return op;
        }

        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, which releases the request's native
        /// resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
