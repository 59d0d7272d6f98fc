/*
 * Draws the power-up HUD on a single overlay canvas, with one View per local player whose camera
 * is rendering. Announce is static and can be called from anywhere: it records a pick-up in two
 * shared tables, Floaters for the labels over cars and Mine for each player's latest prize.
 * LateUpdate then builds or refreshes each View from those tables. A View reads Floaters to place
 * labels over other players' cars, compares Mine against its own last-seen time to start its
 * Banner once per pick-up, and rebuilds its rows every frame. Views whose player is gone are
 * destroyed, and views whose camera is off are only hidden.
 */
using System.Collections.Generic;
using Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.LuckyBlocks;

/// <summary>
///     The on-screen side of the power-ups. Every pick-up pops its name over the car that took it, on every other
///     viewer's screen; the picker's own screen plays a roulette banner; and each local player gets a column of what
///     their car is carrying. One view per local camera, so splitscreen panes each get their own.
/// </summary>
internal sealed class Hud : MonoBehaviour
{
	/// <summary>
	/// Sets both how long a label lives and where its fade ends. A label born at 10.0 is dropped
	/// once Time.time passes 12.4.
	/// </summary>
	private const float FloaterSeconds = 2.4f;

	/// <summary>The last pick-up of every player and when it happened.</summary>
	private static readonly Dictionary<Player.PlayerData, (PowerUpDef Def, float Born)> Mine = new();

	/// <summary>
	/// Holds at most one entry per player, because Announce removes that player's old label before
	/// adding the new one.
	/// </summary>
	private static readonly List<Floater> Floaters = new();

	/// <summary>Pops the name of <paramref name="def" /> over <paramref name="p" />'s car and starts their banner.</summary>
	public static void Announce(Player.PlayerData p, PowerUpDef def)
	{
		if (p == null || def == null) return;
		// A second pick-up replaces the first label instead of stacking another over the same car.
		Floaters.RemoveAll(f => f.Player == p);
		Floaters.Add(new Floater { Player = p, Def = def, Born = Time.time });
		// Overwrites the player's previous entry, so a View only ever sees the latest prize.
		Mine[p] = (def, Time.time);
	}

	/// <summary>
	/// Each View owns its GameObjects and is kept across frames, so its label and row pools are
	/// reused.
	/// </summary>
	private readonly Dictionary<Player.PlayerData, View> _views = new();
	/// <summary>
	/// Collects keys during the sweep so they can be removed after the dictionary enumeration ends,
	/// since the dictionary cannot change while it is being walked.
	/// </summary>
	private readonly List<Player.PlayerData> _gone = new();
	private Canvas _canvas;

	private void EnsureCanvas()
	{
		if (_canvas != null) return;
		var go = new GameObject("LuckyBlocksHud", typeof(RectTransform));
		// The canvas lives outside any scene, so only OnDestroy removes it.
		DontDestroyOnLoad(go);
		_canvas = go.AddComponent<Canvas>();
		_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		_canvas.sortingOrder = 40;
		// No CanvasScaler: the scale factor is set by hand every frame in LateUpdate.
	}

