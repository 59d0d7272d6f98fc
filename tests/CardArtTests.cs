/*
 * Jobs 11 and 12: F9 writes the card art, the stock thumbnails and the clip list and gives the level
 * its biome back; VerboseLog dumps the stock pieces and the first car once.
 */
using System.IO;
using System.Linq;
using BigGustave;
using Game;
using LanleVo.LuckyBlocks;
using LuckyBlocks.Example;
using Xunit;

namespace LuckyBlocks.Tests
{
    public class CardArtTests
    {
        private static string Dir => Path.Combine(Host.Root, "luckyblocks-card");

        private static void PressF9(Session s)
        {
            s.Press("F9");
            s.Frames(0.05f);
        }

        [Fact]
        public void F9WritesThePosesStockThumbnailsAndClipNamesThenRestoresTheBiome()
        {
            // The output folder is removed first, so files left by an earlier run cannot pass the
            // checks below.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            using Session s = Host.Start();
            s.Frames(0.05f);
            PressF9(s);
            // With the CardArtHotkey setting off, F9 must leave the folder uncreated.
            Assert.False(Directory.Exists(Dir));

            using (Host.Set(Plugin.CardArtHotkey, true))
            {
                string log = Host.LogOf(() => PressF9(s));
                Assert.Contains("Card art: wrote 4 poses", log);
                foreach (string pose in new[] { "a", "b", "c", "d" })
                    foreach ((string shade, byte v) in new[] { ("black", (byte)0), ("white", (byte)255) })
                    {
                        Png png = Png.Open(File.ReadAllBytes(Path.Combine(Dir, $"pose-{pose}-{shade}.png")));
                        Assert.Equal((1024, 1024), (png.Width, png.Height));
                        // Pixel (512, 300) of each pose must match the background exactly, black
                        // or white with full alpha, so every pose is written once on each
                        // background.
                        Assert.Equal(new Pixel(v, v, v, 255, false), png.GetPixel(512, 300));
                    }
                // Directory.GetFiles gives no set order, so the names are sorted before they are
                // compared.
                Assert.Equal(new[] { "stock-BoostPad.png", "stock-Bubble.png", "stock-Donut.png", "stock-Start.png" },
                    Directory.GetFiles(Dir, "stock-*").Select(Path.GetFileName).OrderBy(n => n).ToArray());
                Assert.Equal(new Pixel(51, 204, 255, 255, false), Png.Open(File.ReadAllBytes(Path.Combine(Dir, "stock-BoostPad.png"))).GetPixel(3, 3));
                string[] clips = File.ReadAllLines(Path.Combine(Dir, "audioclips.txt"));
                Assert.Contains("music_lobby\t95.00s", clips);
                // The clip list must already be in sorted order as written.
                Assert.Equal(clips.OrderBy(c => c).ToArray(), clips);
                // After the capture the lighting must hold the session's own biome object again.
                Assert.Same(s.Biome, s.Lighting.biome);

                // The thumbnail is replaced by text before the second press, so an unchanged text
                // shows that an existing stock thumbnail is not written again.
                File.WriteAllText(Path.Combine(Dir, "stock-Donut.png"), "kept");
                PressF9(s);
                Assert.Equal("kept", File.ReadAllText(Path.Combine(Dir, "stock-Donut.png")));
            }
        }

        [Fact]
        public void VerboseLogDumpsTheStockPiecesAndTheFirstCarOnce()
        {
            // Starting and disposing a session inside LogOf captures the whole startup log, which
            // with VerboseLog off has neither dump.
            string quiet = Host.LogOf(() => Host.Start().Dispose());
            Assert.DoesNotContain("Stock pieces:", quiet);
            Assert.DoesNotContain("Car:", quiet);

            using (Host.Set(Plugin.VerboseLog, true))
            {
                string log = Host.LogOf(() => Host.Start().Dispose());
                Assert.Contains("[Donut] prefab 'Donut'", log);
                Assert.Contains("DonutMesh L0 [MeshFilter, MeshRenderer<M_Toon [Game/ToonShading]", log);
                Assert.Contains("Applier L9 [CarModifierApplier, BoxCollider(trigger)]", log);
                Assert.Contains("Layers: 0=Default, 1=TransparentFX, 2=Ignore Raycast, 4=Water, 5=UI, 8=Player, 9=Obstacle", log);
                Assert.Contains("Car_Alice L8 [Rigidbody, SphereCollider, SphereCarController, PlayerNetworking]", log);
                Assert.Contains("Sphere layer 8 (Player)", log);

                // A later start with VerboseLog still on logs neither heading, so the dump happens
                // only the first time.
                string again = Host.LogOf(() => Host.Start().Dispose());
                Assert.DoesNotContain("Stock pieces:", again);
                Assert.DoesNotContain("Car:", again);
            }
        }
    }
}
