// Stand-in for UnityEngine's audio types and UnityWebRequest's audio download (see README). There is
// no sound device: a playing source's position follows game time. Files are decoded for real, WAV
// through NAudio.Core and MP3 through NLayer, into clips that hold the file's samples.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using NAudio.Wave;
using NLayer;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { MPEG = 13, WAV = 20 }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public enum AudioClipLoadType { DecompressOnLoad }

    public sealed class AudioClip : Object
    {
        readonly float[] _data;

        AudioClip(string name, float[] data, int channels, int frequency)
        {
            this.name = name;
            _data = data;
            this.channels = channels;
            this.frequency = frequency;
        }

        public int channels { get; }
        public int frequency { get; }
        /// <summary>Samples per channel.</summary>
        public int samples => _data.Length / channels;
        public float length => (float)samples / frequency;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

        public bool LoadAudioData() => true;

        /// <summary>A silent clip.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip(name, new float[lengthSamples * channels], channels, frequency);

        internal static AudioClip Decode(byte[] bytes, AudioType type)
        {
            var samples = new List<float>();
            float[] buffer;
            int read, channels, frequency;
            if (type == AudioType.WAV)
            {
                using (var reader = new WaveFileReader(new MemoryStream(bytes)))
                {
                    // An extensible file is read as the plain format that its sub-format GUID begins with
                    // (PCM or float), of the same rate, bits and channels.
                    WaveFormat format = reader.WaveFormat;
                    IWaveProvider source = reader;
                    if (format.Encoding == WaveFormatEncoding.Extensible && format is WaveFormatExtraData extensible)
                        source = new RawSourceWaveStream(reader, WaveFormat.CreateCustomFormat(
                            (WaveFormatEncoding)BitConverter.ToUInt16(extensible.ExtraData, 6), format.SampleRate,
                            format.Channels, format.AverageBytesPerSecond, format.BlockAlign, format.BitsPerSample));
                    ISampleProvider provider = source.ToSampleProvider();
                    buffer = new float[format.Channels * 4096]; // whole frames, as the reader needs
                    while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                        samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                    channels = format.Channels;
                    frequency = format.SampleRate;
                }
            }
            else if (type == AudioType.MPEG)
            {
                using (var reader = new MpegFile(new MemoryStream(bytes)))
                {
                    buffer = new float[16384];
                    while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                        samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                    channels = reader.Channels;
                    frequency = reader.SampleRate;
                }
            }
            else
                throw new NotSupportedException("audio type " + type + " is not supported");
            if (samples.Count == 0 || channels <= 0 || frequency <= 0)
                throw new InvalidDataException("no " + type + " audio data");
            return new AudioClip("", samples.ToArray(), channels, frequency);
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        float _time;
        bool _playing;

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public bool mute { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // A new clip stops the source.
        public AudioClip clip
        {
            get => _clip;
            set
            {
                _clip = value;
                _playing = false;
                _time = 0f;
            }
        }

        public bool isPlaying => _playing && _clip != null;

        public float time
        {
            get => _time;
            set => _time = _clip == null ? 0f : Mathf.Clamp(value, 0f, _clip.length);
        }

        public void Play() => PlayHelper(this, 0);

        public void Play(ulong delay) => PlayHelper(this, delay);

        public void Stop()
        {
            _playing = false;
            _time = 0f;
        }

        // Every Play goes through here, as in the engine.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void PlayHelper(AudioSource source, ulong delay)
        {
            if (source._clip == null || !source.isActiveAndEnabled) return;
            if (source._playing) source._time = 0f;
            source._playing = true;
        }

        internal void Advance(float seconds)
        {
            if (!isPlaying || (AudioListener.pause && !ignoreListenerPause)) return;
            _time += seconds * pitch;
            if (_time < _clip.length) return;
            if (loop)
                _time %= _clip.length;
            else
                Stop();
        }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) => this.name = name;
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, new DownloadHandlerAudioClip(audioType));
    }

    public class DownloadHandler
    {
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly AudioType Type;

        internal DownloadHandlerAudioClip(AudioType type) => Type = type;

        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        public AudioClip audioClip { get; internal set; }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string _uri;

        internal UnityWebRequest(string uri, DownloadHandler handler)
        {
            _uri = uri;
            downloadHandler = handler;
        }

        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public ulong downloadedBytes { get; private set; }

        // Reads and decodes the file at once; the caller sees the result from the next frame on.
        public AsyncOperation SendWebRequest()
        {
            string path = new Uri(_uri).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return new AsyncOperation { isDone = true };
            }
            byte[] bytes = File.ReadAllBytes(path);
            downloadedBytes = (ulong)bytes.Length;
            var handler = (DownloadHandlerAudioClip)downloadHandler;
            try
            {
                handler.audioClip = AudioClip.Decode(bytes, handler.Type);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.DataProcessingError;
                error = "Failed to decode audio data: " + ex.Message;
            }
            return new AsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }
}