	private void LateUpdate()
	{
		// Expiry runs before the early return below, so stale labels are pruned even while there
		// are no players.
		Floaters.RemoveAll(f => f.Player == null || Time.time - f.Born > FloaterSeconds);

		// No players, nothing to show.
		var racers = GameManager.Players;
		if (racers == null || racers.Count == 0)
		{
			if (_canvas != null) _canvas.gameObject.SetActive(false);
			return;
		}

		EnsureCanvas();
		if (!_canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(true);
		// Everything is laid out for a 1080 pixel tall screen.
		_canvas.scaleFactor = Mathf.Max(0.1f, Screen.height / 1080f);

		// Mark-and-sweep: every view starts unseen, the loop marks the live ones, and the pass
		// below handles whatever stays unmarked.
		foreach (var v in _views.Values) v.Seen = false;
		foreach (var p in racers)
		{
			if (p == null || p.type != Player.PlayerData.PlayerType.Local || p.controller == null) continue;
			// Only local players whose camera is actually rendering get a view.
			var cam = p.controller.PlayerCamera;
			if (cam == null || !cam.isActiveAndEnabled) continue;

			if (!_views.TryGetValue(p, out var v))
			{
				v = new View(p, _canvas.transform);
				_views[p] = v;
			}

			v.Seen = true;
			// Passes the canvas scale so the view can turn screen pixels into canvas units.
			v.Tick(cam, _canvas.scaleFactor);
		}

		// Players that are gone take their view with them; players without a live camera just have it hidden.
		_gone.Clear();
		foreach (var pair in _views)
			if (!pair.Value.Seen)
			{
				if (pair.Key == null)
				{
					pair.Value.Destroy();
					_gone.Add(pair.Key);
				}
				else
				{
					// The view is kept, so its pools and last-shown time survive until the camera
					// comes back.
					pair.Value.Hide();
				}
			}

		foreach (var p in _gone) _views.Remove(p);
	}

	private void OnDestroy()
	{
		if (_canvas != null) Destroy(_canvas.gameObject);
	}

	/// <summary>
	///     One viewer's HUD: the banner and rows on the viewer's own pane, and the labels over the other cars.
	/// </summary>
	private sealed class View
	{
		private readonly Player.PlayerData _viewer;
		private readonly RectTransform _root;
		private readonly RectTransform _labels;
		private readonly Banner _banner;
		private readonly List<TextMeshProUGUI> _labelPool = new();
		private readonly List<Row> _rows = new();
		private float _shownBorn = -1f;

		public bool Seen;

		public View(Player.PlayerData viewer, Transform canvas)
		{
			_viewer = viewer;
			_root = Ui.Rect("View", canvas);
			_labels = Ui.Rect("Labels", canvas);
			// Labels are placed in absolute screen pixels, so their parent covers the whole canvas
			// rather than one pane.
			Stretch(_labels, Vector2.zero, Vector2.one);
			_banner = new Banner(_root);

			// A pick-up from before this view existed is not replayed.
			if (Mine.TryGetValue(viewer, out var done)) _shownBorn = done.Born;
		}

		public void Hide()
		{
			_root.gameObject.SetActive(false);
			_labels.gameObject.SetActive(false);
		}

		public void Destroy()
		{
			if (_root != null) Object.Destroy(_root.gameObject);
			if (_labels != null) Object.Destroy(_labels.gameObject);
		}

		public void Tick(Camera cam, float scaleFactor)
		{
			_root.gameObject.SetActive(true);
			_labels.gameObject.SetActive(true);

			// The root covers this camera's pane of the screen.
			var r = cam.rect;
			// cam.rect is the normalized viewport. The left pane of a two-way split, for example,
			// gives anchors (0,0) to (0.5,1).
			Stretch(_root, new Vector2(Mathf.Clamp01(r.xMin), Mathf.Clamp01(r.yMin)), new Vector2(Mathf.Clamp01(r.xMax), Mathf.Clamp01(r.yMax)));

			// Smaller panes get a smaller HUD, down to 0.55.
			var viewScale = Mathf.Clamp(Mathf.Sqrt(Mathf.Clamp01(r.width) * Mathf.Clamp01(r.height)), 0.55f, 1f);

			// Each new pick-up of this viewer plays the banner once.
			if (Mine.TryGetValue(_viewer, out var mine) && mine.Born > _shownBorn)
			{
				_shownBorn = mine.Born;
				_banner.Play(mine.Def, mine.Born);
			}

			// Ticks every frame, even without a new play; it returns at once when idle.
			_banner.Tick(viewScale);

			DrawLabels(cam, scaleFactor, viewScale);
			DrawRows(viewScale);
		}

		/// <summary>The name of each fresh pick-up, rising over the car that took it and fading out.</summary>
		private void DrawLabels(Camera cam, float scaleFactor, float viewScale)
		{
			int n = 0;
			foreach (var f in Floaters)
			{
				// The viewer's own pick-ups are shown by the banner and the rows instead.
				if (f.Player == _viewer) continue;
				var c = f.Player.controller;
				if (c == null || c.car == null) continue;

				var t = Time.time - f.Born;
				// The height above the car grows with Ui.EaseOut of t over 0.5 seconds, scaled to
				// at most 1.2 world units once that curve reaches 1.
				var rise = Ui.EaseOut(t / 0.5f) * 1.2f;
				var v = cam.WorldToScreenPoint(c.car.position + c.car.up * (2.6f + rise));
				if (v.z <= 0) continue; // behind this camera
				// The labels layer spans every pane, so this check keeps a label to the pane whose
				// camera sees the car.
				if (!cam.pixelRect.Contains(new Vector2(v.x, v.y))) continue;
				// The pool only grows; it is one label larger than the most ever needed at once.
				if (n == _labelPool.Count)
				{
					var l = Ui.Text("Label", _labels, Ui.Bold, 46f, 0.3f, Color.black);
					var rt = l.rectTransform;
					rt.anchorMin = rt.anchorMax = Vector2.zero; // absolute pixels
					_labelPool.Add(l);
				}

				var label = _labelPool[n++];
				label.gameObject.SetActive(true);
				label.text = f.Def.Name.ToUpperInvariant();
				label.color = Ui.Light(f.Def.Color, 0.2f);
				Ui.SetOutline(label, Ui.Dark(f.Def.Color, 0.22f));

				// Fades out over the last 0.4 seconds.
				var alpha = t > 2f ? (FloaterSeconds - t) / 0.4f : 1f;
				label.alpha = Mathf.Clamp01(alpha);

				// Pops in with a little overshoot.
				var pop = t < 0.25f ? Mathf.LerpUnclamped(0.2f, 1f, Ui.BackOut(t / 0.25f)) : 1f;

				// Shrinks where the car is far away, capped both ways, and scaled with this pane.
				var s = Mathf.Clamp(26f / Mathf.Max(v.z, 4f), 0.5f, 1.2f) * viewScale * pop;
				label.rectTransform.localScale = Vector3.one * s;
				// Screen pixels to canvas units.
				label.rectTransform.anchoredPosition = new Vector2(v.x, v.y) / scaleFactor;
			}

			// Labels beyond this frame's count are switched off but kept for later frames.
			for (var i = n; i < _labelPool.Count; i++)
				if (_labelPool[i].gameObject.activeSelf)
					_labelPool[i].gameObject.SetActive(false);
		}

		/// <summary>The column of what the viewer's car is carrying, with the time left on each.</summary>
		private void DrawRows(float viewScale)
		{
			var rows = new List<(string Name, string Right, Color Color, float Fill)>();
			// With the ShowHud setting off, me is null, no rows are built, and every existing row
			// is hidden below.
			var me = Plugin.ShowHud.Value ? CarPowerUps.Of(_viewer.controller) : null;
			// While the banner is still rolling, the prize's own row waits for it.
			var hiding = _banner.Hiding;
			if (me != null)
			{
				foreach (var pair in me.Active)
				{
					var d = PowerUps.Get(pair.Key);
					// Skips kinds with no definition and the prize the banner is still rolling
					// for.
					if (d == null || d.Kind == hiding) continue;
					var left = pair.Value - Time.time;
					// Example: a 10-second power-up with 2.5 s left shows "2.5" with a bar at
					// 0.25. A Duration of 0 or less shows a full bar.
					rows.Add((d.Name, $"{Mathf.Max(0f, left):0.0}", d.Color, d.Duration > 0 ? Mathf.Clamp01(left / d.Duration) : 1f));
				}

				if (me.HasShield && hiding != PowerUpKind.BubbleWrap)
				{
					var d = PowerUps.Get(PowerUpKind.BubbleWrap);
					// A fill of −1 tells Row.Show to draw no bar.
					rows.Add(("Bubble Wrap", "READY", d.Color, -1f));
				}

				if (me.BonusDashes > 0 && hiding != PowerUpKind.DashStash)
				{
					var d = PowerUps.Get(PowerUpKind.DashStash);
					rows.Add(("Dash Stash", $"+{me.BonusDashes}", d.Color, -1f)); // no bar
				}
			}

			while (_rows.Count < rows.Count) _rows.Add(new Row(_root));
			for (var i = 0; i < _rows.Count; i++)
				if (i >= rows.Count)
				{
					_rows[i].Hide();
				}
				else
				{
					var row = rows[i];
					// The index sets the row's vertical slot, so rows keep the order they were
					// added in.
					_rows[i].Show(row.Name, row.Right, row.Color, row.Fill, i, viewScale);
				}
		}

		private static void Stretch(RectTransform rt, Vector2 min, Vector2 max)
		{
			rt.anchorMin = min;
			rt.anchorMax = max;
			// Zero offsets make the rect match its anchors exactly.
			rt.offsetMin = rt.offsetMax = Vector2.zero;
		}
	}

	/// <summary>
	///     One line of the column: a dark slanted plate with a coloured edge, the name on the left, the time left on the
	///     right, and a bar of the time left underneath when there is one.
	/// </summary>
	private sealed class Row
	{
		private const float Width = 360f;
		private const float Height = 42f;
		private readonly RectTransform _rt;
		private readonly Shape _plate;
		private readonly TextMeshProUGUI _name;
		private readonly TextMeshProUGUI _right;
		/// <summary>
		/// Together with _lastFill, these start values force the first Show to draw the plate. A
		/// rounded fill is never below −1, so it can never equal −2.
		/// </summary>
		private Color _lastColor = Color.clear;
		private float _lastFill = -2f;

		public Row(Transform parent)
		{
			_rt = Ui.Rect("Row", parent);
			// Anchored to the top centre of the viewer's pane, so rows stack downward from there.
			_rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 1f);
			_plate = Ui.Shape("Plate", _rt);
			_name = Ui.Text("Name", _rt, Ui.Bold, 28f, 0.25f, Color.black);
			_name.alignment = TextAlignmentOptions.MidlineLeft;
			_name.rectTransform.sizeDelta = new Vector2(320f, Height);
			_name.rectTransform.anchoredPosition = new Vector2(4f, 3f);

			_right = Ui.Text("Time", _rt, Ui.Bold, 28f, 0.25f, Color.black);
			_right.alignment = TextAlignmentOptions.MidlineRight;
			_right.rectTransform.sizeDelta = new Vector2(320f, Height);
			_right.rectTransform.anchoredPosition = new Vector2(-4f, 3f);
		}

		public void Hide()
		{
			if (_rt.gameObject.activeSelf) _rt.gameObject.SetActive(false);
		}

		public void Show(string name, string right, Color color, float fill, int index, float scale)
		{
			if (!_rt.gameObject.activeSelf) _rt.gameObject.SetActive(true);
			_rt.localScale = Vector3.one * scale;
			// Slot 0 sits 108 units below the top and each further row 52 lower, all scaled with
			// the pane. At scale 1, row 2 is at −212.
			_rt.anchoredPosition = new Vector2(0f, (-108f - index * 52f) * scale);
			_name.text = name.ToUpperInvariant();
			_right.text = right;

			// Outline and time colour are only reset when the colour changes. _lastColor itself is
			// updated further down.
			if (color != _lastColor)
			{
				Ui.SetOutline(_name, Ui.Dark(color, 0.2f));
				Ui.SetOutline(_right, Ui.Dark(color, 0.2f));
				_right.color = Ui.Light(color, 0.3f);
			}

			// The plate is only redrawn when the fill moves by half a percent or the colour changes.
			var step = Mathf.Round(fill * 200f) / 200f;
			if (step == _lastFill && color == _lastColor) return;
			_lastFill = step;
			_lastColor = color;
			_plate.Clear();
			_plate.Slant(new Color(0.05f, 0.07f, 0.12f, 0.72f), Vector2.zero, Width, Height, 14f);
			// The coloured edge sits at the left end of the 360-wide plate, which spans −180 to
			// 180.
			_plate.Slant(color, new Vector2(-174f, 0f), 8f, Height, 14f);
			if (fill >= 0f)
			{
				const float trackY = -27f;
				const float trackL = -176f;
				// The track runs from −176 to 176, 352 units wide. A fill of 0.5 ends the bar at x
				// = 0.
				_plate.Box(new Color(0f, 0f, 0f, 0.55f), trackL, trackY - 3f, 176f, trackY + 3f);
				// Fills of 0.001 or less draw the empty track only.
				if (fill > 0.001f) _plate.Box(color, trackL, trackY - 3f, trackL + 352f * fill, trackY + 3f);
			}
		}
	}

