/*
 * Carries lucky-block pickups over Netcode named messages: a client reports a touch to the host,
 * and the host checks the block, rolls one power-up, sends the grant to every other client and
 * then applies it itself, so every machine applies the same result. Effect visuals use a third
 * message that the host relays to everyone except the sender. Handlers must be registered on the
 * current CustomMessagingManager before messages can be received, which is why registration is
 * retried every frame and before each send. Two Harmony patches connect the game's death and
 * car-collision methods to per-car power-up state.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using Game;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.LuckyBlocks
{
    /// <summary>
    /// Pop requests travel client -> host, which rolls the power-up and broadcasts the
    /// grant so everyone's power-up set stays in lock-step.
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// Sender and receiver match handlers by these exact strings, so every machine must use the
        /// same names.
        /// </summary>
        private const string TouchMsg = "LuckyBlocks.Touch.v1";
        private const string GrantMsg = "LuckyBlocks.Grant.v1";
        private const string FxMsg = "LuckyBlocks.Fx.v1";
        /// <summary>
        /// Effect codes are plain bytes; CarPowerUps.RemoteFx decides what each code shows.
        /// </summary>
        public const byte FxShieldPop = 1;
        /// <summary>
        /// Holds the manager the handlers were last put on; comparing by reference registers once
        /// per manager and again when a new session brings a new one.
        /// </summary>
        private static CustomMessagingManager _registeredOn;

        public static void EnsureRegistered()
        {
            var nm = NetworkManager.Singleton;
            var mgr = nm != null && nm.IsListening ? nm.CustomMessagingManager : null;
            // Without a listening session there is no manager to register on, and a match means
            // the handlers are already in place.
            if (mgr == null || mgr == _registeredOn) return;

            mgr.RegisterNamedMessageHandler(TouchMsg, OnTouch);
            mgr.RegisterNamedMessageHandler(GrantMsg, OnGrant);
            mgr.RegisterNamedMessageHandler(FxMsg, OnFx);
            _registeredOn = mgr;
            Plugin.Log.LogInfo($"Network messages registered ({(nm.IsServer ? "host" : "client")}).");
        }

        private static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>Client tells the host a block was hit.</summary>
        public static void SendTouch(ulong block, int playerIndex)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;

            // The host handles its own touch directly rather than messaging itself.
            if (nm.IsServer) { ServerTouch(block, playerIndex); return; }   // solo / host
            // Registering before sending means this client can receive the grant the host sends
            // back.
            EnsureRegistered();

            // The 32-byte buffer holds the 12-byte payload; the using block releases the temporary
            // allocation.
            using var w = new FastBufferWriter(32, Allocator.Temp);
            w.WriteValueSafe(block);
            w.WriteValueSafe(playerIndex);
            // ReliableSequenced delivers every message, in order.
            nm.CustomMessagingManager.SendNamedMessage(TouchMsg, NetworkManager.ServerClientId, w,
                NetworkDelivery.ReliableSequenced);
        }

        private static void OnTouch(ulong sender, FastBufferReader reader)
        {
            // Fields are read in the order SendTouch writes them: ulong block, then int player.
            if (!IsServer) return;
            reader.ReadValueSafe(out ulong block);
            reader.ReadValueSafe(out int playerIndex);
            ServerTouch(block, playerIndex);
        }

        /// <summary>Host-only testing entry point - gives the named player a power-up without
        /// touching a block. Skips the block checks so it works anywhere.</summary>
        public static void DebugGrant(int playerIndex)
        {
            // Only this host-side call may skip the block check, so the grant happens without a
            // block; a touch from the network always needs one.
            if (IsServer) ServerTouch(0, playerIndex, true);
        }

        /// <summary>Host-side. Ignores blocks that are recovering or already taken.</summary>
        private static void ServerTouch(ulong blockId, int playerIndex, bool anywhere = false)
        {
            var block = LuckyBlock.Find(blockId);
            var p = FindPlayer(playerIndex);
            // A missing player always stops the touch; a missing block stops it unless DebugGrant
            // asked for a grant anywhere.
            if (p == null || (block == null && !anywhere)) return;

            // The host reads its own setting and sends it with the grant, so every machine uses
            // the host's respawn time.
            float respawn = Plugin.RespawnSeconds.Value;
            // When ServerTryTake refuses, nothing is rolled and nothing is sent.
            if (block != null && !block.ServerTryTake(respawn)) return;   // recovering / done

            var kind = PowerUps.Roll();
            Plugin.Verbose($"Host: {p.DisplayNameRaw} popped block #{blockId} -> {kind}.");

            // Send to the others, then run it locally.
            var nm = NetworkManager.Singleton;
            // Payload order is blockId, playerIndex, kind as one byte, respawn; OnGrant must read
            // the same order.
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                w.WriteValueSafe(blockId);
                w.WriteValueSafe(playerIndex);
                w.WriteValueSafe((byte)kind);
                w.WriteValueSafe(respawn);
                // The same writer is sent to each client; the host's own id is skipped because it
                // applies the grant directly below.
                foreach (var id in nm.ConnectedClientsIds)
                    if (id != nm.LocalClientId)
                        nm.CustomMessagingManager.SendNamedMessage(GrantMsg, id, w,
                            NetworkDelivery.ReliableSequenced);
            }
            Grant(blockId, playerIndex, kind, respawn);
        }

        private static void OnGrant(ulong sender, FastBufferReader reader)
        {
            // Only grants that come from the host are applied.
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong blockId);
            reader.ReadValueSafe(out int playerIndex);
            reader.ReadValueSafe(out byte kind);
            reader.ReadValueSafe(out float respawn);
            Grant(blockId, playerIndex, (PowerUpKind)kind, respawn);
        }

        /// <summary>Runs on every machine: pop the block visuals and arm the use.</summary>
        private static void Grant(ulong blockId, int playerIndex, PowerUpKind kind, float respawn)
        {
            try
            {
                // The block pops before the player check, so block visuals still update when the
                // player can't be found here.
                LuckyBlock.Find(blockId)?.Pop(respawn);
                var p = FindPlayer(playerIndex);
                var def = PowerUps.Get(kind);
                // An unknown kind byte gives a null definition, and then nothing is granted.
                if (p == null || def == null) return;

                CarPowerUps.For(p)?.Grant(def);
                Hud.Announce(p, def);
                Plugin.Log.LogInfo($"{p.DisplayNameRaw} got {def.Name}.");
            }
            catch (Exception e) { Plugin.Log.LogError($"Applying {kind} failed: {e}"); }
        }

        // ---- power-up visuals for everyone else -----------------------------------------

        public static void SendFx(int playerIndex, byte fx)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            EnsureRegistered();

            using var w = new FastBufferWriter(16, Allocator.Temp);
            w.WriteValueSafe(playerIndex);
            w.WriteValueSafe(fx);
            if (nm.IsServer)
            {
                foreach (var id in nm.ConnectedClientsIds)
                    if (id != nm.LocalClientId)
                        nm.CustomMessagingManager.SendNamedMessage(FxMsg, id, w, NetworkDelivery.ReliableSequenced);
            }
            else nm.CustomMessagingManager.SendNamedMessage(FxMsg, NetworkManager.ServerClientId, w,
                NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Fields are read in the order SendFx writes them: int player, then byte fx.
        /// </summary>
        private static void OnFx(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int playerIndex);
            reader.ReadValueSafe(out byte fx);

            var nm = NetworkManager.Singleton;
            // The host forwards a client's effect to everyone except itself and the original
            // sender.
            if (nm != null && nm.IsServer)
                using (var w = new FastBufferWriter(16, Allocator.Temp))
                {
                    w.WriteValueSafe(playerIndex);
                    w.WriteValueSafe(fx);
                    foreach (var id in nm.ConnectedClientsIds)
                        if (id != nm.LocalClientId && id != sender)
                            nm.CustomMessagingManager.SendNamedMessage(FxMsg, id, w,
                                NetworkDelivery.ReliableSequenced);
                }

            var p = FindPlayer(playerIndex);
            if (p == null || p.IsOwner) return;        // we already saw our own pop locally
            CarPowerUps.For(p)?.RemoteFx(fx);
        }

        /// <summary>
        /// Linear search over the game's player list by networked index; entries without an index
        /// are skipped, the first match wins, and it returns null when there is no list or no
        /// match.
        /// </summary>
        public static PlayerData FindPlayer(int playerIndex)
        {
            var players = GameManager.Players;
            if (players == null) return null;
            foreach (var p in players)
                if (p != null && p.playerIndex != null && p.playerIndex.Value == playerIndex) return p;
            return null;
        }
    }

    /// <summary>
    /// Trap immunity. Checked on the owning client only.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerData), nameof(PlayerData.Die))]
    internal static class TrapDeathPatch
    {
        /// <summary>
        /// Returning false skips the game's Die. Deaths without an obstacle, and cars this machine
        /// doesn't own, always run the original.
        /// </summary>
        private static bool Prefix(PlayerData __instance, Obstacles.Obstacle obstacle)
        {
            // Only trap kills and only for our own car - every client runs this,
            // only the owner's vote matters.
            if (obstacle == null || __instance == null || !__instance.IsOwner) return true;
            // A car without a controller has no power-up state, so its death goes ahead.
            var c = __instance.controller != null ? CarPowerUps.Of(__instance.controller) : null;
            return c == null || !c.BlocksTrapDeath();
        }
    }

    /// <summary>
    /// Wrecking Ball plugs in to a hit we already have: the bumped car is told which car hit it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SphereCarController), "OnPlayerCollisionEnter")]
    internal static class BumpPatch
    {
        /// <summary>
        /// Runs after the game's own collision handling. __instance is the car that was hit, and
        /// other is the car that hit it.
        /// </summary>
        private static void Postfix(SphereCarController __instance, SphereCarController other,
            UnityEngine.Collision collision)
        {
            if (__instance == null || other == null || __instance.player == null) return;
            var attacker = CarPowerUps.Of(other);
            if (attacker == null) return;

            // With no contact points the normal falls back to zero.
            var normal = collision != null && collision.contactCount > 0
                ? collision.GetContact(0).normal : Vector3.zero;
            CarPowerUps.For(__instance.player)?.OnBumpedBy(attacker, normal);
        }
    }
}
