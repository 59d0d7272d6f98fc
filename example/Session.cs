/*
 * The host's part of a small session, as the game and BepInEx would set it up: loads the card kit
 * and the plugin through the loader, builds the level, the deck, the network session and the
 * players with their cars, and runs frames. It also prints what a renderer would show (the HUD
 * texts per pane), the cars' values and the messages that left this machine. It holds no plugin
 * logic: every result comes from the plugin's own code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Game;
using Game.Levels;
using LanleVo.CardKit;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using World;

namespace LuckyBlocks.Example
{
    /// <summary>
    /// Owns everything one session builds: each root GameObject made through Make, each placed
    /// obstacle, the network manager and the players. The static GameManager.Players and
    /// ObstacleManager.CurrentObstacles lists are cleared both in Start and in Dispose, so two
    /// sessions in a row do not see each other's entries.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// One layer number serves three places that must agree: the layer named Obstacle in
        /// BuildWorld, the mask 1 &lt;&lt; 9 = 512 given to the obstacle manager, and the layer of
        /// the BoostPad's applier.
        /// </summary>
        public const int ObstacleLayer = 9;

        /// <summary>
        /// Only root objects are recorded here; a child made with a parent goes when Dispose
        /// destroys its root.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public NetworkManager Network;
        public GameManager Game;
        public ObstacleManager Obstacles;
        public LevelLighting Lighting;
        public LevelEnvironmentBiome Biome;
        public readonly List<PlayerData> Players = new List<PlayerData>();
        public readonly List<Obstacle> Placed = new List<Obstacle>();

        /// <summary>Starts BepInEx with the card kit (unless left out) and the plugin.</summary>
        public static void LoadPlugins(string root, bool withCardKit = true)
        {
            var assemblies = new List<System.Reflection.Assembly> { typeof(LanleVo.LuckyBlocks.Plugin).Assembly };
            // With withCardKit the kit's assembly goes first in the list. Either way the loader
            // starts a plugin's declared dependencies before the plugin itself, and it refuses a
            // plugin whose hard dependency is absent from the list.
            if (withCardKit) assemblies.Insert(0, typeof(CardKitPlugin).Assembly);
            Chainloader.Load(root, assemblies.ToArray());
        }

        /// <summary>
        /// Builds the level and deck, starts the network as host (with client 1 connected) or as
        /// client 1, and adds two local split-screen players and one player of the other machine.
        /// </summary>
        public static Session Start(bool host = true, bool withCameras = true)
        {
            var s = new Session();
            // The world comes first because the deck built below looks up the shaders that
            // BuildWorld registers.
            s.BuildWorld();
            s.Network = s.Make("NetworkManager").AddComponent<NetworkManager>();
            if (host)
            {
                s.Network.StartHost();
                s.Network.ConnectClient(1);
            }
            else s.Network.StartClient(1);

            s.Game = s.Make("GameManager").AddComponent<GameManager>();
            GameManager.Players.Clear();
            ObstacleManager.CurrentObstacles.Clear();

            // The deck is set before the manager wakes, as for an object woken on activation.
            GameObject om = s.Make("ObstacleManager");
            om.SetActive(false);
            s.Obstacles = om.AddComponent<ObstacleManager>();
            s.Obstacles.allowedObstacleDescriptions = s.BuildDeck();
            s.Obstacles.allowedAffixDescriptions = new[] { Asset<ObstacleAffixDescription>("Slippery"), Asset<ObstacleAffixDescription>("Bouncy") };
            s.Obstacles.obstacleLayer = 1 << ObstacleLayer;
            om.SetActive(true);

            // Alice gets the left half of the screen and Bob the right; the remote player has no
            // camera. Bob starts 19 units behind Alice on the same line. Each car starts at y 0.5,
            // its sphere radius, so it rests on the ground at y 0.
            s.AddPlayer("Alice", 0, owned: true, new Vector3(0f, 0.5f, 5f), withCameras ? new Rect(0f, 0f, 0.5f, 1f) : (Rect?)null);
            s.AddPlayer("Bob", 1, owned: true, new Vector3(0f, 0.5f, -14f), withCameras ? new Rect(0.5f, 0f, 0.5f, 1f) : (Rect?)null);
            s.AddPlayer("Remote", 2, owned: false, new Vector3(12f, 0.5f, 0f), null);
            return s;
        }

        /// <summary>
        /// A new object becomes either a root recorded in _made or a child placed at its parent's
        /// origin, since SetParent with false keeps the new object's local values.
        /// </summary>
        private GameObject Make(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            else _made.Add(go);
            return go;
        }

        private static T Asset<T>(string name) where T : ScriptableObject
        {
            var a = ScriptableObject.CreateInstance<T>();
            a.name = name;
            return a;
        }

        private void BuildWorld()
        {
            // The cameras' pixel rectangles are measured in this 1920 by 1080 screen, so the left
            // pane spans x 0 to 960 pixels.
            Screen.SetResolution(1920, 1080, true);
            LayerMask.SetLayerName(8, "Player");
            LayerMask.SetLayerName(ObstacleLayer, "Obstacle");
            // Shaders, fonts and clips are registered only when the toon shader is not yet known,
            // so a second session in the same process reuses those of the first.
            if (Shader.Find("Game/ToonShading") == null)
            {
                Shader.Register("Game/ToonShading", "_Color", "_MainTex", "_EmissionColor", "_ShadowColor");
                Shader.Register("Game/Bubble", "_Color", "_FresnelPower");
                Shader.Register("TextMeshPro/Distance Field", "_FaceColor", "_OutlineColor", "_OutlineWidth", "_FaceDilate",
                    "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness");
                Shader tmp = Shader.Find("TextMeshPro/Distance Field");
                foreach (string font in new[] { "Signika-Bold SDF", "Comfortaa-Bold SDF", "LiberationSans SDF" })
                {
                    TMP_FontAsset f = Asset<TMP_FontAsset>(font);
                    f.material = new Material(tmp) { name = font + " Material" };
                    if (font.StartsWith("Liberation")) TMP_Settings.defaultFontAsset = f;
                }
                foreach (string clip in new[] { "card_hover_01", "card_hover_02", "card_hover_03", "sfx_checkpoint_pass", "music_lobby" })
                    AudioClip.Create(clip, clip.StartsWith("music") ? 44100 * 95 : 44100 / 4, 1, 44100, false);
            }

            Biome = Asset<LevelEnvironmentBiome>("Meadow");
            LevelManager level = Make("LevelManager").AddComponent<LevelManager>();
            level.levelDefinition = Asset<LevelDefinition>("Meadow Run");
            level.levelDefinition.CurrentBiome = Biome;
            Lighting = Make("LevelLighting").AddComponent<LevelLighting>();
            GameObject sun = Make("Sun", Lighting.transform);
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Lighting.mainLight = sun.AddComponent<Light>();
            Lighting.Refresh(Biome);
        }

        /// <summary>The stock pieces, built under an inactive holder as prefab assets are.</summary>
        private ObstacleDescription[] BuildDeck()
        {
            GameObject holder = Make("Prefabs");
            // The holder is inactive before any piece is made under it, so every prefab is
            // inactive in the hierarchy and none of its components wakes while the deck is built.
            // Because the holder is a root, Dispose also destroys it and the prefabs with it.
            holder.SetActive(false);
            var toon = new Material(Shader.Find("Game/ToonShading")) { name = "M_Toon" };
            var bubble = new Material(Shader.Find("Game/Bubble")) { name = "M_Bubble" };

            // Builds one card: a prefab child of the holder, dressed by the caller, wrapped in a
            // description that has the prefab's name. Its thumbnail is an 8 by 8 texture whose 64
            // pixels all get the one color.
            ObstacleDescription Piece(string name, ObstacleType type, Color thumb, Action<GameObject> dress)
            {
                GameObject prefab = Make(name, holder.transform);
                dress(prefab);
                ObstacleDescription d = Asset<ObstacleDescription>(name);
                d.prefab = prefab;
                d.type = type;
                d.thumbnail = new Texture2D(8, 8) { name = name + "_thumb" };
                d.thumbnail.SetPixels32(Enumerable.Repeat((Color32)thumb, 64).ToArray());
                return d;
            }

            // The deck holds four cards: Start, Donut, BoostPad and Bubble. None is named Lucky
            // Block, so Card finds that name only if the manager's deck holds such a card when it
            // is asked.
            return new[]
            {
                Piece("Start", ObstacleType.Start, Color.white, p => p.AddComponent<BoxCollider>().size = new Vector3(6f, 1f, 6f)),
                Piece("Donut", ObstacleType.Trap, new Color(1f, 0.6f, 0.7f), p =>
                {
                    GameObject mesh = Make("DonutMesh", p.transform);
                    mesh.AddComponent<MeshFilter>();
                    mesh.AddComponent<MeshRenderer>().sharedMaterial = toon;
                    mesh.AddComponent<SphereCollider>().radius = 1.5f;
                    Make("Crumbs", p.transform).AddComponent<ParticleSystem>();
                }),
                Piece("BoostPad", ObstacleType.Trap, new Color(0.2f, 0.8f, 1f), p =>
                {
                    p.AddComponent<MeshRenderer>().sharedMaterial = toon;
                    GameObject applier = Make("Applier", p.transform);
                    applier.layer = ObstacleLayer;
                    applier.AddComponent<CarModifierApplier>();
                    BoxCollider box = applier.AddComponent<BoxCollider>();
                    box.isTrigger = true;
                }),
                Piece("Bubble", ObstacleType.Trap, new Color(0.6f, 1f, 1f), p =>
                {
                    p.AddComponent<MeshRenderer>().sharedMaterial = bubble;
                    p.AddComponent<SphereCollider>();
                }),
            };
        }

        private void AddPlayer(string name, int index, bool owned, Vector3 at, Rect? pane)
        {
            PlayerData p = Make("Player_" + name).AddComponent<PlayerData>();
            p.type = owned ? PlayerData.PlayerType.Local : PlayerData.PlayerType.Remote;
            p.IsOwner = owned;
            p.playerIndex.Value = index;
            p.DisplayNameRaw = name;

            GameObject car = Make("Car_" + name);
            car.layer = 8;
            car.transform.position = at;
            var rb = car.AddComponent<Rigidbody>();
            SphereCollider sphere = car.AddComponent<SphereCollider>();
            // The radius of 0.5 matches the spawn height and the floor point that Frames derives:
            // a car at y 0.5 has its floor point at y 0.
            sphere.radius = 0.5f;
            SphereCarController c = car.AddComponent<SphereCarController>();
            c.sphereRigidbody = rb;
            c.sphereCollider = sphere;
            // PrintCars shows these stock values, so any later change appears there against 2
            // boosts, a jump height of 2 and 1 air jump.
            c.maxBoostCount = 2;
            c.CanBoost = true;
            c.jumpHeight = 2f;
            c.maxAirJumps = 1;
            c.rotationSpeed = 5f;
            c.OnGround = true;
            c.car = Make("Body", car.transform).transform;
            c.car.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "M_Car" };
            c.subCollidersHolder = Make("SubColliders", car.transform).transform;
            c.subCollidersHolder.gameObject.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.6f, 2f);
            if (pane.HasValue)
            {
                GameObject cam = Make("Camera", car.transform);
                cam.transform.localPosition = new Vector3(0f, 3f, -8f);
                cam.transform.localRotation = Quaternion.Euler(8f, 0f, 0f);
                c.PlayerCamera = cam.AddComponent<Camera>();
                c.PlayerCamera.rect = pane.Value;
            }
            PlayerNetworking pn = car.AddComponent<PlayerNetworking>();
            pn.IsOwner = owned;
            pn.playerInfos = p;
            pn.carController = c;
            // The player is added to both lists and its networking part is fully linked before
            // OnNetworkSpawn is called by hand.
            GameManager.Players.Add(p);
            Players.Add(p);
            pn.OnNetworkSpawn();
        }

        /// <summary>
        /// Returns the first deck entry whose name matches exactly, with case counting. Null
        /// entries are skipped, a duplicate name yields the earlier card, and a name not in the
        /// deck gives null.
        /// </summary>
        public ObstacleDescription Card(string name) => Obstacles.allowedObstacleDescriptions.FirstOrDefault(d => d != null && d.name == name);

        /// <summary>A player places a card from the deck; null when the deck lacks it.</summary>
        public Obstacle Place(string name, Vector3 at)
        {
            ObstacleDescription d = Card(name);
            if (d == null) return null;
            Obstacle o = Obstacles.Place(d, at, Quaternion.identity);
            Placed.Add(o);
            return o;
        }

        public void SetState(GameManager.GameState state) => Game.networkVariables.state.Value = state;

        public void Frames(float seconds, Action each = null)
        {
            // Frames run at a fixed step of 1/60 second. The 1e-4 margin absorbs float error in
            // the running sum, so Frames(0.1f) runs 6 frames rather than a possible 7th.
            for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f)
            {
                // The ground is flat at y 0: each car's floor point stays under it.
                foreach (PlayerData p in Players)
                    p.controller.FloorPos = p.controller.sphereRigidbody.position - new Vector3(0f, p.controller.sphereCollider.radius, 0f);
                EngineHost.Step(1f / 60f);
                // The callback runs after each step, so it sees the positions that step has just
                // produced.
                each?.Invoke();
            }
        }

        /// <summary>
        /// Only F8 and F9 are known, in any letter case; other strings are ignored, and no keys
        /// means no press. A keyboard is created when none exists.
        /// </summary>
        public void Press(params string[] keys)
        {
            if (Keyboard.current == null) Keyboard.current = new Keyboard();
            foreach (string k in keys)
                if (k.Equals("F8", StringComparison.OrdinalIgnoreCase)) Keyboard.current.f8Key.Press();
                else if (k.Equals("F9", StringComparison.OrdinalIgnoreCase)) Keyboard.current.f9Key.Press();
        }

        public static SphereCarController Car(PlayerData p) => p.controller;

        public void PrintCars(string when)
        {
            Console.WriteLine($"-- Cars ({when}) --");
            foreach (PlayerData p in Players)
            {
                SphereCarController c = p.controller;
                string mods = string.Join(", ", c.modifiers.Select(m => m.modifier.id));
                Console.WriteLine($"  {p.DisplayNameRaw}: pos {c.sphereRigidbody.position} vel {c.sphereRigidbody.velocity} " +
                                  $"maxBoostCount {c.maxBoostCount} jumpHeight {c.jumpHeight} maxAirJumps {c.maxAirJumps} " +
                                  $"modifiers [{mods}] isDead {p.isDead.Value}");
            }
        }

        public void PrintOutbox()
        {
            Console.WriteLine("-- Messages sent to other machines --");
            foreach (OutgoingMessage m in Network.CustomMessagingManager.Outbox)
                Console.WriteLine($"  {m.Name} -> client {m.Target} ({m.Bytes.Length} bytes)");
        }

        /// <summary>The renderer's part: every visible HUD text with the pane it falls in.</summary>
        public List<(string Pane, string Text)> HudTexts(string when = null)
        {
            var shown = new List<(string, string)>();
            // Only the local players' active cameras count, so at most two panes can be matched.
            Camera[] cams = Players.Select(p => p.controller?.PlayerCamera).Where(c => c != null && c.isActiveAndEnabled).ToArray();
            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                // A text counts as hidden when it is inactive, empty, or squashed to an x scale
                // under 0.01.
                if (!t.isActiveAndEnabled || string.IsNullOrEmpty(t.text) || Mathf.Abs(t.transform.lossyScale.x) < 0.01f) continue;
                float alpha = t.color.a;
                // The visible alpha is the text's own alpha times every CanvasGroup alpha on it
                // and its parents. For example, 1 × 0.5 × 0.08 = 0.04, which falls under the 0.05
                // cutoff and counts as not shown.
                for (Transform a = t.transform; a != null; a = a.parent)
                    if (a.GetComponent<CanvasGroup>() is CanvasGroup g && g != null) alpha *= g.alpha;
                if (alpha < 0.05f) continue;
                Vector3 at = t.transform.position;
                // World x and y are read as screen pixels and tested against each pane's pixel
                // rectangle. At 1920 wide, a text at x 1200 lies in Bob's pane, which runs from
                // 960 to 1920.
                Camera cam = cams.FirstOrDefault(c => c.pixelRect.Contains(new Vector2(at.x, at.y)));
                // A pane that starts left of a quarter of the screen is called left, and any other
                // pane right; text in no pane is reported as screen.
                string pane = cam == null ? "screen" : cam.rect.x < 0.25f ? "left" : "right";
                shown.Add((pane, t.text));
            }
            if (when != null)
            {
                Console.WriteLine($"-- Screen ({when}) --");
                foreach ((string pane, string text) in shown) Console.WriteLine($"  [{pane}] {text}");
            }
            return shown;
        }

        /// <summary>The session ends: the round goes back to the lobby and everything built is destroyed.</summary>
        public void Dispose()
        {
            // The round goes back to the lobby and one frame runs while everything still exists,
            // so anything that reacts to that change does so before teardown.
            SetState(GameManager.GameState.Lobby);
            EngineHost.Step();
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            foreach (Obstacle o in Placed) UnityEngine.Object.Destroy(o.gameObject);
            Network.Shutdown();
            GameManager.Players.Clear();
            ObstacleManager.CurrentObstacles.Clear();
            // A last frame runs after teardown so the destroys and the shutdown take effect before
            // any next session.
            EngineHost.Step();
        }
    }
}