	/// <summary>
	///     The pick-up banner on the picker's own screen: a roulette through the power-ups that slams onto the prize,
	///     with rays, a flash, sparks, a "YOU GOT" header and the prize's blurb, then squashes away.
	/// </summary>
	private sealed class Banner
	{
		/// <summary>
		/// Timeline from Born: the roulette runs to 0.6 s, the prize holds until 3.7 s, and the
		/// squash ends at 4.0 s.
		/// </summary>
		private const float Roulette = 0.6f, Hold = 3.1f, Exit = 0.3f;

		private const float RibbonH = 116f, Skew = 44f;
		private readonly RectTransform _blurbRt;
		private readonly Shape _blurbPlate, _raysShape, _flashShape, _ribbon, _header;
		private readonly RectTransform _flash, _headerRt, _nameRt, _raysHolder, _rays;
		private readonly Shape[] _sparks = new Shape[8];
		private readonly Vector2[] _sparkDir = new Vector2[8];
		private readonly float _ribbonW;
		private readonly RectTransform _rt;
		/// <summary>
		/// _def stays null until Play, so Tick does nothing before then.
		/// </summary>
		private float _born = -100f;
		private readonly CanvasGroup _group;
		private PowerUpDef _def; // the prize - null once it has finished
		private readonly TextMeshProUGUI _blurb, _headerText, _name;
		private float _lastTick;
		private float _nextTick;
		private PowerUpDef _shown; // the candidate currently on screen
		private bool _slammed;

