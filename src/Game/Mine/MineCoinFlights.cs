/*
 * Animates collected coins as cosmetic flights from where they lay to a moving intake point. Spawn
 * records each coin's start pose and time. LateUpdate computes each flight's eased position and
 * shrinking scale, drops finished flights and draws the rest in instanced batches. Initialize must
 * run first, because LateUpdate does nothing until the intake is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger.Mine
{
    /// <summary>Cosmetic flights of collected coins from where they lay to the collector intake, drawn instanced.</summary>
    public sealed class MineCoinFlights : MonoBehaviour
    {
        private struct Flight
        {
            public Vector3 From;
            public Quaternion Rotation;
            public float Start, Duration, Scale;
        }

        private readonly List<Flight> _flights = new List<Flight>();
        /// <summary>
        /// One reused buffer of 1023 matrices; LateUpdate draws and restarts it whenever it fills.
        /// </summary>
        private readonly Matrix4x4[] _batch = new Matrix4x4[1023];
        private Transform _intake;
        private Camera _view;
        private Material _material;
        private Mesh _mesh;

        public void Initialize(Transform intake, Camera view, Material material, Mesh mesh)
        {
            _intake = intake; _view = view; _material = material; _mesh = mesh;
        }

        public void Spawn(List<MineCoinPose> coins, float scale, float duration)
        {
            foreach (MineCoinPose coin in coins)
                _flights.Add(new Flight { From = coin.Position, Rotation = coin.Rotation, Start = Time.time, Duration = Mathf.Max(0.05f, duration), Scale = scale });
        }

        private void LateUpdate()
        {
            if (_intake == null) return;
            int count = 0;
            // Walking backwards makes the swap-removal safe: the last flight moved into slot i has
            // already been visited.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                Flight flight = _flights[i];
                float t = (Time.time - flight.Start) / flight.Duration;
                if (t >= 1f)
                {
                    _flights[i] = _flights[_flights.Count - 1];
                    _flights.RemoveAt(_flights.Count - 1);
                    continue;
                }
                // The smoothstep ease t²(3 - 2t) follows the intake as it moves, and a sine arc
                // adds up to 0.35 at t = 0.5, where the coin is also halfway.
                Vector3 position = Vector3.Lerp(flight.From, _intake.position, t * t * (3f - 2f * t)) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.35f);
                // The scale shrinks linearly to 45% on arrival.
                _batch[count++] = Matrix4x4.TRS(position, flight.Rotation, Vector3.one * (flight.Scale * Mathf.Lerp(1f, 0.45f, t)));
                if (count == _batch.Length) { Draw(count); count = 0; }
            }
            if (count > 0) Draw(count);
        }

        private void Draw(int count)
        {
            // Without a material or mesh nothing is drawn, but flights still advance and expire.
            if (_material == null || _mesh == null) return;
            var parameters = new RenderParams(_material) { camera = _view, layer = gameObject.layer, shadowCastingMode = ShadowCastingMode.Off };
            Graphics.RenderMeshInstanced(parameters, _mesh, 0, _batch, count);
        }
    }
}
