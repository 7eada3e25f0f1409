// Stand-in for the Unity engine (not Unity itself): audio clips, sources and file requests as
// plain state. Files are decoded only to learn their length; no sound is played.
using System;
using System.IO;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        /// <summary>
        /// Only the name and length are kept. Channels, frequency and the stream flag are dropped,
        /// while a Unity clip reports them.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, spatialBlend, time;
        public bool mute, loop, playOnAwake = true, ignoreListenerPause;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool paused;
        public bool isPlaying { get; private set; }

        public void Play() { time = 0; isPlaying = clip != null; paused = false; }
        public void Pause() { paused = isPlaying; isPlaying = false; }
        public void UnPause() { isPlaying = paused; paused = false; }
        public void Stop() { time = 0; isPlaying = paused = false; }

        // Plays on for dt seconds; a clip that is not looping stops at its end.
        internal void Advance(float dt)
        {
            if (!isPlaying || !isActiveAndEnabled) return;
            time += dt;
            if (time < clip.length) return;
            if (loop) time %= clip.length; else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public Result result { get; private set; }
        public string error { get; private set; }
        internal readonly string uri;
        internal readonly AudioType type;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType type) { this.uri = uri; this.type = type; }

        // Reads and decodes the file at once; the returned operation is already done.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = new Uri(uri).LocalPath;
            try
            {
                double seconds;
                using (var file = File.OpenRead(path))
                    if (type == AudioType.MPEG) using (var mp3 = new MpegFile(file)) seconds = mp3.Duration.TotalSeconds;
                    else if (type == AudioType.OGGVORBIS) using (var ogg = new VorbisReader(file, false)) seconds = ogg.TotalTime.TotalSeconds;
                    else using (var wav = new WaveFileReader(file)) seconds = wav.TotalTime.TotalSeconds;
                if (!(seconds > 0)) throw new InvalidDataException("no audio data");
                clip = AudioClip.Create(Path.GetFileName(path), (int)(seconds * 44100), 2, 44100, false);
                result = Result.Success;
            }
            catch (FileNotFoundException) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
            catch (Exception e) { result = Result.DataProcessingError; error = "Error decoding audio: " + e.Message; }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>
        /// Releases nothing, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
