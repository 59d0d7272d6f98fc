/*
 * Turns a placed card obstacle into a floating pickup. Init hides the obstacle's own renderers,
 * particles and colliders, builds the block under a counter-scaled root, adds a trigger and
 * registers the block in All. Update keeps those colliders off, animates the block and regrows it
 * once its respawn time passes. A touch from a car owned by this machine goes from OnCarEnter to
 * Net.SendTouch by id, ServerTryTake gates claims on the server, and Pop hides the block on each
 * machine.
 */
using System.Collections.Generic;
using Obstacles;
using Player;
using UnityEngine;

namespace LanleVo.LuckyBlocks {
	/// <summary>
	/// The placed block. The first local car to enter claims it; the server confirms the claim,
	/// and every machine then pops its own visual.
	/// </summary>
	internal sealed class LuckyBlock : MonoBehaviour {
		private const float Height = 1.75f;
		private const float GrowSeconds = 0.45f;

		/// <summary>
		/// Every live block, added in Init and removed in OnDestroy; Find scans it by network id.
		/// </summary>
		public static readonly List<LuckyBlock> All = new List<LuckyBlock>();

		private Obstacle _obstacle;
		private Transform _root;
		private Transform _pivot;
		private Transform _sparkles;
		/// <summary>
		/// Random time offset so blocks placed together bob and spin out of step.
		/// </summary>
		private float _phase;

		private readonly List<Collider> _carrierColliders = new List<Collider>();
		private bool _popped;
		private float _respawnAt;
		/// <summary>
		/// OnCarEnter ignores touches before this time, so one pass through the trigger sends at
		/// most one claim per 0.75 s.
		/// </summary>
		private float _pendingUntil;
		private float _serverFreeAt;
		/// <summary>
		/// Starting at -10 makes grow at least 1 on the first Update, so a new block appears at
		/// full scale without the grow-in.
		/// </summary>
		private float _growStart = -10f;

		public ulong Id => _obstacle != null ? _obstacle.NetworkObjectId : 0UL;
		public bool Placed => _obstacle != null && _obstacle.state == Obstacle.ObstacleState.Placed;
		public Vector3 Center => _pivot != null ? _pivot.position : transform.position;

		public void Init(Obstacle obstacle) {
			_obstacle = obstacle;
			_phase = Random.value * 10f;

			// The card carries a prop we don't want: hide its mesh and particles.
			foreach (Renderer r in obstacle.GetComponentsInChildren<Renderer>(true))
				r.enabled = false;
			foreach (ParticleSystem ps in obstacle.GetComponentsInChildren<ParticleSystem>(true))
				ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			_carrierColliders.AddRange(obstacle.GetComponentsInChildren<Collider>(true));

			_root = new GameObject("LuckyBlock").transform;
			_root.SetParent(obstacle.transform, false);
			Vector3 s = obstacle.transform.lossyScale;
			// Counters the obstacle's world scale, e.g. a lossy scale of 2 gives 0.5; Inv maps
			// near-zero axes to 1 instead of dividing by zero.
			_root.localScale = new Vector3(Inv(s.x), Inv(s.y), Inv(s.z));

			_pivot = Art.BuildBlock(_root);
			_pivot.localPosition = Vector3.up * Height;
			// Found by name under the root; if Art.BuildBlock made no "Sparkles" child, the
			// sparkle animation is skipped.
			_sparkles = _root.Find("Sparkles");
			if (_sparkles != null) _sparkles.localPosition = Vector3.up * Height;

			// A big trigger volume so the very first car to drive through grabs the block.
			var trig = new GameObject("LuckyBlockTrigger") { layer = LuckyCard.TriggerLayer };
			trig.transform.SetParent(_root, false);
			BoxCollider box = trig.AddComponent<BoxCollider>();
			box.isTrigger = true;
			// The box spans -0.1 to 3.2 up from the root, enclosing the block at Height with its
			// ±0.16 bob.
			box.center = new Vector3(0f, 1.55f, 0f);
			box.size = new Vector3(2.9f, 3.3f, 2.9f);
			trig.AddComponent<LuckyTrigger>().Block = this;

			All.Add(this);
			Plugin.Verbose($"Lucky block #{Id} spawned (state {obstacle.state}).");
		}

		private static float Inv(float v) => Mathf.Abs(v) < 0.0001f ? 1f : 1f / v;