		public Banner(Transform parent)
		{
			_rt = Ui.Rect("PowerUpBanner", parent);
			_rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.74f); // above the middle of the pane
			_group = _rt.gameObject.AddComponent<CanvasGroup>(); // one alpha for all of it, out at the end

			_raysHolder = Ui.Rect("RaysHolder", _rt);
			_raysHolder.localScale = new Vector3(1f, 0.62f, 1f); // squashed into an eye shape
			_raysShape = Ui.Shape("Rays", _raysHolder);
			_rays = _raysShape.rectTransform;

			_flashShape = Ui.Shape("Flash", _rt);
			_flash = _flashShape.rectTransform;
			// 28 points on a radius-100 circle. Tick later squashes it to 0.4 of its width
			// vertically, giving the oval flash.
			var oval = new Vector2[28];
			for (var i = 0; i < oval.Length; i++)
			{
				var a = 2f * Mathf.PI * i / oval.Length;
				oval[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 100f;
			}

			_flashShape.Feather = 30f;
			_flashShape.Add(Color.white, oval);

			for (var i = 0; i < _sparks.Length; i++)
			{
				var s = Ui.Shape("Spark", _rt);

				// A four-pointed star out of two thin diamonds.
				s.Add(Color.white, new Vector2(0, 18), new Vector2(4, 0), new Vector2(0, -18), new Vector2(-4, 0));
				s.Add(Color.white, new Vector2(18, 0), new Vector2(0, 4), new Vector2(-18, 0), new Vector2(0, -4));
				_sparks[i] = s;
			}

			_ribbon = Ui.Shape("Ribbon", _rt);

			_name = Ui.Text("Name", _rt, Ui.Bold, 92f, 0.32f, Color.black);
			_nameRt = _name.rectTransform;
			_nameRt.anchoredPosition = new Vector2(0f, 4f);

			_header = Ui.Shape("Header", _rt);
			_headerRt = _header.rectTransform;
			_headerText = Ui.Text("HeaderText", _headerRt, Ui.Bold, 34f, 0f, Color.clear);
			_headerText.text = "YOU GOT";
			_headerText.rectTransform.anchoredPosition = new Vector2(0f, 1f);

			_blurbPlate = Ui.Shape("BlurbPlate", _rt);
			_blurbRt = _blurbPlate.rectTransform;

			_blurb = Ui.Text("Blurb", _blurbRt, Ui.Round, 27f, 0.18f, new Color(0f, 0f, 0f, 0.9f));
			_blurb.rectTransform.anchoredPosition = new Vector2(0f, 1f);

			// The width is fixed up-front so the ribbon behind it never has to chase the title.
			float nameW = 0;
			// Measures every power-up name with the title's own font and size, so the widest one
			// fits.
			foreach (var def in PowerUps.All) nameW = Mathf.Max(nameW, _name.GetPreferredValues(def.Name.ToUpperInvariant()).x);
			// Example: a widest name of 500 units gives a 670-wide ribbon, and one of 300 gives
			// the 560 minimum.
			_ribbonW = Mathf.Max(560f, nameW + 170f);

			// Hidden until Play shows it. Tick also returns early while it is inactive.
			_rt.gameObject.SetActive(false);
		}

