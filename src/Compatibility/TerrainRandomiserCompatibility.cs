/*
 * Connects this mod to the TerrainRandomiser plugin when BepInEx has loaded it. Current map
 * settings come from the local plugin when offline and from Steam lobby data when online. They can
 * be packed into a Base64 Brotli string, then later unpacked to be saved as a JSON file or pushed
 * back into the plugin. Converting between the plugin's type and this mod's MapSettings uses a
 * JSON round trip. Failures are logged and return null, false or an empty string.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Photon.Pun;
using Steamworks;
using UnityEngine;

namespace ClimbInfoTracker.Compatibility;

internal static class TerrainRandomiserCompatibility
{
	/// <summary>
	/// True when BepInEx has loaded a plugin with this GUID; GetMapSettings checks it before
	/// touching any TerrainRandomiser type.
	/// </summary>
	internal static bool Loaded => Chainloader.PluginInfos.ContainsKey("com.snosz.terrainrandomiser");

	internal static MapSettings GetMapSettings()
	{
		if (!Loaded)
		{
			return null;
		}

		if (PhotonNetwork.OfflineMode)
		{
			return GetLocalMapSettingsNoInlining();
		}

		try
		{
			var steamLobbyHandler = GameHandler.GetService<SteamLobbyHandler>();
			// Online, the settings are the JSON string stored under this lobby data key; a blank
			// value yields null rather than a parse error.
			var json = SteamMatchmaking.GetLobbyData(steamLobbyHandler.LobbySteamId, "TR_roomMapSettings");
			return !string.IsNullOrWhiteSpace(json)
				? JsonConvert.DeserializeObject<MapSettings>(json)
				: null;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Failed to read TerrainRandomiser lobby map settings: {ex}");
			return null;
		}
	}

	/// <summary>
	/// NoInlining keeps the TerrainRandomiser type references in their own method, so they are
	/// resolved only when this method runs, after the Loaded check.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private static MapSettings GetLocalMapSettingsNoInlining()
	{
		try
		{
			var localMapSettings = TerrainRandomiser.Plugin.Instance?.mapSettings;
			if (localMapSettings == null)
			{
				return null;
			}

			// Serialising the plugin's object and deserialising it into this mod's type converts
			// by member name and gives a separate instance.
			var json = JsonConvert.SerializeObject(localMapSettings);
			return JsonConvert.DeserializeObject<MapSettings>(json);
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Failed to read local TerrainRandomiser map settings: {ex}");
			return null;
		}
	}

	internal static bool IsRandomiserEnabled(MapSettings mapSettings)
	{
		return mapSettings != null && mapSettings.enableRandomiser;
	}

	internal static int GetMapSeed(MapSettings mapSettings)
	{
		return mapSettings == null ? -1 : mapSettings.seed;
	}

	internal static string CompressMapSettings(MapSettings mapSettings)
	{
		try
		{
			var json = JsonConvert.SerializeObject(mapSettings, Formatting.None);
			var jsonBytes = Encoding.UTF8.GetBytes(json);

			using var output = new MemoryStream();
			// leaveOpen keeps output usable once the Brotli stream is disposed; that disposal at
			// the end of this block writes the final compressed data, so ToArray must come after
			// it.
			using (var brotli = new BrotliStream(output, CompressionLevel.Optimal, leaveOpen: true))
			{
				brotli.Write(jsonBytes, 0, jsonBytes.Length);
			}

			return Convert.ToBase64String(output.ToArray());
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Failed to compress TerrainRandomiser map settings: {ex}");
			return "";
		}
	}

	internal static MapSettings DecompressMapSettings(string compressedMapSettings)
	{
		if (string.IsNullOrWhiteSpace(compressedMapSettings))
		{
			return null;
		}

		try
		{
			// Invalid Base64 or Brotli data throws here or at CopyTo, ending in the catch below
			// with null.
			var compressedBytes = Convert.FromBase64String(compressedMapSettings);

			using var input = new MemoryStream(compressedBytes);
			using var brotli = new BrotliStream(input, CompressionMode.Decompress);
			using var output = new MemoryStream();
			brotli.CopyTo(output);

			var json = Encoding.UTF8.GetString(output.ToArray());
			return JsonConvert.DeserializeObject<MapSettings>(json);
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Failed to decompress TerrainRandomiser map settings: {ex}");
			return null;
		}
	}

	internal static string SaveMapSettings(string compressedMapSettings, string startedAtUtc)
	{
		var mapSettings = DecompressMapSettings(compressedMapSettings);
		if (mapSettings == null)
		{
			return null;
		}

		try
		{
			var directoryPath = Path.Combine(Application.persistentDataPath, "TerrainRandomiser");
			Directory.CreateDirectory(directoryPath);

			var formattedGameStartTime = FormatStartedAtTimestamp(startedAtUtc);

			// A second save with the same stamp overwrites the earlier file.
			var filePath = Path.Combine(directoryPath, "MapSettings_" + formattedGameStartTime + ".json");
			var json = JsonConvert.SerializeObject(mapSettings, Formatting.Indented);
			File.WriteAllText(filePath, json, Encoding.UTF8);
			return filePath;
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Failed to save TerrainRandomiser map settings: {ex}");
			return null;
		}
	}

	internal static bool LoadMapSettings(string compressedMapSettings)
	{
		var mapSettings = DecompressMapSettings(compressedMapSettings);
		if (mapSettings == null)
		{
			return false;
		}

		try
		{
			// With this option on, random flags are cleared before the settings reach the plugin.
			if (PluginConfig.UseActualMapSettings.Value)
			{
				ApplyActualGeneratedMapSettings(mapSettings);
			}

			return LoadMapSettingsNoInlining(mapSettings);
		}
		catch (Exception ex)
		{
			Plugin.Logger.LogError($"Failed to load TerrainRandomiser map settings: {ex}");
			return false;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool LoadMapSettingsNoInlining(MapSettings mapSettings)
	{
		var pluginInstance = TerrainRandomiser.Plugin.Instance;
		if (pluginInstance == null)
		{
			Plugin.Logger.LogError("Failed to load TerrainRandomiser map settings: plugin missing.");
			return false;
		}

		var json = JsonConvert.SerializeObject(mapSettings);
		var terrainRandomiserMapSettings = JsonConvert.DeserializeObject<TerrainRandomiser.MapSettings>(json);
		if (terrainRandomiserMapSettings == null)
		{
			Plugin.Logger.LogError("Failed to convert local map settings to TerrainRandomiser map settings.");
			return false;
		}

		pluginInstance.mapSettings = terrainRandomiserMapSettings;
		return true;
	}

	/// <summary>
	/// Edits the decompressed copy in place: each section with its override enabled loses its
	/// random biome and variant flags, and a null section list is a no-op.
	/// </summary>
	private static void ApplyActualGeneratedMapSettings(MapSettings mapSettings)
	{
		if (mapSettings.sectionSettings == null)
		{
			return;
		}

		foreach (var sectionSettings in mapSettings.sectionSettings)
		{
			if (!sectionSettings.overrideEnabled)
			{
				continue;
			}

			sectionSettings.randomBiome = false;
			sectionSettings.randomVariant = false;
		}
	}

	private static string FormatStartedAtTimestamp(string startedAtUtc)
	{
		// A parseable timestamp is written in local time as yyyy-MM-dd_HH-mm-ss, which has no
		// colons; RoundtripKind keeps any offset or UTC marker in the string.
		if (DateTimeOffset.TryParse(
			startedAtUtc,
			CultureInfo.InvariantCulture,
			DateTimeStyles.RoundtripKind,
			out var startedAtDateTimeOffset))
		{
			return startedAtDateTimeOffset
				.ToLocalTime()
				.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
		}

		// Null or blank input, which also fails the parse above, gets a fixed name.
		if (string.IsNullOrWhiteSpace(startedAtUtc))
		{
			return "UnknownStart";
		}

		// Other text is kept, but each character invalid in a file name becomes '-', so "a/b"
		// yields "a-b".
		var cleanedInput = new StringBuilder(startedAtUtc.Length);
		var invalidFileNameChars = Path.GetInvalidFileNameChars();

		foreach (var character in startedAtUtc)
		{
			if (Array.IndexOf(invalidFileNameChars, character) >= 0)
			{
				cleanedInput.Append('-');
			}
			else
			{
				cleanedInput.Append(character);
			}
		}

		return cleanedInput.ToString();
	}
}
