/*
 * Jobs 7 and 8: what each power-up does to the cars, through the grant the plugin makes: timing
 * and refresh, modifiers, trap deaths, bumps, butter, the shockwave, low gravity, and the round's
 * end undoing all of it.
 */
using System.Linq;
using Game;
using LanleVo.LuckyBlocks;
using LuckyBlocks.Example;
using Obstacles;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LuckyBlocks.Tests
{
    /// <summary>
    /// Power-up effects are driven through the real grant path, with each kind forced by name, and
    /// their timing, stacking and teardown are checked on the cars.
    /// </summary>
    public class EffectTests
    {
        /// <summary>The host grants the player the kind, as F8 does.</summary>
        internal static void Grant(PlayerData p, PowerUpKind kind)
        {
            // ForcePowerUp is set to the kind's name only for the length of this one grant;
            // DebugGrant takes the player's index.
            using (Host.Set(Plugin.ForcePowerUp, kind.ToString())) Net.DebugGrant(p.playerIndex.Value);
        }

        private static Session Racing()
        {
            // Cameras are left out because these tests only look at cars and physics.
            Session s = Host.Start(withCameras: false);
            // Effects only apply during a race, so the state is set to Racing and a short run of
            // frames lets the plugin react before any grant.
            s.SetState(GameManager.GameState.Racing);
            s.Frames(0.05f);
            return s;
        }

        /// <summary>
        /// The ids of the car's active modifiers, in registration order, so tests can compare both
        /// which modifiers are present and their sequence.
        /// </summary>
        private static string[] Modifiers(PlayerData p) => p.controller.modifiers.Select(m => m.modifier.id).ToArray();

        [Fact]
        public void DashStashAddsThreeDashesUntilTheRoundEnds()
        {
            using Session s = Racing();
            Grant(s.Players[0], PowerUpKind.DashStash);
            // The base maximum of 2 rises by three to 5.
            Assert.Equal(5, s.Players[0].controller.maxBoostCount);
            // After 12 s it is still 5: this power-up has no timer and ends only when the round
            // ends.
            s.Frames(12f);
            Assert.Equal(5, s.Players[0].controller.maxBoostCount);
            s.SetState(GameManager.GameState.Lobby);
            s.Frames(0.05f);
            Assert.Equal(2, s.Players[0].controller.maxBoostCount);
        }

        [Fact]
        public void SpringLoadedTriplesJumpsOnceAndARefreshAddsToTheTimeLeft()
        {
            using Session s = Racing();
            // DurationScale 0.25 shortens timers to a quarter. The 3.9–4.1 check below implies 2.5
            // s per grant: 2.5 − 1 elapsed + 2.5 from the refresh gives 4.
            using (Host.Set(Plugin.DurationScale, 0.25f))
            {
                SphereCarController car = s.Players[0].controller;
                Grant(s.Players[0], PowerUpKind.SpringLoaded);
                s.Frames(1f);
                Grant(s.Players[0], PowerUpKind.SpringLoaded);
                // The refresh does not stack the effect itself: height stays at 6 (three times the
                // base 2) and air jumps at 3 (base 1 plus two).
                Assert.Equal((6f, 3), (car.jumpHeight, car.maxAirJumps));
                Assert.InRange(CarPowerUps.For(s.Players[0]).Remaining(PowerUpKind.SpringLoaded), 3.9f, 4.1f);
                // At 3.8 s about 0.2 s is left, so the effect still holds; the next 0.3 s runs
                // past the end and restores the base values.
                s.Frames(3.8f);
                Assert.Equal((6f, 3), (car.jumpHeight, car.maxAirJumps));
                s.Frames(0.3f);
                Assert.Equal((2f, 1), (car.jumpHeight, car.maxAirJumps));
            }
        }

        [Fact]
        public void TitanAfterburnerAndVelcroEachRegisterOneModifierForTheTimeLeft()
        {
            using Session s = Racing();
            PlayerData p = s.Players[0];
            Grant(p, PowerUpKind.Titan);
            Grant(p, PowerUpKind.Afterburner);
            Grant(p, PowerUpKind.VelcroTires);
            s.Frames(2f);
            Grant(p, PowerUpKind.Titan);
            // Granting Titan again moves it to the end of the list, so a refresh re-registers its
            // modifier instead of adding a second one.
            Assert.Equal(new[] { "LUCKYBLOCKS_AFTERBURNER", "LUCKYBLOCKS_VELCROTIRES", "LUCKYBLOCKS_TITAN" }, Modifiers(p));
            CarModifier titan = p.controller.modifiers.Last().modifier;
            // The 13.9–14.1 range means about 8 s per grant: 8 − 2 elapsed + 8 from the refresh is
            // 14.
            Assert.InRange(titan.durationSeconds, 13.9f, 14.1f);
            Assert.Equal(1.9f, titan.scale.value.x, 3);
            // Index 1 is the Velcro modifier after the reorder.
            Assert.Equal(2f, p.controller.modifiers[1].modifier.rotationSpeed.value, 3);
            s.Frames(1.1f);
            // At 3.1 s Afterburner has expired while Velcro and Titan remain, so each modifier
            // keeps its own timer.
            Assert.Equal(new[] { "LUCKYBLOCKS_VELCROTIRES", "LUCKYBLOCKS_TITAN" }, Modifiers(p));
            s.SetState(GameManager.GameState.Lobby);
            s.Frames(0.05f);
            // Returning to the lobby removes every modifier the plugin added.
            Assert.Empty(Modifiers(p));
        }

        [Fact]
        public void PhaseOutPassesPropsButNotTheStartOrTheBlockAndBlocksTrapDeaths()
        {
            using Session s = Racing();
            // A start piece, a prop (Bubble) and the lucky block are placed so each rule can be
            // checked against the colliders they actually create.
            Obstacle start = s.Place("Start", Vector3.zero);
            Obstacle bubble = s.Place("Bubble", new Vector3(0f, 0f, 10f));
            Obstacle block = s.Place("Lucky Block", new Vector3(0f, 0f, 20f));
            PlayerData p = s.Players[0];
            SphereCarController car = p.controller;
            Collider sub = car.subCollidersHolder.GetComponent<Collider>();
            Grant(p, PowerUpKind.PhaseOut);

            Assert.True(Physics.GetIgnoreCollision(car.sphereCollider, bubble.GetComponent<Collider>()));
            Assert.True(Physics.GetIgnoreCollision(sub, bubble.GetComponent<Collider>()));
            Assert.False(Physics.GetIgnoreCollision(car.sphereCollider, start.GetComponent<Collider>()));
            // The block's sphere collider is looked up among inactive children too, so the check
            // holds whatever state it is in.
            Assert.False(Physics.GetIgnoreCollision(car.sphereCollider, block.GetComponentInChildren<SphereCollider>(true)));
            // Collision is only ignored for the granted car; another player's car still hits the
            // prop.
            Assert.False(Physics.GetIgnoreCollision(s.Players[1].controller.sphereCollider, bubble.GetComponent<Collider>()));
            p.Die(bubble);
            // A death from the prop is refused while the car is phased.
            Assert.False(p.isDead.Value);

            // By 6.1 s the effect is over: collisions are back, the car's renderer is on again,
            // and the same trap kills.
            s.Frames(6.1f);
            Assert.False(Physics.GetIgnoreCollision(car.sphereCollider, bubble.GetComponent<Collider>()));
            Assert.True(car.car.GetComponent<Renderer>().enabled);
            p.Die(bubble);
            Assert.True(p.isDead.Value);
        }

        [Fact]
        public void BubbleWrapSwallowsOneTrapDeathAndTellsTheOtherMachines()
        {
            using Session s = Racing();
            Obstacle trap = s.Place("BoostPad", Vector3.zero);
            PlayerData p = s.Players[0];
            Grant(p, PowerUpKind.BubbleWrap);
            // The outbox is cleared after the grant so that only messages caused by the death
            // remain.
            s.Network.CustomMessagingManager.Outbox.Clear();
            p.Die(trap);
            Assert.False(p.isDead.Value);
            OutgoingMessage pop = Assert.Single(s.Network.CustomMessagingManager.Outbox);
            // The pop goes to client 1 on the effects channel; the payload is the player index as
            // a 4-byte int (0 here) and then the effect code byte.
            Assert.Equal(("LuckyBlocks.Fx.v1", 1UL), (pop.Name, pop.Target));
            Assert.Equal(new byte[] { 0, 0, 0, 0, Net.FxShieldPop }, pop.Bytes);
            s.Frames(0.5f);
            // A second hit 0.5 s after the pop still does not kill, so the pop leaves a short
            // grace period behind it.
            p.Die(trap);
            Assert.False(p.isDead.Value);
            s.Frames(1f);
            // By 1.5 s after the pop the grace period has ended and the shield is spent, so this
            // hit kills.
            p.Die(trap);
            Assert.True(p.isDead.Value);
        }

        [Fact]
        public void AShieldPopFromAnotherMachinePopsThatPlayersBubble()
        {
            using Session s = Racing();
            PlayerData remote = s.Players[2];
            Grant(remote, PowerUpKind.BubbleWrap);
            Assert.True(CarPowerUps.For(remote).HasShield);
            var w = new FastBufferWriter(16, Allocator.Temp);
            // The message format matches the outgoing pop above: int player index 2, then the
            // effect code, sent from client 1.
            w.WriteValueSafe(2);
            w.WriteValueSafe(Net.FxShieldPop);
            s.Network.CustomMessagingManager.Deliver("LuckyBlocks.Fx.v1", 1, w.ToArray());
            Assert.False(CarPowerUps.For(remote).HasShield);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AWreckingBallBumpLaunchesTheStruckCarUnlessItHoldsOneToo(bool bothHold)
        {
            using Session s = Racing();
            PlayerData alice = s.Players[0], bob = s.Players[1];
            // Alice sits 3 units ahead of Bob on z, and Bob drives into her at 10 units/s.
            alice.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 3f);
            bob.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 0f);
            Grant(bob, PowerUpKind.WreckingBall);
            if (bothHold) Grant(alice, PowerUpKind.WreckingBall);
            bob.controller.sphereRigidbody.velocity = new Vector3(0f, 0f, 10f);
            s.Frames(0.3f);
            Vector3 v = alice.controller.sphereRigidbody.velocity;
            // When both cars hold the power-up the bump does nothing and Alice stays still;
            // otherwise she receives a fixed launch of 22 up and 16 forward.
            if (bothHold) Assert.Equal(Vector3.zero, v);
            else Assert.Equal(new Vector3(0f, 22f, 16f), v);
        }

        [Fact]
        public void ButterSlipsAnotherOwnedGroundedCarButNotItsDropperOrVelcro()
        {
            using Session s = Racing();
            PlayerData alice = s.Players[0], bob = s.Players[1];
            alice.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 0f);
            Grant(alice, PowerUpKind.ButterTrail);
            alice.controller.sphereRigidbody.velocity = new Vector3(0f, 0f, 10f);
            s.Frames(1f);
            // The car that drops the butter keeps its speed over its own trail.
            Assert.Equal(new Vector3(0f, 0f, 10f), alice.controller.sphereRigidbody.velocity);

            Grant(bob, PowerUpKind.VelcroTires);
            bob.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 5f);
            s.Frames(0.1f);
            // A car with Velcro Tires standing in the trail is not moved.
            Assert.Equal(Vector3.zero, bob.controller.sphereRigidbody.velocity);

            // Going to the lobby and back starts a fresh round, which clears Velcro, so Bob can
            // slip this time.
            s.SetState(GameManager.GameState.Lobby);
            s.Frames(0.05f);
            s.SetState(GameManager.GameState.Racing);
            s.Frames(0.05f);
            Grant(alice, PowerUpKind.ButterTrail);
            s.Frames(0.5f);
            // Bob is put 3 units behind Alice, on the butter she laid over the past 0.5 s; he gets
            // a sideways push of 7 in one direction or the other.
            bob.controller.sphereRigidbody.position = alice.controller.sphereRigidbody.position - new Vector3(0f, 0f, 3f);
            s.Frames(0.05f);
            Assert.Equal(7f, Mathf.Abs(bob.controller.sphereRigidbody.velocity.x), 3);
        }

        [Fact]
        public void ShockwavePushesOtherLocalCarsWithinThirtyUnits()
        {
            using Session s = Racing();
            PlayerData alice = s.Players[0], near = s.Players[1], far = s.Players[2];
            // The far car is made local and owned so that only distance can keep it from being
            // pushed.
            far.type = PlayerData.PlayerType.Local;
            far.IsOwner = true;
            alice.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 0f);
            near.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 15f);
            far.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 31f);
            Grant(alice, PowerUpKind.Shockwave);
            // Near, 15 units away, is pushed forward and up, with the forward part twice the
            // upward one; far, at 31, is past the 30-unit reach; the user itself is not pushed.
            Assert.Equal(new Vector3(0f, 9.425f, 18.85f), near.controller.sphereRigidbody.velocity);
            Assert.Equal(Vector3.zero, far.controller.sphereRigidbody.velocity);
            Assert.Equal(Vector3.zero, alice.controller.sphereRigidbody.velocity);
        }

        [Fact]
        public void FeatherweightLiftsByMostOfGravityEachFixedStep()
        {
            using Session s = Racing();
            Grant(s.Players[0], PowerUpKind.Featherweight);
            s.Frames(0.1f);
            // 0.1 s covers five fixed steps of 0.02 s, and each step adds 0.62 × 9.81 × 0.02 of
            // upward speed, which gives the expected total.
            Assert.Equal(5 * 0.62f * 9.81f * 0.02f, s.Players[0].controller.sphereRigidbody.velocity.y, 3);
        }

        [Fact]
        public void LeavingTheRaceEndsEveryEffectAndClearsTheButter()
        {
            using Session s = Racing();
            PlayerData alice = s.Players[0];
            // Several kinds with different kinds of state (butter objects, jump values, modifiers,
            // a shield, collision ignores) are granted at once so one lobby change has to undo
            // them all.
            foreach (PowerUpKind k in new[] { PowerUpKind.ButterTrail, PowerUpKind.SpringLoaded, PowerUpKind.Titan, PowerUpKind.BubbleWrap, PowerUpKind.PhaseOut })
                Grant(alice, k);
            alice.controller.sphereRigidbody.velocity = new Vector3(0f, 0f, 10f);
            s.Frames(0.5f);
            // Butter pieces exist as children of the Butter object, so a non-empty child list
            // means a trail was laid.
            Assert.NotEmpty(Object.FindObjectOfType<Butter>().transform.Cast<Transform>());

            s.SetState(GameManager.GameState.Lobby);
            s.Frames(0.05f);
            CarPowerUps pu = CarPowerUps.For(alice);
            Assert.Empty(pu.Active);
            Assert.False(pu.HasShield);
            Assert.Empty(Modifiers(alice));
            Assert.Equal((2f, 1), (alice.controller.jumpHeight, alice.controller.maxAirJumps));
            Assert.Empty(Object.FindObjectOfType<Butter>().transform.Cast<Transform>());
        }
    }
}
