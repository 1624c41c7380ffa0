namespace GoldDigger
{
    // A level's own session (the Mine's) that the HUD saves through and reads in place of SaveManager, ToolController and DepositMachine.
    public interface IGameplayHudSession
    {
        string StatusMessage { get; }
        string BagFullHint { get; }
        bool CoinTargetInRange { get; }
        bool IsDepositing { get; }
        float DepositSecondsRemaining { get; }
        bool Save();
        bool StartNewGame();
        bool ClearCompletedRun();
        bool ContinueCompletedRun();
        void PrepareToLeave();
    }
}