		/// <summary>
		///     The power-up whose row is held back while the roulette is still rolling; <c>None</c> otherwise.
		/// </summary>
		public PowerUpKind Hiding => _def == null || _slammed ? PowerUpKind.None : _def.Kind;

		/// <summary>Starts the roulette for <paramref name="def" />, picked up at <paramref name="born" />.</summary>
		public void Play(PowerUpDef def, float born)
		{
			// Calling Play mid-banner restarts the whole timeline for the new prize.
			_def = def;
			_born = born;
			_slammed = false;
			_shown = null;
			_nextTick = 0f;
			_rt.gameObject.SetActive(true);

			_blurb.text = def.Blurb;

			// A dark plate under the blurb, sized to its text.
			var halfPx = _blurb.GetPreferredValues(def.Blurb).x + 70f;
			_blurbPlate.Clear();
			_blurbPlate.Slant(new Color(0.04f, 0.05f, 0.1f, 0.78f), Vector2.zero, halfPx, 46f, 16f);
			_blurbRt.anchoredPosition = new Vector2(10f, -96f);

			// Each spark's own heading and reach, so the eight of them don't move as one.
			for (var i = 0; i < _sparks.Length; i++)
			{
				var a = i + Random.value * 0.6f; // some spread around the title
				var angle = a / _sparks.Length * 2f * Mathf.PI;
				// The x component is stretched by 1.5, so the burst is wider than tall. Each spark
				// travels 220 to 330 units.
				_sparkDir[i] = new Vector2(Mathf.Cos(angle) * 1.5f, Mathf.Sin(angle)) * Random.Range(220f, 330f);
			}

			Sfx.Roll();
		}

