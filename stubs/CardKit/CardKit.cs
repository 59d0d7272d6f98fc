/*
 * Stand-in for the card-kit plugin (id lanlevo.cardkit), which other plugins register custom cards
 * with. Register keeps a card; EmbeddedPng reads a PNG from the calling assembly's resources. Its
 * own Harmony postfix on ObstacleManager.Awake adds each card whose rarity is not Off to the deck
 * as a copy of its carrier's description with the PNG as thumbnail, and sets Card.Asset; a placed
 * obstacle whose description is a card's asset gets that card's OnSpawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.Mono;
using HarmonyLib;
using Obstacles;
using UnityEngine;

namespace LanleVo.CardKit
{
    public enum CardKind
    {
        Trap,
    }

    public enum CardRarity
    {
        Off,
        Rare,
    }

    /// <summary>What the kit hands a card's spawn hook besides the obstacle.</summary>
    public sealed class CardContext
    {
    }

    public sealed class Card
    {
        public string Guid;
        public string Name;
        public string Description;
        public CardKind Kind;
        public CardRarity Rarity;
        /// <summary>The name of the stock card whose description the card copies.</summary>
        public string Carrier;
        public byte[] ThumbnailPng;
        public Action<Obstacle, CardContext> OnSpawn;

        /// <summary>The card's description in the live deck; null until the deck is built.</summary>
        public ObstacleDescription Asset { get; internal set; }
    }

    public static class CardKitApi
    {
        internal static readonly List<Card> Cards = new List<Card>();

        public static void Register(Card card)
        {
            Cards.RemoveAll(c => c.Guid == card.Guid);
            Cards.Add(card);
            CardKitPlugin.Log?.LogInfo($"Registered card '{card.Name}'.");
        }

        /// <summary>Reads the calling assembly's embedded resource whose name ends with the file name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] EmbeddedPng(string fileName)
        {
            Assembly asm = Assembly.GetCallingAssembly();
            string name = asm.GetManifestResourceNames().FirstOrDefault(n => n == fileName || n.EndsWith("." + fileName));
            if (name == null) return null;
            using Stream s = asm.GetManifestResourceStream(name);
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    [BepInPlugin("lanlevo.cardkit", "CardKit", "1.0.0")]
    public sealed class CardKitPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("lanlevo.cardkit").PatchAll(typeof(CardKitPlugin).Assembly);
            Log.LogInfo("CardKit ready.");
        }
    }

    [HarmonyPatch(typeof(ObstacleManager), "Awake")]
    internal static class DeckPatch
    {
        private static void Postfix(ObstacleManager __instance)
        {
            var deck = new List<ObstacleDescription>(__instance.allowedObstacleDescriptions ?? new ObstacleDescription[0]);
            foreach (Card card in CardKitApi.Cards)
            {
                card.Asset = null;
                if (card.Rarity == CardRarity.Off) continue;
                ObstacleDescription carrier = deck.FirstOrDefault(d => d != null && d.name == card.Carrier);
                if (carrier == null)
                {
                    CardKitPlugin.Log.LogWarning($"Card '{card.Name}': carrier '{card.Carrier}' is not in the deck.");
                    continue;
                }
                ObstacleDescription asset = UnityEngine.Object.Instantiate(carrier);
                asset.name = card.Name;
                if (card.ThumbnailPng != null)
                {
                    var thumb = new Texture2D(2, 2) { name = card.Name };
                    if (ImageConversion.LoadImage(thumb, card.ThumbnailPng)) asset.thumbnail = thumb;
                }
                deck.Add(asset);
                card.Asset = asset;
            }
            __instance.allowedObstacleDescriptions = deck.ToArray();
        }
    }

    [HarmonyPatch(typeof(Obstacle), nameof(Obstacle.OnNetworkSpawn))]
    internal static class SpawnPatch
    {
        private static void Postfix(Obstacle __instance)
        {
            Card card = CardKitApi.Cards.FirstOrDefault(c => c.Asset != null && c.Asset == __instance.description);
            card?.OnSpawn?.Invoke(__instance, new CardContext());
        }
    }
}
