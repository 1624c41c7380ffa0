/*
 * Gives the main menu a slowly moving camera and its own post-processing look, and draws the coin
 * carpet through that camera each frame. The first successful PreparePresentation records the
 * camera's starting pose. It also builds a child object with a global volume whose profile,
 * created at runtime, holds bloom, colour grading and vignette. Later frames offset the camera
 * from that recorded pose by elapsed unscaled time. OnDestroy frees the profile and its components
 * because they are created in code.
 */
using UnityEngine;

using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace GoldDigger
{
    public sealed class MainMenuBackdrop : MonoBehaviour
    {
        [SerializeField]
        private Camera viewCamera;

        [SerializeField]
        private MenuCoinCarpet carpet;

        private float _elapsed;
        private VolumeProfile _menuProfile;
        private GameObject _presentation;
        private Vector3 _cameraOrigin;
        private Vector3 _cameraRight;
        private Vector3 _cameraFocus;

        /// <summary>
        /// Lets both references be supplied from code; the next UpdatePresentation, run from
        /// LateUpdate, builds the presentation once both are set.
        /// </summary>
        public void Configure(Camera camera, MenuCoinCarpet coins)
        {
            viewCamera = camera;
            carpet = coins;
        }

        private void Start()
        {
            PreparePresentation();
            if (viewCamera != null)
            {
                viewCamera.gameObject.SetActive(true);
                viewCamera.enabled = true;
            }

            carpet?.Prepare();
        }

        public void PreparePresentation()
        {
            // Builds at most once: after the presentation object exists, the repeated calls from
            // Start and from every UpdatePresentation return here.
            if (_presentation != null || viewCamera == null || carpet == null)
            {
                return;
            }

            _cameraOrigin = viewCamera.transform.position;
            _cameraRight = viewCamera.transform.right;
            // The look-at target is fixed 16 units ahead of the starting view, so the camera keeps
            // turning back toward the same point as it drifts.
            _cameraFocus = _cameraOrigin + viewCamera.transform.forward * 16f;

            _presentation = new GameObject("Menu atmosphere");
            _presentation.transform.SetParent(transform, false);

            viewCamera.allowHDR = true;
            UniversalAdditionalCameraData cameraData = viewCamera.GetUniversalAdditionalCameraData();
            cameraData.renderPostProcessing = true;
            // Adds the new object's layer to the camera's volume mask so the camera picks up this
            // volume's settings.
            cameraData.volumeLayerMask |= 1 << _presentation.layer;

            Volume volume = _presentation.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 100f;
            _menuProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _menuProfile.hideFlags = HideFlags.HideAndDontSave;
            volume.sharedProfile = _menuProfile;

            Bloom bloom = _menuProfile.Add<Bloom>(false);
            bloom.threshold.Override(1.05f);
            bloom.intensity.Override(0.24f);
            bloom.scatter.Override(0.65f);

            ColorAdjustments grading = _menuProfile.Add<ColorAdjustments>(false);
            grading.postExposure.Override(0.08f);
            grading.contrast.Override(16f);
            grading.saturation.Override(8f);

            Vignette vignette = _menuProfile.Add<Vignette>(false);
            vignette.color.Override(new Color(0.025f, 0.032f, 0.038f));
            vignette.intensity.Override(0.24f);
            vignette.smoothness.Override(0.75f);
        }

        private void OnDestroy()
        {
            if (_menuProfile == null)
            {
                return;
            }

            foreach (VolumeComponent component in _menuProfile.components)
            {
                // Destroy is meant for play mode; outside it the objects are removed immediately
                // instead.
                if (Application.isPlaying)
                {
                    Destroy(component);
                }
                else
                {
                    DestroyImmediate(component);
                }
            }

            if (Application.isPlaying)
            {
                Destroy(_menuProfile);
            }
            else
            {
                DestroyImmediate(_menuProfile);
            }
        }

        private void LateUpdate()
        {
            if (viewCamera == null || carpet == null)
            {
                return;
            }

            // Unscaled time keeps the motion going even when Time.timeScale is zero.
            _elapsed += Time.unscaledDeltaTime;
            UpdatePresentation(_elapsed);
            carpet.Draw(viewCamera);
        }

        public void UpdatePresentation(float elapsedSeconds)
        {
            PreparePresentation();
            if (_presentation == null)
            {
                return;
            }

            float seconds = Mathf.Max(0f, elapsedSeconds);
            // The offsets fade in over the first 6 seconds, so at zero seconds the camera sits
            // exactly at its recorded origin; at 3 seconds half of the offset is applied.
            float ease = Mathf.SmoothStep(0f, 1f, seconds / 6f);
            // Sideways drift swings between 0 and 0.55 units along the starting right vector,
            // while the vertical bob stays within ±0.05.
            float gentleDrift = 0.275f * (1f - Mathf.Cos(seconds * 0.07853982f));
            float bob = 0.05f * Mathf.Sin(seconds * 0.05560341f);
            viewCamera.transform.position =
                _cameraOrigin + ease * (_cameraRight * gentleDrift + Vector3.up * bob);
            viewCamera.transform.LookAt(_cameraFocus, Vector3.up);
            // Field of view widens from 51 toward 56 degrees without reaching it; after 100
            // seconds it is about 54.2.
            viewCamera.fieldOfView = 51f + 5f * (1f - Mathf.Exp(-seconds / 100f));
        }
    }
}