		/// <summary>Per frame, everything read off this banner's own clock.</summary>
		public void Tick(float scale)
		{
			if (_def == null || !_rt.gameObject.activeSelf) return;
			var t = Time.time - _born;
			var end = Roulette + Hold;
			// After 4.0 s the banner hides itself and clears _def, which also makes Hiding return
			// None.
			if (t > end + Exit)
			{
				_rt.gameObject.SetActive(false);
				_def = null;
				return;
			}

			var roulettePhase = t < Roulette;
			if (roulettePhase)
			{
				if (t >= _nextTick)
				{
					_lastTick = t;
					// Example: the gap is 0.045 s at t = 0, about 0.088 s at t = 0.3, and nears
					// 0.13 s as the roulette ends.
					_nextTick = t + Mathf.Lerp(0.045f, 0.130f, t / Roulette); // slowing down towards the end
					// RandomOther avoids repeating the current name, so every tick visibly changes
					// the title.
					Show(RandomOther(_shown));
					Sfx.Tick();
				}
			}
			else if (!_slammed)
			{
				_slammed = true;
				Show(_def); // whatever the last tick happened to land on, this is the prize
				Sfx.Slam();
			}

			// Falls back to the prize's colour before the first tick has shown anything.
			var colour = _shown != null ? _shown.Color : _def.Color;
			var dark = new Color(colour.r * 0.82f, colour.g * 0.82f, colour.b * 0.82f, 1f);

			// --- size: pops in at the start, squashes away at the end ---
			var f = t - Roulette;
			var sx = scale;
			var sy = scale;
			var alpha = 1f;
			if (t < 0.18f)
			{
				// Pops in from 0.3 of full size over the first 0.18 s, with the overshoot of
				// Ui.BackOut.
				sx = sy = scale * Mathf.LerpUnclamped(0.3f, 1f, Ui.BackOut(t / 0.18f));
			}

			if (t > end)
			{
				// Example at t = 3.85: drain = 0.5, so height is 0.75, width 1.1 and alpha 0.5.
				var drain = Mathf.Clamp01((t - end) / Exit);
				sy *= 1f - drain * drain;
				sx *= 1f + 0.2f * drain;
				alpha = 1f - drain;
			}

			_rt.localScale = new Vector3(sx, sy, 1f);
			_group.alpha = alpha;

			// --- the title: drops in with each roulette draw, slams in on the prize ---
			const float cardY = 4f;
			var nameY = cardY;
			float popScale;
			if (roulettePhase)
			{
				// Normalized so each draw's drop and shrink take 0.05 s from _lastTick.
				var tick = (t - _lastTick) / 0.05f;
				popScale = 1f + 0.1f * (1f - Mathf.Clamp01(tick));
				nameY = cardY + 26f * (1f - Ui.EaseOut(tick));
				_name.alpha = 0.85f;
			}
			else
			{
				// slams in oversized and settles, then a tiny sway
				popScale = f < 0.24f ? Mathf.LerpUnclamped(1.9f, 1f, Ui.BackOut(f / 0.24f)) : 1f + 0.03f * Mathf.Sin((f - 0.24f) * 7f);
				_name.alpha = 1f;
			}

			_nameRt.localScale = Vector3.one * popScale;
			_nameRt.anchoredPosition = new Vector2(0f, nameY);
			// After the slam the title wobbles by up to 4 degrees, fading to still over 0.3 s.
			_nameRt.localRotation = Quaternion.Euler(0f, 0f, _slammed && f < Exit ? Mathf.Sin(f * 40f) * 4f * (1f - f / Exit) : 0f);

			// --- the ribbon: washes white as it slams in, then is swept by a glint ---
			var flash = _slammed ? Mathf.Clamp01(1f - f / 0.25f) : 0f;
			var sweep = _slammed ? Mathf.Clamp01((f - 0.1f) / 0.4f) : -1f;
			DrawRibbon(Color.Lerp(dark, Color.white, flash * 0.85f), sweep);

			// --- the header on its own tilted plate, over the ribbon's left end ---
			var headerScale = Ui.BackOut(Mathf.Clamp01((t - 0.08f) / 0.2f));
			_headerRt.localScale = Vector3.one * headerScale;
			_headerRt.anchoredPosition = new Vector2(-_ribbonW * 0.5f + 120f, 70f);
			_headerRt.localRotation = Quaternion.Euler(0f, 0f, 4f);

			// --- the rays fade in once the prize is in, and keep turning ---
			var fade = _slammed ? Ui.EaseOut(f / Exit) : 0f;
			_raysShape.color = new Color(1f, 1f, 1f, fade);
			// Turns at 30 degrees a second, a full turn every 12 seconds.
			_rays.localRotation = Quaternion.Euler(0f, 0f, -t * (360f / 12f));
			_rays.localScale = Vector3.one * (_slammed ? Mathf.LerpUnclamped(0.5f, 1f, Ui.BackOut(f / 0.35f)) : 0.5f);

			// --- the flash and the sparks burst the instant the title slams in ---
			var spread = _slammed ? Mathf.Clamp01(f / 0.35f) : 1f;
			var flashScale = 1f + 3.2f * Ui.EaseOut(spread);
			_flash.localScale = new Vector3(flashScale, flashScale * 0.4f, 1f);
			_flashShape.color = new Color(1f, 1f, 1f, _slammed ? 0.6f * (1f - spread) * (1f - spread) : 0f);

			for (var i = 0; i < _sparks.Length; i++)
			{
				var star = _sparks[i];
				// Sparks are visible only for the first 0.6 s after the slam.
				if (!_slammed || f > Roulette)
				{
					star.color = Color.clear;
					continue;
				}

				var e = f / Roulette;
				star.rectTransform.anchoredPosition = _sparkDir[i] * Ui.EaseOut(e);
				star.rectTransform.localScale = Vector3.one * (1.4f * (1f - e) + 0.2f);
				star.rectTransform.localRotation = Quaternion.Euler(0f, 0f, f * 360f);
				star.color = Color.Lerp(Color.white, Ui.Light(dark, 0.4f), e);
			}

			// --- the blurb under it, on its own plate, read later ---
			var reveal = _slammed ? Ui.EaseOut((f - 0.12f) / 0.25f) : 0f;
			_blurbRt.localScale = Vector3.one * Mathf.Max(0.001f, reveal);
			_blurb.alpha = reveal;
		}

