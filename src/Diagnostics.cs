/*
 * Writes one-time verbose log dumps of chosen stock obstacle catalog entries and of the first
 * spawned car. The dumps show prefab hierarchies, components, materials and layers, so they can be
 * compared with what the lucky block code expects. DumpOnce takes the catalog from its caller,
 * while DumpCar is driven by a Harmony postfix on player network spawn. Both share the recursive
 * Hierarchy printer, and each runs at most once per process, only while VerboseLog is on.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using Obstacles;
using Player;
using UnityEngine;
using Game;

namespace LanleVo.LuckyBlocks
{
    // Read-only dump of the stock obstacle prefabs so the art and obstacle replication work
    // can be checked against real assets instead of assumptions.
    internal static class Diagnostics
    {
        /// <summary>
        /// Each flag latches only after the VerboseLog check passes, so turning logging on later
        /// still produces one dump, and no dump ever repeats.
        /// </summary>
        static bool _dumped, _carDumped;

        public static void DumpOnce(ObstacleDescription[] catalog)
        {
            if (_dumped || !Plugin.VerboseLog.Value) return;
            _dumped = true;

            var sb = new StringBuilder("Stock pieces:\n");
            foreach (var name in new[] { "Donut", "BoostPad", "Bubble", "ShrinkRay", "Laser" })
            {
                var d = catalog.FirstOrDefault(x => x != null && x.name == name);
                // Names missing from the catalog, or entries without a prefab, are skipped without
                // a log line.
                if (d == null || d.prefab == null) continue;
                sb.AppendLine($"[{name}] prefab '{d.prefab.name}' scale {d.prefab.transform.localScale} " +
                              $"thumb {(d.thumbnail != null ? $"{d.thumbnail.width}x{d.thumbnail.height}" : "none")} " +
                              $"move {d.movementType} rot {d.rotationType}");
                Hierarchy(sb, d.prefab.transform, 1, 5);
            }

            // Lists only the named layers among Unity's 32, as index=name pairs.
            var layers = Enumerable.Range(0, 32).Select(i => (i, LayerMask.LayerToName(i))).Where(x => !string.IsNullOrEmpty(x.Item2));
            sb.AppendLine("Layers: " + string.Join(", ", layers.Select(x => $"{x.Item1}={x.Item2}")));
            // Prints an empty mask when there is no ObstacleManager instance.
            sb.AppendLine($"obstacleLayer mask {ObstacleManager.instance?.obstacleLayer.value}");

            Plugin.Log.LogInfo(sb.ToString());
        }

        public static void DumpCar(SphereCarController car)
        {
            if (_carDumped || !Plugin.VerboseLog.Value || car == null) return;
            _carDumped = true;
            var sb = new StringBuilder("Car:\n");
            Hierarchy(sb, car.transform, 1, 4);
            // -1 when the car has no sphere collider.
            var sphereLayer = car.sphereCollider != null ? car.sphereCollider.gameObject.layer : -1;
            sb.AppendLine($"Sphere layer {sphereLayer} ({LayerMask.LayerToName(sphereLayer)}), " +
                          $"excludeLayers {car.sphereCollider?.excludeLayers.value}; " +
                          $"lucky trigger layer {LuckyCard.TriggerLayer} ({LayerMask.LayerToName(LuckyCard.TriggerLayer)})");
            Plugin.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Depth-first walk that prints one line per transform, indented two spaces per level, with
        /// its layer and every non-Transform component. Colliders are marked (trigger) when they
        /// are triggers, and renderers list their shared materials through Art.Describe. Anything
        /// deeper than maxDepth is cut off.
        /// </summary>
        static void Hierarchy(StringBuilder sb, Transform t, int depth, int maxDepth = 5)
        {
            if (depth > maxDepth) return;
            var comps = t.GetComponents<Component>().Where(c => c != null && !(c is Transform)).Select(c =>
                c is Collider col ? c.GetType().Name + (col.isTrigger ? "(trigger)" : "")
                : c is Renderer r ? c.GetType().Name + "<" + string.Join("; ", r.sharedMaterials.Select(Art.Describe)) + ">"
                : c.GetType().Name);
            sb.AppendLine($"{new string(' ', depth * 2)}{t.name} L{t.gameObject.layer} [{string.Join(", ", comps)}]");
            foreach (Transform c in t) Hierarchy(sb, c, depth + 1, maxDepth);
        }
    }

    // Cars are dumped once their networking component spawns.
    [HarmonyPatch(typeof(PlayerNetworking), "OnNetworkSpawn")]
    internal static class CarSpawnPatch
    {
        static void Postfix(PlayerNetworking __instance)
        {
            // A failing dump is logged as a warning, so the exception does not propagate out of
            // the spawn postfix.
            try { Diagnostics.DumpCar(__instance.carController); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Car dump failed: {ex.Message}"); }
        }
    }
}
