/*
 * The start: `dotnet run --project example [-- F8] [-- F9]`. Takes ./BepInEx as the BepInEx root,
 * loads the card kit and the plugin through the loader, then plays one short host session: the deck
 * is built and a hand drawn, the lucky card placed, two local cars drive through the block, one bumps
 * the other, a trap hits player 1, and the round ends. Keys named on the command line are pressed
 * during the race. Prints the hand, the block's motion, the HUD per pane, the cars and the outbox.
 */
using System;
using System.IO;
using System.Linq;
using Game;
using Obstacles;
using UnityEngine;

namespace LuckyBlocks.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Session.LoadPlugins(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
            using Session s = Session.Start();
            s.Frames(0.1f);

            var hand = s.Obstacles.GetRandomObstaclesDescriptions(false, 3);
            Console.WriteLine("Hand: " + string.Join(", ", hand.placement.Select(p => $"{p.Item2.name} (#{p.Item1})"))
                + "; modifiers: " + string.Join(", ", hand.modifiers.Select(m => m.Item2.name)));

            s.SetState(GameManager.GameState.Placing);
            s.Place("Start", Vector3.zero);
            Obstacle trap = s.Place("BoostPad", new Vector3(-8f, 0f, 40f));
            Obstacle block = s.Place("Lucky Block", new Vector3(0f, 0f, 20f));
            Console.WriteLine(block != null ? $"Placed the Lucky Block card (#{block.NetworkObjectId})." : "The deck has no Lucky Block card.");
            s.Frames(0.2f);
            Transform pivot = block != null ? block.transform.Find("LuckyBlock/LuckyBlockPivot") : null;
            if (pivot != null)
            {
                Vector3 a = pivot.position;
                s.Frames(0.1f);
                Console.WriteLine($"Block pivot {a} -> {pivot.position}, rotation {pivot.rotation}");
            }

            s.SetState(GameManager.GameState.Racing);
            var alice = s.Players[0].controller;
            var bob = s.Players[1].controller;
            alice.sphereRigidbody.velocity = new Vector3(0f, 0f, 10f);
            s.Press(args);

            float t = 0f;
            bool aliceStopped = false, bobSent = false, trapped = false;
            void Race()
            {
                t += 1f / 60f;
                if (!aliceStopped && alice.sphereRigidbody.position.z >= 30f)
                {
                    aliceStopped = true;
                    alice.sphereRigidbody.velocity = Vector3.zero;
                }
                if (!bobSent && t >= 6f)
                {
                    bobSent = true;
                    bob.sphereRigidbody.velocity = new Vector3(0f, 0f, 10f);
                }
                if (!trapped && t >= 3.3f)
                {
                    trapped = true;
                    Console.WriteLine($"A trap hits {s.Players[0].DisplayNameRaw}.");
                    s.Players[0].Die(trap);
                }
                if (pivot != null && Math.Abs(t - 1.2f) < 0.008f) Console.WriteLine($"Block shown before pickup: {pivot.gameObject.activeInHierarchy}");
                if (pivot != null && Math.Abs(t - 2.0f) < 0.008f) Console.WriteLine($"Block shown after pickup: {pivot.gameObject.activeInHierarchy}");
                if (pivot != null && Math.Abs(t - 5.6f) < 0.008f) Console.WriteLine($"Block shown after RespawnSeconds: {pivot.gameObject.activeInHierarchy}");
                if (Math.Abs(t - 1.4f) < 0.008f || Math.Abs(t - 1.6f) < 0.008f || Math.Abs(t - 1.8f) < 0.008f) s.HudTexts("banner rolling");
                if (Math.Abs(t - 2.4f) < 0.008f)
                {
                    s.HudTexts("prize shown");
                    s.PrintCars("after player 1's pickup");
                }
                if (Math.Abs(t - 4.5f) < 0.008f) s.HudTexts("power-up running");
            }

            s.Frames(10.5f, Race);
            s.PrintCars("after player 2's pickup and bump");
            s.Frames(4.5f, Race);
            s.SetState(GameManager.GameState.Lobby);
            s.Frames(0.5f);
            s.HudTexts("after the round");
            s.PrintCars("end of the round");
            s.PrintOutbox();
        }
    }
}
