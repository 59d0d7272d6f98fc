/*
 * Renders the lucky block from a fixed camera into PNG files and also exports obstacle thumbnails
 * and sound names. Capture runs as a coroutine: it swaps the level lighting to a fresh biome,
 * builds the block far from the level on an unnamed layer, and renders each pose twice with manual
 * Camera.Render calls. Shoot reads each render back into one shared texture, which WritePng
 * encodes. The finally block restores the current biome and destroys everything Capture created,
 * whether or not a step threw.
 */
using System.Collections;
using System.IO;
using Game.Levels;
using Obstacles;
using Unity.Collections;
using UnityEngine;
using World;

namespace LanleVo.LuckyBlocks;

internal static class CardShot
{
	private const int Size = 1024;

	/// <summary>
	/// Each entry holds a file suffix, then yaw, pitch and roll in degrees, applied relative to the
	/// camera heading.
	/// </summary>
	private static readonly (string, float, float, float)[] Poses =
	{
		("a", 30f, 0f, 12f),
		("b", -32f, -6f, -12f),
		("c", 22f, 8f, 16f),
		("d", 38f, 0f, 0f),
	};

	// Renders the block four ways with a camera that clears to a black and then a white fill, into
	// BepInEx\luckyblocks-card\pose-X-black|white.png.
	internal static IEnumerator Capture()
	{
		// Waits until the frame's rendering has finished before the manual renders and pixel reads
		// begin.
		yield return new WaitForEndOfFrame();

		string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "luckyblocks-card");
		Directory.CreateDirectory(dir);

