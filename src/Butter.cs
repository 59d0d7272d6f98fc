/*
 * Keeps a static list of butter pats, each a mesh under one lazily created runner object. The
 * runner's Update ages pats and removes them after nine seconds. Its FixedUpdate tests each
 * grounded, locally owned player against them, and a touch calls that player's SlipOnButter.
 * ShockRing is a self-destroying expanding ring effect. Rounds compares the networked game state
 * on each Tick: leaving Racing ends power-up rounds and clears pats, and entering Lobby, or
 * entering Racing from anything but Lobby, resets lucky blocks.
 */
using System.Collections.Generic;
using Game;
using Player;
using UnityEngine;

namespace LanleVo.LuckyBlocks
{
    // Butter pats: 9-second yellow patches left behind a driver. Any driver other than the
    // one who dropped a pat slips when touching it on the ground.
    internal sealed class Butter : MonoBehaviour
    {
        const float Life = 9f;
        const float Radius = 1.6f;
        /// <summary>
        /// Cap on live pats. At the cap, Drop first removes index 0, which is the oldest because
        /// pats are only appended.
        /// </summary>
        const int Max = 400;
        /// <summary>
        /// Pos keeps the drop point for overlap tests, and Born is the Time.time of the drop, which
        /// drives ageing.
        /// </summary>
        struct Pat { public Transform T; public CarPowerUps Dropper; public Vector3 Pos; public float Born; }
        static readonly List<Pat> Pats = new List<Pat>();
        /// <summary>
        /// Single host for every pat. Since Unity's == null is true for destroyed objects, Drop
        /// recreates it if it was destroyed.
        /// </summary>
        static Butter _runner;

        public static void Drop(CarPowerUps dropper, Vector3 floor, Vector3 normal, Vector3 forward)
        {
            if (_runner == null) _runner = new GameObject("LuckyBlocks_Butter").AddComponent<Butter>();
            if (Pats.Count >= Max) Remove(0);

            // Dropped behind the driver, in the plane of the floor.
            var heading = Vector3.ProjectOnPlane(forward, normal).normalized;
            // Example: on a flat floor facing +z, the pat lands 1.3 units behind along -z and 0.03
            // above the floor.
            var pos = floor - heading * 1.3f + normal * 0.03f;
            var t = Art.Part(_runner.transform, "Pat", Art.ButterMesh, Art.Lit(new Color(1f, 0.88f, 0.42f))).transform;
            t.position = pos;
            // Turns the mesh's up axis onto the floor normal, then spins it a random amount about
            // that axis.
            t.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0, Random.Range(0f, 360f), 0f);
            // A touch of irregularity so a trail of pats doesn't read as one tiled quad.
            t.localScale = new Vector3(Random.Range(0.8f, 1.15f), 1f, Random.Range(0.7f, 1f));
            Pats.Add(new Pat { T = t, Dropper = dropper, Pos = pos, Born = Time.time });
        }

        /// <summary>
        /// Callers walk the list backwards, so RemoveAt never skips an entry.
        /// </summary>
        static void Remove(int i)
        {
            if (Pats[i].T != null) Destroy(Pats[i].T.gameObject);
            Pats.RemoveAt(i);
        }

        public static void Clear()
        {
            for (int i = Pats.Count - 1; i >= 0; i--) Remove(i);
        }

        void Update()
        {
            // Shrink away over the last second.
            for (int i = Pats.Count - 1; i >= 0; i--)
            {
                var age = Time.time - Pats[i].Born;
                // Pats whose object was destroyed elsewhere are dropped as well.
                if (age >= Life || Pats[i].T == null) Remove(i);
                else if (age > Life - 1f)
                {
                    var s = Pats[i].T.localScale;
                    // In the last second the height equals the remaining life. At age 8.5 the y
                    // scale is 0.5, and it never goes below 0.05.
                    Pats[i].T.localScale = new Vector3(s.x, Mathf.Max(0.05f, Life - age), s.z);
                }
            }
        }

