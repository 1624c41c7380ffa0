/*
 * Unity component that re-evaluates achievements on every progress change and every two seconds of
 * unscaled time. It records the resulting mask in the progress manager and queues it to the Steam
 * service when one exists. LateUpdate does nothing until Initialize has supplied the progress
 * manager.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed class GameAchievementTracker : MonoBehaviour
    {
        GameProgressManager _progress;
        float _nextSync;
        public void Initialize(GameProgressManager progress)
        {
            _progress = progress;
            _progress.ProgressChanged += Evaluate;
            Evaluate();
        }
        void Evaluate()
        {
            int mask = AchievementRules.Evaluate(_progress);
            _progress.RecordAchievements(mask);
            SteamService.Instance?.QueueAchievements(mask);
        }
        void LateUpdate()
        {
            if (_progress == null) return;
            if (Time.unscaledTime >= _nextSync)
            {
                _nextSync = Time.unscaledTime + 2f;
                Evaluate();
            }
        }
        void OnDestroy()
        {
            // Unsubscribing stops the progress manager from calling into a destroyed component.
            if (_progress != null) _progress.ProgressChanged -= Evaluate;
        }
    }
}