		int layer = FreeLayer();
		LevelLighting lighting = Object.FindObjectOfType<LevelLighting>();
		LevelEnvironmentBiome daylight = null;
		GameObject holder = null, cameraHolder = null;
		RenderTexture rt = null;
		Texture2D tex = null;
		try
		{
			if (lighting != null)
			{
				// A newly created biome carries only its field defaults, which the log reports as
				// default daylight.
				daylight = ScriptableObject.CreateInstance<LevelEnvironmentBiome>();
				lighting.Refresh(daylight);
			}
			Vector3 sunDirection = lighting != null && lighting.mainLight != null
				? lighting.mainLight.transform.forward
				: Quaternion.Euler(51.5f, 170f, 0f) * Vector3.forward;

			holder = new GameObject("LuckyBlocks_CardShot");
			// Placed 3000 units up, so the camera's 1 to 60 unit clip range and single-layer
			// culling mask take in only this block.
			holder.transform.position = new Vector3(0f, 3000f, 0f);
			Transform block = Art.BuildBlock(holder.transform);
			Transform sparkles = holder.transform.Find("Sparkles");
			if (sparkles != null) sparkles.gameObject.SetActive(false);
			Art.SetLayer(holder, layer);

			cameraHolder = new GameObject("LuckyBlocks_CardCamera");
			var cam = cameraHolder.AddComponent<Camera>();
			cam.enabled = false;          // rendered by hand, below
			cam.cullingMask = 1 << layer;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.fieldOfView = 22f;
			cam.nearClipPlane = 1f;
			cam.farClipPlane = 60f;
			rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 8 };
			cam.targetTexture = rt;
			tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);

			Vector3 flat = new(sunDirection.x, 0f, sunDirection.z);
			if (flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
			// The heading is the sun direction flattened onto the ground plane and turned 32°
			// about Y, so the camera looks roughly the way the light travels. A near-vertical sun
			// falls back to world forward.
			Quaternion orbit = Quaternion.LookRotation(Quaternion.Euler(0f, 32f, 0f) * flat.normalized);
			Quaternion along = orbit * Quaternion.Euler(30f, 0f, 0f);

			// This is the distance at which a half-height of 1.3 units spans 0.6 of the view's
			// half-height: tan(11°)≈0.194, so 1.3/(0.6·0.194)≈11.2 units back.
			float depth = 1.3f / (0.6f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
			Vector3 target = holder.transform.position;
			cameraHolder.transform.SetPositionAndRotation(target - along * Vector3.forward * depth, along);

			foreach (var (name, yaw, pitch, roll) in Poses)
			{
				block.localPosition = Vector3.zero;
				// The rotations apply right to left: yaw first, then pitch, then roll, then the
				// orbit frame.
				block.rotation = orbit * Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(pitch, 0f, 0f) * Quaternion.Euler(0f, yaw, 0f);

				// Both renders of a pose differ only in the clear color.
				Shoot(cam, rt, tex, Color.black, Path.Combine(dir, $"pose-{name}-black.png"));
				Shoot(cam, rt, tex, Color.white, Path.Combine(dir, $"pose-{name}-white.png"));
			}

			DumpStock(dir);

			Sfx.DumpNames(Path.Combine(dir, "audioclips.txt"));

			Plugin.Log.LogInfo($"Card art: wrote {Poses.Length} poses to '{dir}' (layer {layer}, " +
				$"{(lighting != null ? "default daylight" : "no level lighting found, scene lights as they are")}).");
		}
		catch (System.Exception ex)
		{
			Plugin.Log.LogError($"Card art capture failed: {ex}");
		}
		finally
		{
			// The saved biome comes back only when the level manager supplies one; otherwise the
			// lighting stays on the default biome.
			if (lighting != null)
			{
				LevelEnvironmentBiome biome = LevelManager.instance != null && LevelManager.instance.levelDefinition != null
					? LevelManager.instance.levelDefinition.CurrentBiome : null;
				if (biome != null) lighting.Refresh(biome);
			}
			if (rt != null) rt.Release();
			Art.Destroy(rt);
			Art.Destroy(tex);
			Art.Destroy(daylight);
			Art.Destroy(cameraHolder);
			Art.Destroy(holder);
		}
	}

	private static void Shoot(Camera cam, RenderTexture rt, Texture2D tex, Color background, string path)
	{
		cam.backgroundColor = background;
		cam.Render();
		// The active render texture is restored so later rendering is not redirected. Because
		// every pose shares tex, it is written to disk before the next render overwrites it.
		RenderTexture previous = RenderTexture.active;
		RenderTexture.active = rt;
		tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
		tex.Apply();
		RenderTexture.active = previous;
		WritePng(tex, path);
	}

	private static void WritePng(Texture2D tex, string path)
	{
		using NativeArray<byte> raw = new NativeArray<byte>(tex.GetRawTextureData(), Allocator.Temp);
		using NativeArray<byte> png = ImageConversion.EncodeNativeArrayToPNG(raw, tex.graphicsFormat, (uint)tex.width, (uint)tex.height);
		File.WriteAllBytes(path, png.ToArray());
	}

	// The card render camera only sees its own layer, so the block can sit out somewhere no one else's does.
	private static int FreeLayer()
	{
		// Scans downward from 31 to 8 for a layer with no name. If every layer is named, it still
		// returns 31.
		for (int i = 31; i >= 8; i--)
			if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
		return 31;
	}

	private static void DumpStock(string dir)
	{
		ObstacleDescription[] all = ObstacleManager.instance?.allowedObstacleDescriptions;
		if (all == null) return;
		foreach (ObstacleDescription description in all)
		{
			// Null entries, entries without a thumbnail, the mod's own card asset, and files that
			// were already written are skipped, so a repeat run writes only new thumbnails.
			if (description == null || description.thumbnail == null || description == LuckyCard.Card?.Asset) continue;
			string path = Path.Combine(dir, $"stock-{description.name}.png");
			if (File.Exists(path)) continue;

			Texture2D source = description.thumbnail;
			var blit = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32);
			// The thumbnail is copied through a render texture so its pixels can be read back with
			// ReadPixels, just as the camera shots are.
			Graphics.Blit(source, blit, Vector2.one, Vector2.zero);
			RenderTexture previous = RenderTexture.active;
			RenderTexture.active = blit;
			var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
			copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
			copy.Apply();
			RenderTexture.active = previous;
			WritePng(copy, path);

			blit.Release();
			Object.Destroy(blit);
			Object.Destroy(copy);
		}
	}
}
