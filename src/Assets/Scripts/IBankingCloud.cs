using System.Collections.Generic;

namespace GoldDigger
{
    // The cloud files BankingCloudSync merges banking history through: Steam Cloud in the game.
    public interface IBankingCloud
    {
        bool Enabled { get; }
        IEnumerable<string> Files { get; }
        string Read(string name);
        bool Write(string name, string contents);
    }
}
