/*
 * Job 9: the HUD per local player's pane: the roulette banner and its sounds, the rows of what the
 * car carries, the prize name over other players' cars, and views that follow cameras and players.
 */
using System.Collections.Generic;
using System.Linq;
using Game;
using LanleVo.LuckyBlocks;
using LuckyBlocks.Example;
using Sounds.SplitScreenAudio;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LuckyBlocks.Tests
{
    /// <summary>
    /// HUD text and drawing are read back per split-screen pane while power-ups are granted, which
    /// covers the banner, the timer rows, the labels over cars and how views are created and
    /// removed.
    /// </summary>
    public class HudTests
    {
        private static Session Racing()
        {
            // Cameras are kept on here because the panes follow them.
            Session s = Host.Start();
            s.SetState(GameManager.GameState.Racing);
            s.Frames(0.05f);
            return s;
        }

        /// <summary>
        /// The left pane belongs to player 0 and the right pane to player 1.
        /// </summary>
        private static List<string> Pane(Session s, string pane)
            => s.HudTexts().Where(x => x.Pane == pane).Select(x => x.Text).ToList();

        /// <summary>Where the row's time bar ends, from the plate's filled vertices in the power-up's colour.</summary>
        private static float BarEnd(Color colour)
        {
            // Single makes the test fail if more than one active plate exists, so the bar being
            // read is the only one shown.
            Shape plate = Resources.FindObjectsOfTypeAll<Shape>().Single(p => p.name == "Plate" && p.isActiveAndEnabled);
            var stream = new List<UIVertex>();
            plate.populated.GetUIVertexStream(stream);
            // The colour is converted to bytes so vertex colours can be compared exactly; only
            // fully opaque vertices count as the filled part of the bar.
            Color32 c = colour;
            return stream.Where(v => v.color.r == c.r && v.color.g == c.g && v.color.b == c.b && v.color.a == 255).Max(v => v.position.x);
        }

        [Fact]
        public void APickupRollsTheBannerThenShowsThePrizeAndARowWithItsTimeLeft()
        {
            using Session s = Racing();
            EffectTests.Grant(s.Players[0], PowerUpKind.SpringLoaded);
            // At 0.3 s the banner is still rolling and the pane holds exactly two texts, one of
            // them "YOU GOT".
            s.Frames(0.3f);
            List<string> rolling = Pane(s, "left");
            Assert.Contains("YOU GOT", rolling);
            Assert.Equal(2, rolling.Count);

            s.Frames(0.7f);
            List<string> prize = Pane(s, "left");
            // Once the roll settles the name appears twice, on the banner and on the timer row.
            Assert.Equal(2, prize.Count(t => t == "SPRING LOADED"));
            Assert.Contains("Triple-height jumps and two extra air jumps.", prize);
            // The row's time is the one text that starts with a digit; it is parsed with the
            // invariant culture to match how it is formatted.
            float left = float.Parse(prize.Single(t => char.IsDigit(t[0])), System.Globalization.CultureInfo.InvariantCulture);
            // Spring Loaded runs 10 s at the default scale, and 1 s has passed, so about 9 remain.
            Assert.InRange(left, 8.9f, 9.1f);
            Color colour = PowerUps.Get(PowerUpKind.SpringLoaded).Color;
            float bar = BarEnd(colour);

            s.Frames(2f);
            Assert.Contains((left - 2f).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), Pane(s, "left"));
            // Two seconds on, the text shows one decimal lower by 2 and the bar's right end has
            // moved left by more than 60 units.
            Assert.True(BarEnd(colour) < bar - 60f);
        }

        [Fact]
        public void WithShowHudOffNoRowShows()
        {
            using Session s = Racing();
            using (Host.Set(Plugin.ShowHud, false))
            {
                EffectTests.Grant(s.Players[0], PowerUpKind.SpringLoaded);
                s.Frames(1f);
                List<string> prize = Pane(s, "left");
                // With ShowHud off the banner still shows the name once, but there is no timer row
                // and so no text starting with a digit.
                Assert.Equal(1, prize.Count(t => t == "SPRING LOADED"));
                Assert.DoesNotContain(prize, t => char.IsDigit(t[0]));
            }
        }

        [Fact]
        public void TheOtherPaneShowsThePrizeOverTheCarForTwoAndAHalfSeconds()
        {
            using Session s = Racing();
            // Player 0's car is moved to z 20, in front of the other pane's camera, so the label
            // can be seen there.
            s.Players[0].controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 20f);
            EffectTests.Grant(s.Players[0], PowerUpKind.Titan);
            s.Frames(0.5f);
            Assert.Contains("TITAN", Pane(s, "right"));
            // By 2.5 s the label is gone.
            s.Frames(2f);
            Assert.DoesNotContain("TITAN", Pane(s, "right"));
        }

        [Fact]
        public void APlayerWithoutALiveCameraGetsNoViewAndAGonePlayersViewGoes()
        {
            using Session s = Racing();
            int Views() => Resources.FindObjectsOfTypeAll<RectTransform>().Count(r => r.name == "View");
            int before = Views();
            // With player 1's camera off there is nothing to follow, so no view is made and the
            // right pane stays empty.
            s.Players[1].controller.PlayerCamera.enabled = false;
            s.Players[0].controller.sphereRigidbody.position = new Vector3(0f, 0.5f, 20f);
            EffectTests.Grant(s.Players[0], PowerUpKind.Titan);
            s.Frames(0.5f);
            Assert.Empty(Pane(s, "right"));
            Assert.Equal(before, Views());

            // Destroying the player removes its view on the next frames.
            Object.Destroy(s.Players[1]);
            s.Frames(0.05f);
            Assert.Equal(before - 1, Views());
        }

        [Fact]
        public void TheRoulettePlaysTicksAndTheSlamThroughTheSplitScreenAudio()
        {
            using Session s = Racing();
            SplitScreenAudioManager.Played.Clear();
            EffectTests.Grant(s.Players[0], PowerUpKind.Afterburner);
            s.Frames(1f);
            List<string> played = SplitScreenAudioManager.Played.Select(c => c.name).ToList();
            // The roulette plays at least four tick sounds, and the last sound played is the slam.
            Assert.True(played.Count(n => n.StartsWith("card_hover_0")) >= 4);
            Assert.Equal("sfx_checkpoint_pass", played.Last());
        }
    }
}
