// Stand-in for UnityEngine.AudioSource, AudioListener and AudioSettings: settings kept as state; playback is tracked on the audio clock so isPlaying answers (nothing is heard).
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public static class AudioSettings
    {
        public static double dspTime => Time.unscaledTime;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing, _paused;
        double _startedAt, _pausedAt, _oneShotsEnd;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying => !_paused && (_playing && clip != null && (loop || (AudioSettings.dspTime - _startedAt) * Math.Abs(pitch) < clip.length) || AudioSettings.dspTime < _oneShotsEnd);

        public void Play()
        {
            if (clip == null) return;
            _playing = true; _paused = false; _startedAt = AudioSettings.dspTime;
        }
        public void Stop() { _playing = _paused = false; _oneShotsEnd = 0; }
        public void Pause() { if (_paused) return; _pausedAt = AudioSettings.dspTime; _paused = true; }
        public void UnPause()
        {
            if (!_paused) return;
            double held = AudioSettings.dspTime - _pausedAt;
            _startedAt += held; _oneShotsEnd += held; _paused = false;
        }
        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null && pitch != 0f) _oneShotsEnd = Math.Max(_oneShotsEnd, AudioSettings.dspTime + clip.length / Math.Abs(pitch));
        }
    }
}
