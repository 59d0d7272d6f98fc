/*
 * Jobs 5, 6, 8 (blocks) and 10: a car driving into the block, the host's claim check and grant
 * over named messages, the client's side, the roll rules, blocks regrowing between rounds, and F8.
 */
using System.IO;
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
    /// Pickup is checked end to end: touches, the host's claim check, grant messages, the client's
    /// side, rolling and block respawn.
    /// </summary>
    public class PickupTests
    {
        /// <summary>
        /// The grant payload is the block's network id, the player index as int, the kind as a
        /// byte, then the respawn seconds as float.
        /// </summary>
        private const string GrantMsg = "LuckyBlocks.Grant.v1";

        /// <summary>A racing session with the card placed at z 20; cars start behind it at z 5 and -10.</summary>
        internal static (Session, Obstacle) Race(bool host = true, bool withCameras = true)
        {
            Session s = Host.Start(host, withCameras);
            Obstacle block = s.Place("Lucky Block", new Vector3(0f, 0f, 20f));
            s.SetState(GameManager.GameState.Racing);
            s.Frames(0.05f);
            return (s, block);
        }

        /// <summary>Puts the car in the block's trigger and runs a few frames.</summary>
        internal static void Touch(Session s, PlayerData p)
        {
            p.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 20f);
            s.Frames(0.1f);
            // The car is then moved well clear of the block, 5 units further along for each player
            // index, so cars do not land on top of each other.
            p.controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 60f + p.playerIndex.Value * 5f);
            s.Frames(0.05f);
        }

        /// <summary>
        /// Whether the block is showing is read from its pivot being active; a popped block hides
        /// the pivot.
        /// </summary>
        private static bool Shown(Obstacle block) => block.transform.Find("LuckyBlock/LuckyBlockPivot").gameObject.activeSelf;

        private static CustomMessagingManager Messages(Session s) => s.Network.CustomMessagingManager;

        [Fact]
        public void AnOwnedCarDrivingIntoTheBlockGetsOneGrantSentToTheOtherClient()
        {
            // The power-up is forced so that the grant's kind byte can be checked against a known
            // value.
            using (Host.Set(Plugin.ForcePowerUp, "WreckingBall"))
            {
                (Session s, Obstacle block) = Race();
                using (s)
                {
                    PlayerData alice = s.Players[0];
                    alice.controller.sphereRigidbody.velocity = new Vector3(0f, 0f, 10f);
                    // At 10 units/s, 1.6 s is enough for the car to drive from behind the block
                    // into it.
                    s.Frames(1.6f);
                    Assert.False(Shown(block));
                    Assert.True(CarPowerUps.For(alice).Has(PowerUpKind.WreckingBall));

                    OutgoingMessage grant = Assert.Single(Messages(s).Outbox);
                    Assert.Equal((GrantMsg, 1UL), (grant.Name, grant.Target));
                    var r = new FastBufferReader(grant.Bytes, Allocator.Temp);
                    r.ReadValueSafe(out ulong id);
                    r.ReadValueSafe(out int player);
                    r.ReadValueSafe(out byte kind);
                    r.ReadValueSafe(out float respawn);
                    // Respawn is 4, the default RespawnSeconds, sent along so the other side hides
                    // the block for the same time.
                    Assert.Equal((block.NetworkObjectId, 0, (byte)PowerUpKind.WreckingBall, 4f), (id, player, kind, respawn));

                    // A second car touching the hidden block is refused: no new grant, and nothing
                    // is given.
                    Touch(s, s.Players[1]);
                    Assert.Single(Messages(s).Outbox);
                    Assert.False(CarPowerUps.For(s.Players[1]).Has(PowerUpKind.WreckingBall));

                    // After the 4 s respawn the block is back.
                    s.Frames(4.3f);
                    Assert.True(Shown(block));
                    var noBlock = new FastBufferWriter(32, Allocator.Temp);
                    noBlock.WriteValueSafe(0UL);
                    noBlock.WriteValueSafe(1);
                    // A touch naming block id 0 matches no block, so the host sends nothing.
                    Messages(s).Deliver("LuckyBlocks.Touch.v1", 1, noBlock.ToArray());
                    Assert.Single(Messages(s).Outbox);
                    Touch(s, s.Players[1]);
                    // A real touch on the regrown block produces the second grant.
                    Assert.Equal(2, Messages(s).Outbox.Count);
                }
            }
        }

        [Fact]
        public void DeadOrFinishedCarsAndTouchesOutsideARaceClaimNothing()
        {
            (Session s, Obstacle block) = Race();
            using (s)
            {
                // A dead car and a car that has finished the race are both refused.
                s.Players[0].isDead.Value = true;
                Touch(s, s.Players[0]);
                s.Players[1].finishedRace.Value = true;
                Touch(s, s.Players[1]);
                Assert.Empty(Messages(s).Outbox);

                s.Players[1].finishedRace.Value = false;
                // Outside Racing a touch claims nothing and the block stays shown.
                s.SetState(GameManager.GameState.Placing);
                s.Frames(0.05f);
                Touch(s, s.Players[1]);
                Assert.Empty(Messages(s).Outbox);
                Assert.True(Shown(block));
            }
        }

        [Fact]
        public void AClientSendsItsTouchToTheHostAndAppliesOnlyTheHostsGrant()
        {
            (Session s, Obstacle block) = Race(host: false);
            using (s)
            {
                Touch(s, s.Players[1]);
                OutgoingMessage touch = Assert.Single(Messages(s).Outbox);
                // The client does not pop the block itself; it sends the block id and its player
                // index to the host (client 0) and waits.
                Assert.Equal(("LuckyBlocks.Touch.v1", 0UL), (touch.Name, touch.Target));
                var r = new FastBufferReader(touch.Bytes, Allocator.Temp);
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out int player);
                Assert.Equal((block.NetworkObjectId, 1), (id, player));
                Assert.True(Shown(block));

                var w = new FastBufferWriter(32, Allocator.Temp);
                w.WriteValueSafe(block.NetworkObjectId);
                w.WriteValueSafe(1);
                w.WriteValueSafe((byte)PowerUpKind.Titan);
                w.WriteValueSafe(4f);
                // A grant from a non-host client is ignored; the same bytes from the server id are
                // applied.
                Messages(s).Deliver(GrantMsg, 2, w.ToArray());
                Assert.False(CarPowerUps.For(s.Players[1]).Has(PowerUpKind.Titan));
                Messages(s).Deliver(GrantMsg, NetworkManager.ServerClientId, w.ToArray());
                Assert.True(CarPowerUps.For(s.Players[1]).Has(PowerUpKind.Titan));
                s.Frames(0.05f);
                // The block hides on the frame after the host's grant arrives.
                Assert.False(Shown(block));
            }
        }

        [Fact]
        public void RollTakesAForcedNameInAnyCaseAndCyclesInTableOrder()
        {
            // Surrounding spaces and letter case in the forced name are ignored.
            using (Host.Set(Plugin.ForcePowerUp, " tItAn "))
                Assert.Equal(PowerUpKind.Titan, PowerUps.Roll());
            using (Host.Set(Plugin.ForcePowerUp, "Cycle"))
            {
                var rolls = Enumerable.Range(0, 12).Select(_ => PowerUps.Roll()).ToList();
                var order = PowerUps.All.Select(d => d.Kind).ToList();
                // Under Cycle, each roll is the next kind after the previous one in table order,
                // wrapping from the last kind back to the first.
                for (int i = 1; i < rolls.Count; i++)
                    Assert.Equal(order[(order.IndexOf(rolls[i - 1]) + 1) % order.Count], rolls[i]);
            }
        }

        [Fact]
        public void RollWarnsOfAnUnknownNameAndRollsOnlyEnabledKindsOrAllWhenNoneIs()
        {
            // Only Shockwave is left enabled, so the normal roll has exactly one choice.
            foreach (PowerUpDef d in PowerUps.All) Plugin.Enabled[d.Kind].Value = d.Kind == PowerUpKind.Shockwave;
            try
            {
                using (Host.Set(Plugin.ForcePowerUp, "Rocket"))
                {
                    PowerUpKind rolled = PowerUpKind.None;
                    string log = Host.LogOf(() => rolled = PowerUps.Roll());
                    Assert.Contains("ForcePowerUp 'Rocket' is not a power-up", log);
                    // An unknown forced name logs a warning and falls back to the normal roll.
                    Assert.Equal(PowerUpKind.Shockwave, rolled);
                }
                Plugin.Enabled[PowerUpKind.Shockwave].Value = false;
                // With every kind disabled the roll draws from all kinds instead of returning
                // None; 200 rolls must give more than five distinct kinds.
                var kinds = Enumerable.Range(0, 200).Select(_ => PowerUps.Roll()).Distinct().ToList();
                Assert.True(kinds.Count > 5);
                Assert.DoesNotContain(PowerUpKind.None, kinds);
            }
            finally
            {
                foreach (PowerUpDef d in PowerUps.All) Plugin.Enabled[d.Kind].Value = true;
            }
        }

        [Fact]
        public void APoppedBlockGrowsBackOnLobbyAndOnRacingFromAnythingButLobby()
        {
            // A 60 s respawn keeps the timer from bringing the block back during the test, so only
            // state changes can.
            using (Host.Set(Plugin.RespawnSeconds, 60f))
            {
                (Session s, Obstacle block) = Race();
                using (s)
                {
                    Touch(s, s.Players[0]);
                    Assert.False(Shown(block));
                    // Going from Racing to Placing does not restore the block, but the next Racing
                    // does.
                    s.SetState(GameManager.GameState.Placing);
                    s.Frames(0.05f);
                    Assert.False(Shown(block));
                    s.SetState(GameManager.GameState.Racing);
                    s.Frames(0.05f);
                    Assert.True(Shown(block));

                    Touch(s, s.Players[1]);
                    Assert.False(Shown(block));
                    // Entering the lobby restores a popped block straight away.
                    s.SetState(GameManager.GameState.Lobby);
                    s.Frames(0.05f);
                    Assert.True(Shown(block));
                }
            }
        }

        [Fact]
        public void F8ReReadsForcePowerUpFromTheFileAndGrantsTheFirstOwnedPlayer()
        {
            string cfg = Plugin.Instance.Config.ConfigFilePath;
            string before = File.ReadAllText(cfg);
            using (Host.Set(Plugin.GrantHotkey, true))
            {
                (Session s, _) = Race();
                using (s)
                {
                    // Only the file is changed, with no Reload; the hotkey itself has to read
                    // ForcePowerUp from disk.
                    File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("ForcePowerUp = \n", "ForcePowerUp = Afterburner\n"));
                    s.Press("F8");
                    s.Frames(0.05f);
                    Assert.True(CarPowerUps.For(s.Players[0]).Has(PowerUpKind.Afterburner));
                    // Only the first owned player receives the grant.
                    Assert.False(CarPowerUps.For(s.Players[1]).Has(PowerUpKind.Afterburner));
                }
            }
            // The original file is written back and reloaded so later tests see the defaults.
            File.WriteAllText(cfg, before);
            Plugin.Instance.Config.Reload();
        }
    }
}
