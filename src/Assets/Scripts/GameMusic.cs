/*
 * Creates one persistent music player before the first scene loads, shuffles every clip under
 * Resources/Music and plays them in a repeating loop on two non-spatial sources. Near the end of
 * each track, judged on the DSP clock, the idle source starts the next track and the two are
 * crossfaded over four seconds of unscaled time, after which they swap roles. The volume comes
 * from PlayerPrefs at startup and afterwards from the static SetVolume.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed class GameMusic : MonoBehaviour
    {
        private static GameMusic _instance;

        private const float MusicCrossfadeSeconds = 4.0f;

        private AudioSource[] _musicSources;
        private AudioClip[]   _musicPlaylist;
        private int    _activeMusicSource = -1, _nextMusicTrack;
        private bool   _crossfading;
        private float  _crossfadeProgress;
        private double _activeTrackEndTime;
        private float  _musicVolume;

        /// <summary>
        /// Clears the static instance at subsystem registration, which runs before BeforeSceneLoad,
        /// so a reference left over from a previous play session cannot block Bootstrap.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { _instance = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("Game music");
                go.AddComponent<GameMusic>();
            }
        }

        private void Awake()
        {
            // A second copy destroys itself and leaves the first instance and its sources
            // untouched.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            // Uses the same key and the same 0.18 default as GameAudio's music setting.
            _musicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("audio.musicVolume", 0.18f));
            InitializeMusic();
        }

        public static void SetVolume(float volume)
        {
            if (_instance == null) return;
            _instance._musicVolume = Mathf.Clamp01(volume);
            _instance.ApplyMusicVolumes();
        }

        private void Update() { UpdateMusic(); }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        private void InitializeMusic()
        {
            _musicPlaylist = Resources.LoadAll<AudioClip>("Music");
            // With no clips, the sources are never created and _activeMusicSource stays -1, so
            // UpdateMusic and ApplyMusicVolumes do nothing.
            if (_musicPlaylist == null || _musicPlaylist.Length == 0) return;

            // Fisher-Yates shuffle so each session gets a distinct order.
            for (int i = _musicPlaylist.Length - 1; i > 0; i--)
            {
                // The integer Range excludes its upper bound, so i + 1 lets an element stay in
                // place.
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                AudioClip tmp         = _musicPlaylist[i];
                _musicPlaylist[i]     = _musicPlaylist[swapIndex];
                _musicPlaylist[swapIndex] = tmp;
            }

            _musicSources = new AudioSource[2];
            for (int i = 0; i < _musicSources.Length; i++)
            {
                GameObject child = new GameObject($"Music Audio {i + 1}");
                child.transform.SetParent(transform, false);
                AudioSource source = child.AddComponent<AudioSource>();
                source.playOnAwake       = false;
                source.loop              = false;
                source.spatialBlend      = 0f;
                // Music keeps playing while AudioListener.pause is set.
                source.ignoreListenerPause = true;
                source.volume            = 0f;
                _musicSources[i]         = source;
            }

            _activeMusicSource = 0;
            PlayNextTrack(_activeMusicSource);
            // The first track starts at full volume, with no fade-in.
            _musicSources[_activeMusicSource].volume = _musicVolume;
        }

        private void UpdateMusic()
        {
            if (_activeMusicSource < 0 || _musicSources == null || _musicPlaylist == null || _musicPlaylist.Length == 0)
                return;

            if (!_crossfading)
            {
                // For example, a 180 s track started at DSP time 10 ends at 190, so the crossfade
                // begins at 186. A track shorter than 4 s starts crossfading at once.
                if (AudioSettings.dspTime >= _activeTrackEndTime - MusicCrossfadeSeconds)
                    BeginMusicCrossfade();
                return;
            }

            // Progress uses unscaled time, so Time.timeScale neither slows nor freezes the fade.
            _crossfadeProgress = Mathf.Clamp01(
                _crossfadeProgress + Time.unscaledDeltaTime / MusicCrossfadeSeconds);
            ApplyMusicVolumes();

            if (_crossfadeProgress < 1f) return;

            int finishedSource    = _activeMusicSource;
            // There are only two sources, so 1 - index flips between 0 and 1.
            _activeMusicSource    = 1 - _activeMusicSource;
            _musicSources[finishedSource].Stop();
            _musicSources[finishedSource].clip = null;
            _crossfading = false;
            _crossfadeProgress = 0f;
            ApplyMusicVolumes();
        }

        private void BeginMusicCrossfade()
        {
            int preparedSource         = 1 - _activeMusicSource;
            PlayNextTrack(preparedSource);
            _musicSources[preparedSource].volume = 0f;
            _crossfadeProgress = 0f;
            _crossfading       = true;
        }

        private void PlayNextTrack(int sourceIndex)
        {
            AudioClip track   = _musicPlaylist[_nextMusicTrack];
            // The index wraps to the start, so the same shuffled order repeats.
            _nextMusicTrack   = (_nextMusicTrack + 1) % _musicPlaylist.Length;

            AudioSource source = _musicSources[sourceIndex];
            source.clip        = track;
            source.Play();
            _activeTrackEndTime = AudioSettings.dspTime + track.length;
        }

        private void ApplyMusicVolumes()
        {
            if (_musicSources == null || _activeMusicSource < 0) return;
            if (_crossfading)
            {
                // The crossfade is linear and its two volumes always sum to the setting: at
                // progress 0.25 with volume 0.18, the outgoing source plays at 0.135 and the
                // incoming one at 0.045.
                _musicSources[_activeMusicSource].volume         = (1f - _crossfadeProgress) * _musicVolume;
                _musicSources[1 - _activeMusicSource].volume     = _crossfadeProgress         * _musicVolume;
            }
            else
            {
                _musicSources[_activeMusicSource].volume         = _musicVolume;
                _musicSources[1 - _activeMusicSource].volume     = 0f;
            }
        }
    }
}