		private void Show(PowerUpDef d)
		{
			_shown = d;
			_name.text = d.Name.ToUpperInvariant();
			Ui.SetOutline(_name, Ui.Dark(d.Color, 0.2f));

			// 16 thin wedges, bright at the centre and fading out to nothing at the rim.
			_raysShape.Clear();
			var tint = Ui.Light(d.Color, 0.6f);
			var a = Ui.Alpha(tint, 0.5f);
			var mid = Ui.Alpha(tint, 0f);
			for (var i = 0; i < 16; i++)
			{
				var a0 = 2f * Mathf.PI * i / 16f;
				// Each wedge spans half of its 1/16 slice, which leaves a gap of the same size
				// between wedges.
				var a1 = a0 + 2f * Mathf.PI / 32f;
				_raysShape.Gradient(Vector2.zero, a, new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 360f, mid, new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 360f, mid);
			}

			// A shorter, fainter full fan of 32 behind them.
			var thin = Ui.Alpha(tint, 0.45f);
			var thinMid = Ui.Alpha(tint, 0f);
			for (var i = 0; i < 32; i++)
			{
				var a0 = 2f * Mathf.PI * i / 32f;
				var a1 = 2f * Mathf.PI * (i + 1) / 32f;
				_raysShape.Gradient(Vector2.zero, thin, new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 300f, thinMid, new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 300f, thinMid);
			}

			// A dark outer plate in the prize's colour and a white inner one.
			_header.Clear();
			// Two nested plates, the white one 12 units narrower and 10 shorter, leave a coloured
			// rim.
			_header.Slant(Ui.Dark(d.Color, 0.2f), Vector2.zero, 196f, 50f, 18f);
			_header.Slant(Color.white, Vector2.zero, 184f, 40f, 15f);

			// Only the header text colour changes here; the text itself is set once in the
			// constructor.
			_headerText.color = Ui.Dark(d.Color, 0.3f);
		}

