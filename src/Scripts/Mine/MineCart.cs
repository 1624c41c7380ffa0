/*
 * Marks a cart by id and radius; Active starts from startsActive in Awake and afterwards changes
 * only through SetActive.
 */
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed class MineCart : MonoBehaviour
    {
        public string stableId;
        public float radius = 3.3f;
        public bool startsActive;
        public bool Active { get; private set; }
        void Awake() => Active = startsActive;
        public void SetActive(bool active) => Active = active;
    }
}
