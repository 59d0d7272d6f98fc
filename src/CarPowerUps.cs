/*
 * Tracks timed power-ups for each racer's car and applies their effects to a SphereCarController.
 * For attaches one behaviour to a player's controller the first time it is needed, and the static
 * All list holds every enabled instance. Grant records an end time in _until and, depending on the
 * kind, changes car fields directly, registers a CarModifier under a fresh applier key, or builds
 * cosmetic props under a shared root. Update expires entries against Time.time and drives the
 * props, FixedUpdate applies the physics effects each step, and End undoes whatever one kind set
 * up. Collision, butter and death hooks call OnBumpedBy, SlipOnButter and BlocksTrapDeath, which
 * mostly act only on the locally owned car.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.LuckyBlocks
{
    // Extra behaviour a collected power-up adds to its player's car.
    internal sealed class CarPowerUps : MonoBehaviour
    {
        public PlayerData Player { get; private set; }
        public SphereCarController Car { get; private set; }

        /// <summary>
        /// Maps each timed kind to the Time.time at which it stops; an entry past its time reads as
        /// inactive in Has and Active until Update or End removes it.
        /// </summary>
        private readonly Dictionary<PowerUpKind, float> _until = new Dictionary<PowerUpKind, float>();
        /// <summary>
        /// Holds the key each kind's CarModifier was registered under, so the same key can
        /// unregister it later; kinds without a modifier have no entry.
        /// </summary>
        private readonly Dictionary<PowerUpKind, object> _appliers = new Dictionary<PowerUpKind, object>();

        /// <summary>
        /// Dashes added by DashStash; they have no end time, survive EndTimed and are only
        /// subtracted in EndRound.
        /// </summary>
        private int _bonusDashes;
        /// <summary>
        /// Time.time until which BlocksTrapDeath keeps swallowing deaths after the shield has
        /// popped.
        /// </summary>
        private float _immuneUntil;
        /// <summary>
        /// Jump height before SpringLoaded tripled it; written only when the kind was inactive, so
        /// a refresh keeps the original value.
        /// </summary>
        private float _savedJumpHeight;
        /// <summary>
        /// Air jumps SpringLoaded added; nonzero means the jump changes are in force and End must
        /// undo them.
        /// </summary>
        private int _addedAirJumps;

        // Phase Out: renderers to blink, colliders temporarily handed back.
        private readonly List<(Collider car, Collider other)> _phased = new List<(Collider, Collider)>();
        /// <summary>
        /// Renderers that were enabled when Phase Out began; StopPhase turns all of them back on.
        /// </summary>
        private readonly List<Renderer> _blinking = new List<Renderer>();

        // Cosmetic props attached to the car while a power-up is active.
        private Transform _fxRoot;
        /// <summary>
        /// One prop root per kind; Aura and Flame build nothing when an entry exists, so a
        /// refreshed power-up keeps its props.
        /// </summary>
        private readonly Dictionary<PowerUpKind, GameObject> _fx = new Dictionary<PowerUpKind, GameObject>();

        /// <summary>
        /// Not timed: lasts until a trap death uses it up, a remote pop arrives, or the round ends.
        /// </summary>
        public bool HasShield { get; private set; }

        // -- Registry -------------------------------------------------------

        public static readonly List<CarPowerUps> All = new List<CarPowerUps>();

        /// <summary>
        /// Returns null when the player or controller is missing. Player and Car are set only here,
        /// so a component added any other way has both null and most methods return early.
        /// </summary>
        public static CarPowerUps For(PlayerData p)
        {
            if (p == null || p.controller == null) return null;
            var behaviour = p.controller.GetComponent<CarPowerUps>();
            if (behaviour == null)
            {
                behaviour = p.controller.gameObject.AddComponent<CarPowerUps>();
                behaviour.Player = p;
                behaviour.Car = p.controller;
            }
            return behaviour;
        }

        /// <summary>
        /// Lookup only: unlike For it never adds the component, so it returns null for a car that
        /// has not received a power-up.
        /// </summary>
        public static CarPowerUps Of(SphereCarController car)
        {
            return car != null ? car.GetComponent<CarPowerUps>() : null;
        }

        /// <summary>
        /// All holds only enabled instances; disabling or destroying the object removes the entry.
        /// </summary>
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        /// <summary>
        /// True only for a local-type player that also owns the object; the launch and slip
        /// handlers require this, so those pushes run only on the owning side.
        /// </summary>
        public bool IsLocal { get { return Player != null && Player.type == PlayerData.PlayerType.Local && Player.IsOwner; } }

        // -- Query ----------------------------------------------------------

        public bool Has(PowerUpKind k)
        {
            float until;
            return _until.TryGetValue(k, out until) && Time.time < until;
        }

        public float Remaining(PowerUpKind k)
        {
            float until;
            // Clamped at zero, so an expired entry not yet removed reports 0 rather than a
            // negative time.
            return _until.TryGetValue(k, out until) ? Mathf.Max(0f, until - Time.time) : 0f;
        }

        public IEnumerable<KeyValuePair<PowerUpKind, float>> Active
        {
            // Lazy: it enumerates _until directly, so nothing may grant or end a power-up while a
            // caller is iterating it.
            get { foreach (var kv in _until) if (Time.time < kv.Value) yield return kv; }
        }

        public int BonusDashes { get { return _bonusDashes; } }

        private bool CarAlive
        {
            get
            {
                // Physics effects and launches need the car body in the hierarchy and a
                // non-kinematic sphere rigidbody.
                return Car != null && Car.car != null && Car.car.gameObject.activeInHierarchy
                    && !Car.sphereRigidbody.isKinematic;
            }
        }

        // -- Grant ----------------------------------------------------------

        public void Grant(PowerUpDef def)
        {
            if (Car == null) return;
            float seconds = def.Duration;

            switch (def.Kind)
            {
                case PowerUpKind.DashStash:
                    // Stacks with every pick-up, raising both the tracked bonus and the car's
                    // maximum by 3.
                    _bonusDashes += 3;
                    Car.maxBoostCount += 3;
                    // Re-derives CanBoost from the raised maximum, so a car that had used up its
                    // boosts can boost again at once.
                    Car.CanBoost = Car.maxBoostCount > 0 && !(Car.boostPhase > Car.maxBoostCount);
                    Ring(def, 0.7f, 0.9f);
                    break;

                case PowerUpKind.WreckingBall:
                    // Wrecking Ball has no effect of its own here; OnBumpedBy on the struck car
                    // reads it.
                    Timed(def, seconds);
                    Aura(def, 2);
                    break;

                case PowerUpKind.PhaseOut:
                    // Colliders are ignored only on the first grant; a refresh while active just
                    // extends the end time.
                    if (!Has(def.Kind)) StartPhase();
                    Timed(def, seconds);
                    break;

                case PowerUpKind.Titan:
                    Timed(def, seconds);
                    // 0.5263158 times 1.9 is 1, so the curve's ends give the car's own scale and
                    // its middle 1.9 times, growing over the first 6 percent and shrinking over
                    // the last 6 percent.
                    RegisterModifier(def.Kind, seconds, m =>
                    {
                        var curve = new AnimationCurve(
                            new Keyframe(0f, 0.5263158f), new Keyframe(0.06f, 1f),
                            new Keyframe(0.94f, 1f), new Keyframe(1f, 0.5263158f));
                        m.scale = new CarModifier.ModifierValue<Vector3>(
                            CarModifier.ModifierValueType.Multiply, curve, Vector3.one * 1.9f);
                    });
                    break;

                case PowerUpKind.Afterburner:
                    Timed(def, seconds);
                    RegisterModifier(def.Kind, seconds, m =>
                    {
                        var curve = new AnimationCurve(
                            new Keyframe(0f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0.2f));
                        m.speedToAdd = new CarModifier.ModifierValue<float>(
                            CarModifier.ModifierValueType.Additive, curve, 21f);
                    });
                    Flame(def);
                    break;

                case PowerUpKind.SpringLoaded:
                    if (!Has(def.Kind))
                    {
                        // The !Has guard stops a second pick-up from tripling again and saving the
                        // already tripled height; it only extends the time.
                        _savedJumpHeight = Car.jumpHeight;
                        Car.jumpHeight *= 3f;
                        Car.maxAirJumps += 2;
                        _addedAirJumps = 2;
                    }
                    Timed(def, seconds);
                    Aura(def, 1);
                    break;

                case PowerUpKind.VelcroTires:
                {
                    Timed(def, seconds);
                    // The turn bonus is 40 percent of the car's rotation speed at grant time, e.g.
                    // 5 gives 2, held constant by the flat curve.
                    float turn = Car.rotationSpeed * 0.4f;
                    RegisterModifier(def.Kind, seconds, m =>
                    {
                        var curve = new AnimationCurve(
                            new Keyframe(0f, 1f), new Keyframe(1f, 1f));
                        m.rotationSpeed = new CarModifier.ModifierValue<float>(
                            CarModifier.ModifierValueType.Additive, curve, turn);
                    });
                    Aura(def, 1);
                    break;
                }

                case PowerUpKind.ButterTrail:
                    Timed(def, seconds);
                    break;

                case PowerUpKind.Shockwave:
                    // Instant: Shockwave never enters _until.
                    Blast();
                    break;

                case PowerUpKind.BubbleWrap:
                    // A second Bubble Wrap only rebuilds the prop; the shield does not stack.
                    HasShield = true;
                    Bubble(def, true);
                    break;

                case PowerUpKind.Featherweight:
                    Timed(def, seconds);
                    Aura(def, 1);
                    break;
            }
        }

        /// <summary>
        /// A refresh adds to the time left rather than restarting: with 4 s left and 10 s granted,
        /// the new end is now plus 14; a missing or expired entry starts from now.
        /// </summary>
        private void Timed(PowerUpDef def, float seconds)
        {
            float now = Time.time;
            float existing;
            _until[def.Kind] = (_until.TryGetValue(def.Kind, out existing) && existing > now ? existing : now) + seconds;
        }

        /// <summary>
        /// Replaces any modifier already registered for the kind and gives the new one the
        /// remaining time Timed has just extended, so modifier and _until end together. Callers run
        /// Timed first; otherwise Remaining is zero and the bare duration is used.
        /// </summary>
        private void RegisterModifier(PowerUpKind kind, float seconds, Action<CarModifier> setup)
        {
            object old;
            if (_appliers.TryGetValue(kind, out old)) { if (Car != null) Car.UnregisterModifiers(old); }

            var m = ScriptableObject.CreateInstance<CarModifier>();
            m.name = "LuckyBlocks_" + kind;
            m.id = "LUCKYBLOCKS_" + kind.ToString().ToUpperInvariant();
            m.durationSeconds = Remaining(kind) > 0f ? Remaining(kind) : seconds;
            m.isUniquePerApplier = true;
            m.priority = 50;
            setup(m);
            // A new object per registration is the unique applier key; it is stored only when
            // Register returns true, so a failed registration leaves nothing to unregister.
            var applier = new object();
            if (m.Register(Car, applier)) _appliers[kind] = applier;
        }

        /// <summary>
        /// Undoes one kind: its end time, its modifier, the Phase Out collider changes, the
        /// SpringLoaded jump values and its props. For an inactive kind it only removes what
        /// exists.
        /// </summary>
        private void End(PowerUpKind kind)
        {
            _until.Remove(kind);

            object applier;
            if (_appliers.TryGetValue(kind, out applier))
            {
                if (Car != null) Car.UnregisterModifiers(applier);
                _appliers.Remove(kind);
            }

            switch (kind)
            {
                case PowerUpKind.PhaseOut: StopPhase(); break;
                case PowerUpKind.SpringLoaded:
                    // Resetting _addedAirJumps to zero means the restore happens once even if End
                    // runs again.
                    if (Car != null && _addedAirJumps > 0)
                    {
                        Car.jumpHeight = _savedJumpHeight;
                        Car.maxAirJumps -= _addedAirJumps;
                        _addedAirJumps = 0;
                    }
                    break;
            }

            ClearFx(kind);
        }

        public void EndTimed()
        {
            // Copies the keys first because End removes entries while looping; bonus dashes and
            // the shield are left as they are.
            foreach (var kind in new List<PowerUpKind>(_until.Keys)) End(kind);
        }

        // Called at round end: back to the car's own values.
        public void EndRound()
        {
            EndTimed();
            if (_bonusDashes > 0 && Car != null)
            {
                // Subtracts only what DashStash added, clamped at zero: a car with 2 of its own
                // and 6 bonus goes from 8 back to 2.
                Car.maxBoostCount = Mathf.Max(0, Car.maxBoostCount - _bonusDashes);
            }
            _bonusDashes = 0;
            HasShield = false;
            Bubble(null, false);
            // Removes any prop still left once the timed kinds and the bubble are gone.
            foreach (var kind in new List<PowerUpKind>(_fx.Keys)) ClearFx(kind);
        }

        /// <summary>
        /// Restores ignored collisions and renderer visibility if the component is destroyed during
        /// Phase Out.
        /// </summary>
        private void OnDestroy() { StopPhase(); }

        // -- Update ---------------------------------------------------------

        private void Update()
        {
            if (Car == null) return;

            // Expire on our own clock, independently of the game's modifiers.
            foreach (var kind in new List<PowerUpKind>(_until.Keys))
            {
                // Expiry follows Time.time each frame and does not wait for the game's own
                // modifier timers.
                if (Time.time >= _until[kind]) End(kind);
            }

            // Dropped out of the round: the effect ends with it.
            if (_until.Count > 0 && Car.car != null && !Car.car.gameObject.activeInHierarchy) EndTimed();

            // While Phase Out runs the car blinks, more visibly as it runs out.
            if (_blinking.Count > 0)
            {
                // Shown during the first 55 percent of each 9 Hz cycle, or, with more than 1.5 s
                // left, also the first 80 percent of each 4 Hz cycle; so the car is mostly visible
                // early and flickers harder in the final 1.5 s.
                bool show = Mathf.Repeat(Time.time * 9f, 1f) < 0.55f
                    || (Remaining(PowerUpKind.PhaseOut) > 1.5f && Mathf.Repeat(Time.time * 4f, 1f) < 0.8f);
                foreach (var r in _blinking) if (r != null) r.enabled = show;
            }

            if (_fxRoot != null && Car.car != null)
            {
                bool alive = Car.car.gameObject.activeInHierarchy;
                // The root is parented to this behaviour's object, not the car body, so it copies
                // the body's visibility, position and rotation every frame.
                if (_fxRoot.gameObject.activeSelf != alive) _fxRoot.gameObject.SetActive(alive);
                _fxRoot.position = Car.car.position;
                _fxRoot.rotation = Car.car.rotation;
                foreach (var kv in _fx)
                {
                    if (kv.Value == null) continue;
                    if (kv.Key == PowerUpKind.Afterburner)
                    {
                        // Exhaust length varies with Perlin noise between about 0.8 and 1.4; every
                        // other prop spins at 160 degrees per second.
                        float flicker = 0.8f + Mathf.PerlinNoise(Time.time * 18f, 0.3f) * 0.6f;
                        kv.Value.transform.localScale = new Vector3(1f, 1f, flicker);
                    }
                    else kv.Value.transform.Rotate(0f, 160f * Time.deltaTime, 0f, Space.Self);
                }
            }
        }

        private void FixedUpdate()
        {
            if (!CarAlive) return;
            var rb = Car.sphereRigidbody;
            float dt = Time.fixedDeltaTime;

            // Featherweight: cancel most of the character's weight for drift.
            if (Has(PowerUpKind.Featherweight))
            {
                Vector3 g = World.GravityShapesManager.GetGravityAtPoint(rb.position);
                // Adds 62 percent of the opposite of local gravity as acceleration, so the net
                // pull is 38 percent of normal.
                rb.AddForce(-g * 0.62f, ForceMode.Acceleration);
            }

            // Velcro: sideways slip is resisted harder than normal grip.
            if (Has(PowerUpKind.VelcroTires) && Car.OnGround)
            {
                Vector3 v = rb.velocity;
                Vector3 side = Vector3.Project(v, Car.car.right);
                // Removes a share of sideways velocity each step: with a 0.02 s step, 12 times
                // 0.02 is 0.24 of it; the clamp caps the share at all of it.
                rb.velocity = v - side * Mathf.Clamp01(12f * dt);
            }

            // Butter: while moving on the ground, drop a slick at short intervals.
            if (Has(PowerUpKind.ButterTrail) && Car.OnGround && Time.time >= _nextButter)
            {
                // Drops only above 3 units per second (compared squared) and at most every 0.12 s;
                // _nextButter advances only when a drop happens.
                if (rb.velocity.sqrMagnitude > 3f * 3f)
                {
                    _nextButter = Time.time + 0.12f;
                    Butter.Drop(this, Car.FloorPos, Car.FloorNormal, Car.car.forward);
                }
            }

            // One cooldown serves both launches and butter slips.
            if (_launchCooldown > 0f) _launchCooldown -= dt;
        }

        /// <summary>
        /// Time left before this car can be launched or slip again.
        /// </summary>
        private float _launchCooldown;
        /// <summary>
        /// Time.time of the next allowed butter drop.
        /// </summary>
        private float _nextButter;

        // Called by the collision listener when this car has just been hit.
        // The car that holds the advantage launches the other one once.
        public void OnBumpedBy(CarPowerUps attacker, Vector3 contactNormal)
        {
            // Every guard runs before the attacker's car is read; a car bumping itself or a car
            // still cooling down is ignored.
            if (!IsLocal || attacker == null || attacker == this || _launchCooldown > 0f || !CarAlive) return;

            // A kind counts only when this car lacks it too, so two Wrecking Balls cancel out;
            // Wrecking Ball takes precedence when both apply.
            bool wreck = attacker.Has(PowerUpKind.WreckingBall) && !Has(PowerUpKind.WreckingBall);
            bool titan = attacker.Has(PowerUpKind.Titan) && !Has(PowerUpKind.Titan);
            if (!wreck && !titan) return;

            var rb = Car.sphereRigidbody;
            Vector3 up = Up(rb.position);
            // Pushes from the attacker towards this car, flattened against local up; falls back to
            // the contact normal, then the car's forward when both are near zero.
            Vector3 away = Vector3.ProjectOnPlane(rb.position - attacker.Car.sphereRigidbody.position, up);
            if (away.sqrMagnitude < 0.01f) away = Vector3.ProjectOnPlane(contactNormal, up);
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Car.car.forward;

            if (wreck)
            {
                // Wrecking Ball keeps 30 percent of horizontal speed, drops vertical speed and
                // throws mostly upward (22 up, 16 out); Titan keeps half and shoves mostly
                // sideways (24 out, 7 up).
                rb.velocity = Vector3.ProjectOnPlane(rb.velocity, up) * 0.3f + away * 16f + up * 22f;
                Spin(1.1f, 900f);
            }
            else
            {
                rb.velocity = Vector3.ProjectOnPlane(rb.velocity, up) * 0.5f + away * 24f + up * 7f;
                Spin(0.6f, 600f);
            }
            // Stops the same contact from launching the car again for 1.2 s.
            _launchCooldown = 1.2f;
            Plugin.Verbose(Player.DisplayNameRaw + " launched by " + attacker.Player.DisplayNameRaw
                + " (" + (wreck ? "Wrecking Ball" : "Titan") + ").");
        }

        // Shockwave: land a radial shove on every other local car in range.
        private void Blast()
        {
            if (Car == null) return;
            Vector3 origin = Car.sphereRigidbody.position;
            // Ring and push share the radius of 30.
            ShockRing.Spawn(origin, Up(origin), PowerUps.Get(PowerUpKind.Shockwave).Color, 30f, 0.75f);
            foreach (var other in GameManagerPlayers())
            {
                // Skips the caster, and For attaches a behaviour to other cars that had none
                // before the IsLocal check.
                if (other == null || other == Player || other.controller == null) continue;
                var ob = For(other);
                if (ob == null || !ob.IsLocal || !ob.CarAlive) continue;
                var rb = other.controller.sphereRigidbody;
                Vector3 delta = rb.position - origin;
                float dist = delta.magnitude;
                if (dist > 30f) continue;
                Vector3 up = Up(rb.position);
                Vector3 away = Vector3.ProjectOnPlane(delta, up);
                away = away.sqrMagnitude > 0.01f ? away.normalized : other.controller.car.forward;
                // Strength falls linearly with distance, from 1 at the centre to 0.45 at 30 units;
                // at 15 units it is 0.725, giving 18.85 out and 9.425 up.
                float fall = Mathf.Lerp(1f, 0.45f, dist / 30f);
                rb.velocity = Vector3.ProjectOnPlane(rb.velocity, up) * 0.4f + away * 26f * fall + up * 13f * fall;
                ob.Spin(0.8f, 700f);
            }
        }

        private static IEnumerable<PlayerData> GameManagerPlayers()
        {
            // A null player list yields an empty sequence so the loop needs no check.
            return GameManager.Players ?? new List<PlayerData>();
        }

        // Butter (applied to the player who stepped in it).
        public void SlipOnButter()
        {
            // Velcro Tires make the car immune; the cooldown stops the same trail causing a second
            // slip within 1.4 s.
            if (!IsLocal || !CarAlive || _launchCooldown > 0f || Has(PowerUpKind.VelcroTires)) return;
            _launchCooldown = 1.4f;
            var rb = Car.sphereRigidbody;
            Vector3 side = Car.car.right * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Keeps 70 percent of velocity and adds 7 towards a randomly chosen side.
            rb.velocity = rb.velocity * 0.7f + side * 7f;
            Spin(0.9f, 760f);
            Plugin.Verbose(Player.DisplayNameRaw + " slipped on butter.");
        }

        private void Spin(float seconds, float degreesPerSecond)
        {
            if (Car == null || Car.car == null) return;
            // Random spin direction; the coroutine stops if this behaviour is destroyed or its
            // object deactivated.
            StartCoroutine(SpinRoutine(seconds, degreesPerSecond * (UnityEngine.Random.value < 0.5f ? -1f : 1f)));
        }

        private IEnumerator SpinRoutine(float seconds, float rate)
        {
            float end = Time.time + seconds;
            while (Time.time < end && Car != null && Car.car != null)
            {
                // Rate fades linearly to zero: 900 at the start, 450 halfway.
                float fade = (end - Time.time) / seconds;
                Car.car.Rotate(Car.car.up, rate * fade * Time.deltaTime, Space.World);
                yield return null;
            }
        }

        private static Vector3 Up(Vector3 at)
        {
            Vector3 g = World.GravityShapesManager.GetGravityAtPoint(at);
            // Local up is opposite gravity, with world up when gravity at the point is near zero.
            return g.sqrMagnitude > 0.001f ? -g.normalized : Vector3.up;
        }

        // Called from the death patch. Swallows a trap death when a defensive
        // power-up is up.
        public bool BlocksTrapDeath()
        {
            // Phase Out blocks every trap death without using up the shield.
            if (Has(PowerUpKind.PhaseOut)) return true;
            if (Time.time < _immuneUntil) return true;

            if (HasShield)
            {
                HasShield = false;
                // A short grace period so a second hit in the same moment does not kill.
                _immuneUntil = Time.time + 1.25f;
                PopBubble();
                // FxShieldPop tells others to pop the bubble on their copy; RemoteFx handles it.
                Net.SendFx(Player.playerIndex.Value, Net.FxShieldPop);
                Plugin.Verbose(Player.DisplayNameRaw + "'s Bubble Wrap took the hit.");
                return true;
            }
            return false;
        }

        public void RemoteFx(byte fx)
        {
            // Only FxShieldPop is handled; other codes do nothing.
            if (fx == Net.FxShieldPop) { HasShield = false; PopBubble(); }
        }

        private void PopBubble()
        {
            var def = PowerUps.Get(PowerUpKind.BubbleWrap);
            if (Car != null && Car.car != null)
            {
                Art.Burst(Car.car.position + Car.car.up * 0.6f, Car.car.up, def.Color, Color.white, 12);
            }
            Bubble(def, false);
        }

        // -- Phase Out ------------------------------------------------------

        private void StartPhase()
        {
            // Clears earlier pairs first so no pair is recorded twice.
            StopPhase();
            if (Car == null) return;

            var carColliders = new List<Collider>();
            if (Car.sphereCollider != null) carColliders.Add(Car.sphereCollider);
            if (Car.subCollidersHolder != null)
                carColliders.AddRange(Car.subCollidersHolder.GetComponentsInChildren<Collider>(true));

            // Every obstacle except the start and lucky blocks; other cars are
            // left alone.
            foreach (var obstacle in ObstacleManager.CurrentObstacles)
            {
                if (obstacle == null || obstacle.description == null) continue;
                if (obstacle.description.type == ObstacleType.Start) continue;
                if (obstacle.GetComponent<LuckyBlock>() != null) continue;

                foreach (var oc in obstacle.GetComponentsInChildren<Collider>(true))
                {
                    // Trigger colliders are left alone.
                    if (oc == null || oc.isTrigger) continue;
                    foreach (var cc in carColliders)
                    {
                        if (cc == null) continue;
                        Physics.IgnoreCollision(cc, oc, true);
                        // Every car collider is paired with every obstacle collider; StopPhase
                        // re-enables exactly these pairs.
                        _phased.Add((cc, oc));
                    }
                }
            }

            if (Car.car != null)
            {
                foreach (var r in Car.car.GetComponentsInChildren<Renderer>(false))
                {
                    // Only renderers visible now are recorded, so StopPhase never turns on one
                    // that was hidden.
                    if (!r.enabled) continue;
                    _blinking.Add(r);
                }
            }
            Plugin.Verbose($"Phase Out: {_phased.Count} collider pair(s) ignored, {_blinking.Count} renderer(s) blinking.");
        }

        private void StopPhase()
        {
            foreach (var pair in _phased)
            {
                // Pairs whose collider was destroyed are skipped.
                if (pair.Item1 != null && pair.Item2 != null) Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
            }
            _phased.Clear();
            foreach (var r in _blinking) if (r != null) r.enabled = true;
            _blinking.Clear();
        }

        // -- Visual props ---------------------------------------------------

        private Transform FxRoot()
        {
            // Built on the first prop and reused; Update keeps it on the car body.
            if (_fxRoot == null)
            {
                _fxRoot = new GameObject("LuckyBlocks_CarFx").transform;
                _fxRoot.SetParent(transform, false);
            }
            return _fxRoot;
        }

        private void ClearFx(PowerUpKind kind)
        {
            GameObject obj;
            if (_fx.TryGetValue(kind, out obj) && obj != null) Destroy(obj);
            _fx.Remove(kind);
        }

        private void Aura(PowerUpDef def, int rings)
        {
            if (_fx.ContainsKey(def.Kind)) return;
            var root = new GameObject("Aura_" + def.Kind);
            root.transform.SetParent(FxRoot(), false);
            for (int i = 0; i < rings; i++)
            {
                var ring = Art.Part(root.transform, "Ring", Art.RingMesh, Art.Glow(def.Color)).transform;
                // The second ring sits 0.45 higher, 0.2 smaller and tilted the other way; every
                // ring after the first shares that second tilt.
                ring.localPosition = Vector3.up * (0.35f + 0.45f * i);
                ring.localRotation = Quaternion.Euler(i == 0 ? 8f : -14f, 0f, i == 0 ? -6f : 10f);
                ring.localScale = Vector3.one * (1.45f - 0.2f * i);
            }
            _fx[def.Kind] = root;
        }

        private void Ring(PowerUpDef def, float height, float seconds)
        {
            // Falls back to this object's position and world up when the car body is missing.
            ShockRing.Spawn(Car != null && Car.car != null ? Car.car.position + Car.car.up * height : transform.position,
                Car != null && Car.car != null ? Car.car.up : Vector3.up, def.Color, 4f, seconds);
        }

        private void Flame(PowerUpDef def)
        {
            if (_fx.ContainsKey(def.Kind)) return;
            var root = new GameObject("Flame");
            root.transform.SetParent(FxRoot(), false);
            // Two flared exhausts behind the rear of the car.
            float[] xs = { -0.38f, 0.38f };
            foreach (float x in xs)
            {
                var outer = Art.Part(root.transform, "Outer", Art.FlameMesh, Art.Glow(def.Color)).transform;
                outer.localPosition = new Vector3(x, 0.32f, -1.05f);
                outer.localScale = new Vector3(0.5f, 0.5f, 1.15f);
                var glow = Art.Part(root.transform, "Inner", Art.FlameMesh, Art.Glow(new Color(1f, 0.92f, 0.45f))).transform;
                glow.localPosition = new Vector3(x, 0.32f, -1.02f);
                glow.localScale = new Vector3(0.28f, 0.28f, 0.75f);
            }
            _fx[def.Kind] = root;
        }

        private void Bubble(PowerUpDef def, bool on)
        {
            // Always clears the old bubble first, so a call with on false only removes it.
            ClearFx(PowerUpKind.BubbleWrap);
            if (!on || def == null) return;
            var root = new GameObject("Bubble");
            root.transform.SetParent(FxRoot(), false);
            root.transform.localPosition = Vector3.up * 0.55f;
            var sphere = Art.Part(root.transform, "BubbleSphere", Art.SphereMesh, Art.Bubble(def.Color)).transform;
            sphere.localScale = new Vector3(1.55f, 1.25f, 1.9f);
            _fx[PowerUpKind.BubbleWrap] = root;
        }
    }
}