        // Every locally owned driver on the ground checks every pat; the slip lands on that
        // driver's own power-ups.
        void FixedUpdate()
        {
            if (Pats.Count == 0) return;
            var pls = GameManager.Players;
            if (pls == null) return;
            foreach (var p in pls)
            {
                // Only players this client owns are tested, so each client applies slips just to
                // its own drivers.
                if (p == null || p.type != PlayerData.PlayerType.Local || !p.IsOwner) continue;
                if (p.controller == null || !p.controller.OnGround) continue;
                var at = p.controller.sphereRigidbody.position;
                foreach (var pat in Pats)
                {
                    if (pat.Dropper != null && pat.Dropper.Player == p) continue;  // your own mess is not a threat to you
                    // Squared distance against 1.6² = 2.56 avoids a square root, and the distance
                    // includes height, using the sphere rigidbody position.
                    if ((pat.Pos - at).sqrMagnitude > Radius * Radius) continue;
                    var pu = CarPowerUps.For(p);
                    // Each player slips at most once per physics step however many pats overlap,
                    // and the scan also stops if the player has no CarPowerUps.
                    if (pu == null) break;
                    pu.SlipOnButter();
                    break;
                }
            }
        }
    }

    // An expanding ring effect that flattens as it fades.
    internal sealed class ShockRing : MonoBehaviour
    {
        float _age, _life, _radius;

        /// <summary>
        /// Creates an unparented ring that grows from scale 0.5 to radius over the given seconds,
        /// then destroys itself.
        /// </summary>
        public static void Spawn(Vector3 at, Vector3 up, Color color, float radius = 30f, float seconds = 0.6f)
        {
            var go = Art.Part(null, "LuckyBlocks_Ring", Art.RingMesh, Art.Glow(color));
            go.transform.position = at;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
            var r = go.AddComponent<ShockRing>();
            r._life = seconds; r._radius = radius;
            go.transform.localScale = Vector3.one * 0.5f;
        }

        void Update()
        {
            _age += Time.deltaTime;
            var k = Mathf.Clamp01(_age / _life);
            // Fast outward, flattening to a thin disc as it fades.
            var s = Mathf.Lerp(0.5f, _radius, 1f - (1f - k) * (1f - k));
            transform.localScale = new Vector3(s, Mathf.Lerp(9f, 2f, k), s);
            if (_age >= _life) Destroy(gameObject);
        }
    }

    // Round bookkeeping shared by every object that keeps per-round state.
    internal static class Rounds
    {
        /// <summary>
        /// Holds the enum's default value until the first successful read.
        /// </summary>
        static GameManager.GameState _last;

        public static bool IsRacing
        {
            get
            {
                var gm = GameManager.instance;
                return gm != null && gm.networkVariables != null && gm.networkVariables.state != null &&
                       gm.networkVariables.state.Value == GameManager.GameState.Racing;
            }
        }

        public static void Tick()
        {
            var gm = GameManager.instance;
            if (gm == null || gm.networkVariables == null || gm.networkVariables.state == null) return;
            GameManager.GameState st;
            // If reading Value throws, this tick is skipped.
            try { st = gm.networkVariables.state.Value; }
            catch { return; }
            // Only state transitions act, so repeated calls in one state do nothing.
            if (st == _last) return;
            var prev = _last;
            _last = st;

            if (prev == GameManager.GameState.Racing)
            {
                // Per-round power-up state and butter pats end with the race they belonged to.
                foreach (var pu in new List<CarPowerUps>(CarPowerUps.All)) pu.EndRound();
                Butter.Clear();
            }
            // A Lobby-to-Racing start needs no second reset, because entering Lobby has already
            // reset the blocks.
            if (st == GameManager.GameState.Lobby || (st == GameManager.GameState.Racing && prev != GameManager.GameState.Lobby))
                foreach (var b in LuckyBlock.All) b.ResetForRound();
        }
    }
}