		/// <summary>
		///     The ribbon: a drop shadow, the <paramref name="fill" /> coloured body, a lighter band along its top, a
		///     darker one along its bottom and, while <paramref name="shine" /> runs from 0 to 1, a glint across it.
		/// </summary>
		private void DrawRibbon(Color fill, float shine)
		{
			var w = _ribbonW;
			_ribbon.Clear();
			// Offset 4 units down and 18 larger each way.
			_ribbon.Slant(Ui.Dark(fill, 0.2f), new Vector2(0f, -4f), w + 18f, RibbonH + 18f, Skew); // the drop shadow behind it
			_ribbon.Slant(fill, Vector2.zero, w, RibbonH, Skew);
			Band(Ui.Light(fill, 0.35f), w, RibbonH, RibbonH * 0.18f, RibbonH * 0.50f);
			Band(Ui.Alpha(Ui.Dark(fill, 0.6f), 0.55f), w, RibbonH, -RibbonH * 0.5f, -RibbonH * 0.3f);

			if (shine >= 0f && shine < 1f)
			{
				// The glint travels between 30 units in from each end. Its alpha follows a sine,
				// peaking at 0.55 halfway across.
				var x = Mathf.Lerp(-w / 2f + 30f, w / 2f - 30f, shine);
				_ribbon.Slant(new Color(1f, 1f, 1f, 0.55f * Mathf.Sin(shine * Mathf.PI)), new Vector2(x, 0f), 46f, RibbonH, Skew);
			}
		}

		/// <summary>
		///     One flat band across the ribbon between heights <paramref name="y0" /> and <paramref name="y1" />, leaning
		///     with the ribbon's slant.
		/// </summary>
		private void Band(Color c, float w, float h, float y0, float y1)
		{
			// A point at height y shifts by y·Skew/h. On the 116-tall ribbon that is about 0.38,
			// so the top edge at y = 58 moves 22 units.
			var k = Skew / h; // the slant's lean
			var hw = w / 2f;
			_ribbon.Add(c, new Vector2(-hw + y0 * k, y0), new Vector2(hw + y0 * k, y0), new Vector2(hw + y1 * k, y1), new Vector2(-hw + y1 * k, y1));
		}

		private static PowerUpDef RandomOther(PowerUpDef not)
		{
			var all = PowerUps.All;
			// Eight random tries. With a single power-up every try matches and the fallback
			// returns it.
			for (var i = 0; i < 8; i++)
			{
				var d = all[Random.Range(0, all.Count)];
				if (!ReferenceEquals(d, not)) return d; // any but the one already showing
			}

			return all[0];
		}
	}

	/// <summary>A pick-up's name floating over the car that took it.</summary>
	private struct Floater
	{
		public Player.PlayerData Player;
		public PowerUpDef Def;
		/// <summary>
		/// The Time.time of the pick-up. Drawing and expiry both measure the label's age from it.
		/// </summary>
		public float Born;
	}
}
