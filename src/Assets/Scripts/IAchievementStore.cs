namespace GoldDigger
{
    // Where AchievementDelivery reads and unlocks achievements: Steam's user stats in the game.
    public interface IAchievementStore
    {
        bool Get(string name, out bool achieved);
        bool Set(string name);
        bool Store();
    }
}
