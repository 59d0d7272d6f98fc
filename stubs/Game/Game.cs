/*
 * Stand-in for the game's own assembly: plain fields and lists that the host's part fills in.
 * GameManager holds the networked round state and the players; PlayerData, PlayerNetworking and
 * SphereCarController are a player and its car (modifiers kept until their applier unregisters
 * them, a car-to-car collision reaching OnPlayerCollisionEnter, Die marking the player dead);
 * ObstacleManager holds the deck, draws placements and modifiers at random and places a card as a
 * copy of its prefab; levels, lighting, gravity and split-screen audio keep what they are given.
 * The methods the plugin patches are kept out of line so Harmony can patch them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace Game
{
    public sealed class GameNetworkVariables
    {
        public NetworkVariable<GameManager.GameState> state = new NetworkVariable<GameManager.GameState>();
    }

    public class GameManager : NetworkBehaviour
    {
        public enum GameState
        {
            Lobby,
            Placing,
            Racing,
        }

        public static GameManager instance;
        public static List<PlayerData> Players = new List<PlayerData>();

        public GameNetworkVariables networkVariables = new GameNetworkVariables();

        private void Awake()
        {
            instance = this;
        }
    }
}

namespace Game.Levels
{
    public class LevelEnvironmentBiome : ScriptableObject
    {
    }

    public class LevelDefinition : ScriptableObject
    {
        public LevelEnvironmentBiome CurrentBiome;
    }

    public class LevelManager : MonoBehaviour
    {
        public static LevelManager instance;
        public LevelDefinition levelDefinition;

        private void Awake()
        {
            instance = this;
        }
    }
}

namespace World
{
    public class LevelLighting : MonoBehaviour
    {
        public Light mainLight;

        /// <summary>The biome the lighting was last refreshed with.</summary>
        public Game.Levels.LevelEnvironmentBiome biome { get; private set; }

        public void Refresh(Game.Levels.LevelEnvironmentBiome biome)
        {
            this.biome = biome;
        }
    }

    public static class GravityShapesManager
    {
        public static Vector3 GetGravityAtPoint(Vector3 point) => Physics.gravity;
    }
}

namespace Sounds.SplitScreenAudio
{
    public static class SplitScreenAudioManager
    {
        /// <summary>Every clip played, in order.</summary>
        public static readonly List<AudioClip> Played = new List<AudioClip>();

        public static void PlayStaticClip(AudioClip clip, float volume, float pitch, float delay)
        {
            Played.Add(clip);
            Console.WriteLine($"[Audio] {clip.name} (volume {volume:0.00}, pitch {pitch:0.00})");
        }
    }
}

namespace Player
{
    public class PlayerData : NetworkBehaviour
    {
        public enum PlayerType
        {
            Local,
            Remote,
        }

        public PlayerType type;
        public SphereCarController controller;
        public NetworkVariable<int> playerIndex = new NetworkVariable<int>();
        public NetworkVariable<bool> isDead = new NetworkVariable<bool>();
        public NetworkVariable<bool> finishedRace = new NetworkVariable<bool>();

        public string DisplayNameRaw { get; set; } = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Obstacle obstacle)
        {
            isDead.Value = true;
        }
    }

    public class PlayerNetworking : NetworkBehaviour
    {
        public PlayerData playerInfos;
        public SphereCarController carController;

        /// <summary>Links the player and its car once the car is spawned on the network.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkSpawn()
        {
            if (playerInfos != null) playerInfos.controller = carController;
            if (carController != null) carController.player = playerInfos;
        }
    }

    public class CarModifierApplier : MonoBehaviour
    {
    }

    public class CarModifier : ScriptableObject
    {
        public enum ModifierValueType
        {
            Additive,
            Multiply,
        }

        public sealed class ModifierValue<T>
        {
            public ModifierValueType type;
            public AnimationCurve curve;
            public T value;

            public ModifierValue(ModifierValueType type, AnimationCurve curve, T value)
            {
                this.type = type;
                this.curve = curve;
                this.value = value;
            }
        }

        public string id;
        public float durationSeconds;
        public bool isUniquePerApplier;
        public int priority;
        public ModifierValue<Vector3> scale;
        public ModifierValue<float> speedToAdd;
        public ModifierValue<float> rotationSpeed;

        /// <summary>Puts this modifier on the car; a unique one is refused if its applier already has it there.</summary>
        public bool Register(SphereCarController car, object applier)
        {
            if (car == null) return false;
            if (isUniquePerApplier && car.modifiers.Any(m => m.applier == applier && m.modifier.id == id)) return false;
            car.modifiers.Add((this, applier));
            return true;
        }
    }

    public class SphereCarController : MonoBehaviour
    {
        public PlayerData player;
        public Transform car;
        public Rigidbody sphereRigidbody;
        public SphereCollider sphereCollider;
        public Transform subCollidersHolder;
        public Camera PlayerCamera;

        public int maxBoostCount;
        public bool CanBoost;
        public int boostPhase;
        public float jumpHeight;
        public int maxAirJumps;
        public float rotationSpeed;
        public bool OnGround;
        public Vector3 FloorPos;
        public Vector3 FloorNormal = Vector3.up;

        /// <summary>Modifiers on the car with the applier that registered each.</summary>
        public readonly List<(CarModifier modifier, object applier)> modifiers = new List<(CarModifier, object)>();

        public void UnregisterModifiers(object applier) => modifiers.RemoveAll(m => m.applier == applier);

        private void OnCollisionEnter(Collision collision)
        {
            SphereCarController other = collision.collider.GetComponentInParent<SphereCarController>();
            if (other != null && other != this) OnPlayerCollisionEnter(other, collision);
        }

        /// <summary>The game's own bump handling; the stand-in game adds nothing to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPlayerCollisionEnter(SphereCarController other, Collision collision)
        {
        }
    }
}

namespace Obstacles.ObstacleAffixes
{
    public class ObstacleAffixDescription : ScriptableObject
    {
    }

    public static class ObstacleAffixManager
    {
        public static readonly ObstacleAffixDescription None = CreateNone();

        private static ObstacleAffixDescription CreateNone()
        {
            var none = ScriptableObject.CreateInstance<ObstacleAffixDescription>();
            none.name = "None";
            return none;
        }
    }
}

namespace Obstacles
{
    public enum ObstacleType
    {
        Start,
        Trap,
    }

    public enum MovementType
    {
        Static,
        Moving,
    }

    public enum RotationType
    {
        Fixed,
        Free,
    }

    public class ObstacleDescription : ScriptableObject
    {
        public GameObject prefab;
        public Texture2D thumbnail;
        public ObstacleType type = ObstacleType.Trap;
        public MovementType movementType;
        public RotationType rotationType;
    }

    public class Obstacle : NetworkBehaviour
    {
        public enum ObstacleState
        {
            Held,
            Placed,
        }

        public ObstacleDescription description;
        public ObstacleState state;

        /// <summary>A spawned obstacle joins the manager's list of current obstacles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnNetworkSpawn()
        {
            if (!ObstacleManager.CurrentObstacles.Contains(this)) ObstacleManager.CurrentObstacles.Add(this);
        }
    }

    public class ObstacleManager : NetworkBehaviour
    {
        private static ulong _nextNetworkId = 100;

        public static ObstacleManager instance;
        public static List<Obstacle> CurrentObstacles = new List<Obstacle>();

        public ObstacleDescription[] allowedObstacleDescriptions;
        public ObstacleAffixDescription[] allowedAffixDescriptions = new ObstacleAffixDescription[0];
        public LayerMask obstacleLayer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// A random draw of count placements (index into the deck, description; never a Start piece)
        /// and count modifiers; a modifier-only draw has no placements.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public (ValueTuple<int, ObstacleDescription>[] placement, ValueTuple<int, ObstacleAffixDescription>[] modifiers)
            GetRandomObstaclesDescriptions(bool modifierOnly, int count)
        {
            int[] usable = Enumerable.Range(0, allowedObstacleDescriptions.Length)
                .Where(i => allowedObstacleDescriptions[i] != null && allowedObstacleDescriptions[i].type != ObstacleType.Start).ToArray();
            var placement = new ValueTuple<int, ObstacleDescription>[modifierOnly || usable.Length == 0 ? 0 : count];
            for (int i = 0; i < placement.Length; i++)
            {
                int pick = usable[UnityEngine.Random.Range(0, usable.Length)];
                placement[i] = (pick, allowedObstacleDescriptions[pick]);
            }
            var modifiers = new ValueTuple<int, ObstacleAffixDescription>[allowedAffixDescriptions.Length == 0 ? 0 : count];
            for (int i = 0; i < modifiers.Length; i++)
            {
                int pick = UnityEngine.Random.Range(0, allowedAffixDescriptions.Length);
                modifiers[i] = (pick, allowedAffixDescriptions[pick]);
            }
            return (placement, modifiers);
        }

        /// <summary>Places a card: a copy of its prefab carrying a placed, spawned Obstacle with a fresh id.</summary>
        public Obstacle Place(ObstacleDescription description, Vector3 position, Quaternion rotation)
        {
            GameObject go = Instantiate(description.prefab);
            go.transform.SetPositionAndRotation(position, rotation);
            Obstacle obstacle = go.GetComponent<Obstacle>() ?? go.AddComponent<Obstacle>();
            obstacle.description = description;
            obstacle.NetworkObjectId = _nextNetworkId++;
            obstacle.state = Obstacle.ObstacleState.Placed;
            obstacle.IsOwner = true;
            obstacle.OnNetworkSpawn();
            return obstacle;
        }
    }
}
