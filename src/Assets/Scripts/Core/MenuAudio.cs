/*
 * Plays interface sounds through one persistent object that is created before the first scene
 * loads; the static methods forward to that instance and do nothing when it is absent. Hover is
 * meant to be called from OnGUI with a control id, and it plays the hover clip once when the
 * pointer enters a new control. A scene load clears the remembered control. Click, equip and error
 * share one source, so a new one cuts off the previous, while hover has its own source.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace GoldDigger
{
    public sealed class MenuAudio : MonoBehaviour
    {
        static MenuAudio _instance; AudioClip _hoverClip, _clickClip, _equipClip, _errorClip; AudioSource _hoverVoice, _clickVoice; int _hoveredControl; bool _quitting;
        /// <summary>
        /// Clears the static before subsystems register, so a stale instance does not survive when
        /// domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics() { _instance = null; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Bootstrap() { if (_instance == null) new GameObject("Menu audio").AddComponent<MenuAudio>(); }
        void Awake()
        {
            // Any duplicate destroys itself, so only one instance remains.
            if (_instance != null && _instance != this) { Destroy(gameObject); return; }
            _instance = this; DontDestroyOnLoad(gameObject);
            InitializeVoices();
            // Master volume is read only here, with a default of 0.7.
            AudioListener.volume = Mathf.Clamp01(PlayerPrefs.GetFloat("audio.masterVolume", .7f));
            SceneManager.sceneLoaded += SceneChanged;
        }
        void InitializeVoices()
        {
            _hoverClip = Resources.Load<AudioClip>("Sounds/FootStepCoins");
            _clickClip = Resources.Load<AudioClip>("Sounds/CoinPickedUp");
            _equipClip = Resources.Load<AudioClip>("Sounds/NewSounds/Coin_Equip");
            _errorClip = Resources.Load<AudioClip>("Sounds/NewSounds/Error");
            _hoverVoice = Voice(); _clickVoice = Voice();
        }
        /// <summary>
        /// Creates 2D sources that keep playing while the listener is paused.
        /// </summary>
        AudioSource Voice() { var source = gameObject.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 0; source.ignoreListenerPause = true; return source; }
        void SceneChanged(Scene scene, LoadSceneMode mode) { _hoveredControl = 0; }
        void OnDestroy() { SceneManager.sceneLoaded -= SceneChanged; if (_instance == this) _instance = null; }
        public static void Hover(int control, bool inside)
        {
            // Only repaint events are counted, so the several event passes in one OnGUI frame
            // trigger at most one check.
            if (_instance == null || Event.current.type != EventType.Repaint) return;
            inside &= GUI.enabled && Application.isFocused;
            // Leaving the control, a disabled GUI or an unfocused app forgets the control only if
            // it is the hovered one, so re-entering it plays the sound again.
            if (!inside) { if (_instance._hoveredControl == control) _instance._hoveredControl = 0; return; }
            if (_instance._hoveredControl == control) return;
            _instance._hoveredControl = control; HoverSound();
        }
        public static void HoverSound() { if (_instance != null) _instance.Play(_instance._hoverVoice, _instance._hoverClip, .44f); }
        public static void Click() { if (_instance != null) _instance.Play(_instance._clickVoice, _instance._clickClip, .50f); }
        public static void Equip() { if (_instance != null) _instance.Play(_instance._clickVoice, _instance._equipClip, .70f); }
        public static void Error() { if (_instance != null) _instance.Play(_instance._clickVoice, _instance._errorClip, .26f); }
        void Play(AudioSource voice, AudioClip clip, float volume)
        {
            if (clip == null) return;
            // Restarts the voice with volume scaled by the effects preference; for example, a
            // click gives 0.50 × default 0.8 = 0.40.
            voice.Stop(); voice.volume = volume * Mathf.Clamp01(PlayerPrefs.GetFloat("audio.effectsVolume", .8f)); voice.clip = clip; voice.Play();
        }
        public static void QuitAfterClick()
        {
            if (_instance == null) { QuitNow(); return; }
            // Repeated calls while the quit is waiting are ignored.
            if (_instance._quitting) return;
            _instance._quitting = true; _instance.StartCoroutine(_instance.FinishClick());
        }
        IEnumerator FinishClick()
        {
            // Waits 0.18 real seconds when the click is still sounding, so it is heard before
            // quitting; realtime waiting ignores time scale.
            if (_clickVoice.isPlaying) yield return new WaitForSecondsRealtime(.18f);
            QuitNow();
        }
        static void QuitNow() { Application.Quit(); }
    }
}
