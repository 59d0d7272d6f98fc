/*
 * Jobs 2 to 4: the card in the deck with the trigger layer, Rarity Off, the forced draft, and the
 * lucky block that placing the card spawns on its carrier.
 */
using System;
using System.Linq;
using LanleVo.CardKit;
using LanleVo.LuckyBlocks;
using LuckyBlocks.Example;
using Obstacles;
using Obstacles.ObstacleAffixes;
using UnityEngine;
using Xunit;

namespace LuckyBlocks.Tests
{
    public class DeckTests
    {
        /// <summary>
        /// Checks that a normal start puts the card asset into the deck's allowed list, gives its
        /// pickup trigger the same layer the session uses for obstacles, and logs both facts.
        /// </summary>
        [Fact]
        public void DeckBuildAddsTheCardAndTakesTheBoostPadAppliersLayer()
        {
            string log = null;
            Session s = null;
            // The session is created inside LogOf so the returned text holds only the lines
            // written while this start ran, and the startup line can be matched in it.
            log = Host.LogOf(() => s = Host.Start());
            using (s)
            {
                Assert.Contains(LuckyCard.Card.Asset, s.Obstacles.allowedObstacleDescriptions);
                Assert.Equal(Session.ObstacleLayer, LuckyCard.TriggerLayer);
                Assert.Contains($"Lucky Block card in the deck; pickup trigger on layer {Session.ObstacleLayer}.", log);
            }
        }

        [Fact]
        public void RarityOffLeavesTheCardOut()
        {
            // Rarity is set to Off before Register is called again, because Register is what
            // applies the setting to the card.
            using (Host.Set(Plugin.Rarity, CardRarity.Off))
            {
                LuckyCard.Register();
                try
                {
                    string log = null;
                    Session s = null;
                    log = Host.LogOf(() => s = Host.Start());
                    using (s)
                    {
                        // With the card left out, the deck has no entry by that name and placing
                        // it returns null rather than an obstacle.
                        Assert.Null(s.Card("Lucky Block"));
                        Assert.Contains("Lucky Block card MISSING from the deck", log);
                        Assert.Null(s.Place("Lucky Block", Vector3.zero));
                    }
                }
                finally
                {
                    // The finally block sets Rare and registers again so that later tests, which
                    // share the one plugin load, get the card back; the using scope's own restore
                    // then runs after it.
                    Plugin.Rarity.Value = CardRarity.Rare;
                    LuckyCard.Register();
                }
            }
        }

        /// <summary>
        /// Draft forcing covers the placement slot and the paired modifier slot, but not a draw
        /// that offers modifiers only.
        /// </summary>
        [Fact]
        public void ForceInDraftPutsTheCardFirstAndClearsTheFirstModifierButNotInAModifierOnlyDraw()
        {
            using Session s = Host.Start();
            using (Host.Set(Plugin.ForceInDraft, true))
            {
                // Five draws are repeated because a forced result has to come up on every draw,
                // not just by chance.
                for (int i = 0; i < 5; i++)
                {
                    var draw = s.Obstacles.GetRandomObstaclesDescriptions(false, 3);
                    Assert.Same(LuckyCard.Card.Asset, draw.placement[0].Item2);
                    // The first placement pair holds the card's index in the allowed list
                    // alongside the asset, so the index is checked against that list.
                    Assert.Equal(Array.IndexOf(s.Obstacles.allowedObstacleDescriptions, LuckyCard.Card.Asset), draw.placement[0].Item1);
                    // The first modifier slot is emptied, (0, None), so the forced card comes with
                    // no modifier.
                    Assert.Equal((0, ObstacleAffixManager.None), draw.modifiers[0]);
                    var mods = s.Obstacles.GetRandomObstaclesDescriptions(true, 3);
                    // In a modifier-only draw (first argument true) the first modifier stays a
                    // real one.
                    Assert.NotSame(ObstacleAffixManager.None, mods.modifiers[0].Item2);
                }
            }
            // The query is lazy and only runs inside DoesNotContain, after the setting's scope has
            // already restored it; twenty unforced draws must all keep a real first modifier.
            var free = Enumerable.Range(0, 20).Select(_ => s.Obstacles.GetRandomObstaclesDescriptions(false, 3));
            Assert.DoesNotContain(free, d => d.modifiers[0].Item2 == ObstacleAffixManager.None);
        }

        [Fact]
        public void PlacingTheCardTurnsItsCarrierIntoALuckyBlock()
        {
            using Session s = Host.Start();
            // Placed at z 20, ahead of where the cars start.
            Obstacle o = s.Place("Lucky Block", new Vector3(0f, 0f, 20f));
            s.Frames(0.05f);
            Assert.NotNull(o.GetComponent<LuckyBlock>());
            // The carrier's own donut renderers are switched off so that only the lucky block
            // shows.
            Assert.All(o.transform.Find("DonutMesh").GetComponents<Renderer>(), r => Assert.False(r.enabled));
            Assert.False(o.GetComponentInChildren<ParticleSystem>(true).isPlaying);
            Collider carrier = o.transform.Find("DonutMesh").GetComponent<Collider>();
            // The carrier collider is turned back on here to show that the block switches it off
            // again on later frames, not only once.
            carrier.enabled = true;
            s.Frames(0.05f);
            Assert.False(carrier.enabled);

            Transform pivot = o.transform.Find("LuckyBlock/LuckyBlockPivot");
            foreach (string part in new[] { "Body", "Frame", "Bolts", "QuestionRim", "Question" })
                Assert.True(pivot.Find(part).GetComponent<MeshFilter>().sharedMesh.triangles.Length > 0, part);
            Assert.Equal(3, o.transform.Find("LuckyBlock/Sparkles").childCount);
            Transform trigger = o.transform.Find("LuckyBlock/LuckyBlockTrigger");
            // The pickup trigger has to be on the obstacle layer so that cars driving into it are
            // detected.
            Assert.Equal(Session.ObstacleLayer, trigger.gameObject.layer);
            Assert.True(trigger.GetComponent<BoxCollider>().isTrigger);

            Vector3 before = pivot.localPosition;
            s.Frames(0.2f);
            // Over 0.2 s the pivot's local position changes, which shows the block animates after
            // it is placed.
            Assert.NotEqual(before, pivot.localPosition);
        }
    }
}
