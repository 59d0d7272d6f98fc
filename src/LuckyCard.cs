/*
 * Registers the lucky block card with CardKit, using a vanilla carrier card whose spawn hook
 * attaches a LuckyBlock to each new obstacle. A postfix on ObstacleManager.Awake, ordered after
 * CardKit's own patch, resolves art and the trigger layer from the allowed deck for the live
 * manager only. A postfix on the draw writes this card into the first placement slot when
 * ForceInDraft is on.
 */
using System;
using Obstacles;
using LanleVo.CardKit;
using UnityEngine;

namespace LanleVo.LuckyBlocks {
	internal static class LuckyCard {
		private const string CardGuid = "6c0ba1e5-b10c-4f2a-9e3d-1ac4b10c0001";

		/// <summary>
		/// The vanilla card that carries the lucky block. Its meshes, particles and colliders are
		/// switched off (see LuckyBlock.Init); the block we spawn brings its own.
		/// </summary>
		private const string Carrier = "Donut";

		public static Card Card { get; private set; }

		public static void Register() {
			// Rarity is read from config once, at registration.
			Card = new Card {
				Guid = CardGuid,
				Name = "Lucky Block",
				Description = "A lucky block! Be the first to collect it and get a random power up.",
				Kind = CardKind.Trap,
				Rarity = Plugin.Rarity.Value,
				Carrier = Carrier,
				ThumbnailPng = CardKitApi.EmbeddedPng("LuckyBlockCard.png"),
				OnSpawn = OnSpawn,
			};
			CardKitApi.Register(Card);
		}

		private static void OnSpawn(Obstacle obstacle, CardContext ctx) {
			// Skips an obstacle that already has a block, so a repeated spawn callback adds no
			// second one.
			if (obstacle == null || obstacle.GetComponent<LuckyBlock>() != null) return;
			obstacle.gameObject.AddComponent<LuckyBlock>().Init(obstacle);
		}

		/// <summary>
		/// Called once the deck exists. Resolves what the art needs, picks the pickup trigger layer
		/// and dumps diagnostics.
		/// </summary>
		internal static void OnDeckBuilt(ObstacleManager manager) {
			// A null deck becomes empty so the steps below still run.
			ObstacleDescription[] deck = manager.allowedObstacleDescriptions ?? Array.Empty<ObstacleDescription>();
			Art.Resolve(deck);
			TriggerLayer = Art.TriggerLayer(deck);
			Diagnostics.DumpOnce(deck);
			Plugin.Log.LogInfo($"Lucky Block card {(Card.Asset != null ? "in the deck" : "MISSING from the deck")}; " +
			                   $"pickup trigger on layer {TriggerLayer}.");
		}

		/// <summary>
		/// Stays 0 until OnDeckBuilt runs, so triggers built earlier get layer 0.
		/// </summary>
		internal static int TriggerLayer;
	}

	/// <summary>
	/// Once the obstacle manager has woken up (after CardKit's own patch), finish the lucky block setup.
	/// </summary>
	[HarmonyLib.HarmonyPatch(typeof(ObstacleManager), "Awake")]
	internal static class DeckBuiltPatch {
		[HarmonyLib.HarmonyAfter("lanlevo.cardkit")]
		[HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Low)]
		private static void Postfix(ObstacleManager __instance) {
			// Ignores Awake on any manager that isn't the current instance.
			if (ObstacleManager.instance != __instance) return;
			try {
				LuckyCard.OnDeckBuilt(__instance);
			} catch (Exception e) {
				// The error is logged rather than thrown out of the Awake postfix.
				Plugin.Log.LogError($"Lucky Block setup failed: {e}");
			}
		}
	}

	/// <summary>
	/// Every time cards are drawn for placement, put ours in the first slot when the config forces it,
	/// and clear the first modifier.
	/// </summary>
	[HarmonyLib.HarmonyPatch(typeof(ObstacleManager), "GetRandomObstaclesDescriptions")]
	internal static class ForceInDraftPatch {
		private static void Postfix(bool modifierOnly,
			ref (ValueTuple<int, ObstacleDescription>[] placement, ValueTuple<int, Obstacles.ObstacleAffixes.ObstacleAffixDescription>[] modifiers) __result) {
			if (modifierOnly || !Plugin.ForceInDraft.Value) return;
			ObstacleDescription[] allowed = ObstacleManager.instance?.allowedObstacleDescriptions;
			ValueTuple<int, ObstacleDescription>[] placement = __result.placement;
			ObstacleDescription ours = LuckyCard.Card?.Asset;
			if (allowed == null || placement == null || placement.Length == 0 || ours == null) return;
			// Placement entries pair an index into the allowed list with the card; if the card
			// isn't in the deck, nothing is forced.
			int idx = Array.IndexOf(allowed, ours);
			if (idx < 0) return;
			placement[0] = (idx, ours);
			// The first modifier entry is overwritten with index 0 and the None affix.
			if (__result.modifiers != null && __result.modifiers.Length > 0)
				__result.modifiers[0] = (0, Obstacles.ObstacleAffixes.ObstacleAffixManager.None);
		}
	}
}
