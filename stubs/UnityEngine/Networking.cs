/*
 * Stand-in for Unity's web requests, for the one use the plugin has: loading an audio clip from a
 * file:// URI. SendWebRequest reads the file at once; a missing file or bytes that are not of the
 * asked audio type give an error and no clip.
 */
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] data;
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioType audioType;
        internal AudioClip clip;

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public string error { get; private set; }

        internal UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) error = "Cannot connect to destination host";
                else downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException) { error = "Cannot read file: " + e.Message; }
            if (error == null && downloadHandler is DownloadHandlerAudioClip audio)
            {
                // The new clip is made without the bytes that were read, unlike Unity, which
                // decodes them into the clip.
                if (HasAudioHeader(audio.data, audio.audioType)) audio.clip = new AudioClip();
                else error = "Error: Cannot create FMOD::Sound instance for resource " + url;
            }
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        private static bool HasAudioHeader(byte[] d, AudioType type)
        {
            if (d == null || d.Length < 4) return false;
            switch (type)
            {
                case AudioType.WAV: return d.Length >= 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F' && d[8] == 'W' && d[9] == 'A' && d[10] == 'V' && d[11] == 'E';
                case AudioType.OGGVORBIS: return d[0] == 'O' && d[1] == 'g' && d[2] == 'g' && d[3] == 'S';
                case AudioType.MPEG: return (d[0] == 'I' && d[1] == 'D' && d[2] == '3') || (d[0] == 0xFF && (d[1] & 0xE0) == 0xE0);
                default: return false;
            }
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, new DownloadHandlerAudioClip { audioType = audioType });
    }
}