		private void OnDestroy() {
			All.Remove(this);
		}

		private void Update() {
			// Repeated every frame so the carrier colliders stay off even if something enables
			// them after Init.
			for (int i = 0; i < _carrierColliders.Count; i++) {
				Collider c = _carrierColliders[i];
				if (c != null && c.enabled) c.enabled = false;
			}

			if (_pivot == null) return;

			if (_popped && Time.time >= _respawnAt) {
				_popped = false;
				_growStart = Time.time;
				Show(true);
			}

			float t = Time.time + _phase;
			float bob = Mathf.Sin(t * 2.1f) * 0.16f;
			_pivot.localPosition = Vector3.up * (Height + bob);
			_pivot.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.9f) * 14f, t * 75f, Mathf.Cos(t * 0.7f) * 11f);

			if (_sparkles != null) {
				_sparkles.localPosition = Vector3.up * (Height - bob * 0.5f);
				_sparkles.localRotation = Quaternion.Euler(0f, -t * 120f, 0f);
				foreach (Transform star in _sparkles)
					star.Rotate(0f, 400f * Time.deltaTime, 0f, Space.Self);
			}

			// E.g. 0.225 s after a regrow, grow is 0.5 and Overshoot gives 1.1125.
			float grow = (Time.time - _growStart) / GrowSeconds;
			float s = grow >= 1f ? 1f : Overshoot(Mathf.Clamp01(grow));
			_pivot.localScale = Vector3.one * s;
		}

		/// <summary>
		/// Back-out easing: 0 at x = 0 and 1 at x = 1, rising above 1 in between so the block
		/// overshoots, then settles.
		/// </summary>
		private static float Overshoot(float x) {
			const float back = 1.9f;
			float a = x - 1f;
			return 1f + (back + 1f) * a * a * a + back * a * a;
		}

		private void Show(bool on) {
			if (_pivot != null) _pivot.gameObject.SetActive(on);
			if (_sparkles != null) _sparkles.gameObject.SetActive(on);
		}

		public void OnCarEnter(PlayerNetworking car) {
			if (!Placed || _popped || Time.time < _pendingUntil || !Rounds.IsRacing) return;
			PlayerData info = car.playerInfos;
			if (info == null || info.isDead.Value || info.finishedRace.Value) return;
			// Set before sending so further trigger entries while waiting don't send duplicate
			// claims.
			_pendingUntil = Time.time + 0.75f;
			Net.SendTouch(Id, info.playerIndex.Value);
		}

		/// <summary>Server-side claim check for one touch. First caller wins the block.</summary>
		public bool ServerTryTake(float respawn) {
			if (!Placed || Time.time < _serverFreeAt) return false;
			// Refuses further claims until 0.15 s after the respawn delay; e.g. respawn 8 at time
			// 100 frees the block at 108.15.
			_serverFreeAt = Time.time + respawn + 0.15f;
			return true;
		}

		/// <summary>Run on every machine when a block is collected.</summary>
		public void Pop(float respawn) {
			// The burst plays only when going from shown to popped; a second Pop just restarts the
			// respawn timer.
			if (_pivot != null && !_popped)
				Art.Burst(_pivot.position, transform.up, Art.QuestionBlue, Art.SteelLight, 16);
			_popped = true;
			_respawnAt = Time.time + respawn;
			Show(false);
		}

		/// <summary>Clear popped state between races so blocks appear again.</summary>
		public void ResetForRound() {
			_serverFreeAt = 0f;
			_pendingUntil = 0f;
			// Only a popped block regrows; a visible one keeps its current scale.
			if (_popped) {
				_popped = false;
				_growStart = Time.time;
				Show(true);
			}
		}

		public static LuckyBlock Find(ulong id) {
			for (int i = 0; i < All.Count; i++)
				if (All[i] != null && All[i].Id == id) return All[i];
			return null;
		}
	}

	/// <summary>
	/// Forwards only cars owned by this machine, so each client reports its own car.
	/// </summary>
	internal sealed class LuckyTrigger : MonoBehaviour {
		public LuckyBlock Block;
		private void OnTriggerEnter(Collider other) {
			if (Block == null) return;
			var pn = other.GetComponentInParent<PlayerNetworking>();
			if (pn != null && pn.IsOwner) Block.OnCarEnter(pn);
		}
	}
}
