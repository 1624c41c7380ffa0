// Declared for the build with the members its callers use; the Mine save's real work is written in a later issue.
using System;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed class MineSaveStore : MonoBehaviour
    {
        public string StatusMessage { get; private set; }
        public bool CanSave { get; private set; }
        public bool HasRestoredPosition { get; private set; }
        public Vector3 RestoredPosition { get; private set; }
        public float RestoredYaw { get; private set; }

        public void Initialize(GameProgressManager progress, MineCoinField field, Transform player, MineCart[] carts,
            string saveOverridePath) => throw new NotImplementedException();
        public bool Save() => throw new NotImplementedException();
        public bool StartNewGame() => throw new NotImplementedException();
        public bool ClearCompletedRun() => throw new NotImplementedException();
        public bool ContinueCompletedRun() => throw new NotImplementedException();
    }
}
