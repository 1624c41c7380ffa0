/*
 * Tracks achievement bits that still have to reach an achievement store. Queue adds new bits and
 * persists the pending mask. Tick periodically marks pending bits in the store and starts one
 * commit. Stored clears the committed bits when that commit reports back. _seen stops a bit from
 * being queued twice, even after delivery, and InFlight blocks new attempts until Stored runs or a
 * 25-unit deadline passes.
 */
namespace GoldDigger
{
    public sealed class AchievementDelivery
    {
        int _seen;
        double _nextAttempt, _deadline;
        readonly System.Action<int> _persist;
        public int Pending { get; private set; }
        public int InFlight { get; private set; }
        public AchievementDelivery(int pending, System.Action<int> persist)
        {
            // Bits outside AchievementRules.All are dropped, and if any were dropped the trimmed
            // mask is persisted at once.
            Pending = _seen = pending & AchievementRules.All;
            _persist = persist;
            if (Pending != pending) _persist(Pending);
        }
        public void Queue(int mask)
        {
            int fresh = mask & AchievementRules.All & ~_seen;
            if (fresh == 0) return;
            _seen |= fresh;
            Pending |= fresh;
            _persist(Pending);
        }
        public void Tick(IAchievementStore store, double now)
        {
            if (InFlight != 0 && now >= _deadline) InFlight = 0;
            if (InFlight != 0 || Pending == 0 || now < _nextAttempt) return;
            // The next attempt is scheduled before any store call, so a failing store is retried
            // no sooner than 65 time units later.
            _nextAttempt = now + 65;
            int request = 0;
            for (int i = 0; i < AchievementRules.ApiNames.Length; i++)
            {
                bool granted;
                if ((Pending & (1 << i)) != 0 && store.Get(AchievementRules.ApiNames[i], out granted))
                {
                    // A bit counts as ready if the store already reports it granted or Set
                    // succeeds; bits whose Get fails stay pending.
                    bool ready = granted || store.Set(AchievementRules.ApiNames[i]);
                    if (ready) request |= 1 << i;
                }
            }
            if (request == 0) return;
            InFlight = request;
            _deadline = now + 25;
            // If Store fails immediately, nothing stays in flight and the bits remain pending for
            // the next attempt.
            if (!store.Store()) InFlight = 0;
        }
        public void Stored(bool success)
        {
            if (InFlight == 0) return;
            // Only bits in the finished request are cleared; bits queued meanwhile stay pending.
            if (success) { Pending &= ~InFlight; _persist(Pending); }
            InFlight = 0;
        }
    }
}
