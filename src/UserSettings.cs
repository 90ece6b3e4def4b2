/*
 * StringCompresser turns text into Base64 of a gzip stream headed by the uncompressed byte length,
 * and reverses it; UserPrefs stores its file this way. UserSettings holds on/off options and saves
 * them through UserPrefs as integers 1 or 0. Instance finds the existing UserSettings or creates
 * one that loads its values and survives scene loads, and Update saves whenever SetPersist is set.
 */
using System.Security.Cryptography;
using System.IO;
using System;
using UnityEngine;
using Unity.IO.Compression;


public static class StringCompresser {
	public static string Compress(string text)
	{
		// http://stackoverflow.com/questions/7322541/easiest-way-to-compress-string-in-c-sharp

		byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
		var memoryStream = new MemoryStream();

		// leaveOpen is true so the memory stream is still readable after the gzip stream is
		// disposed, which writes its final block.
		using (var gZipStream = new GZipStream(memoryStream, Unity.IO.Compression.CompressionMode.Compress, true)) {
			gZipStream.Write(buffer, 0, buffer.Length);
		}
		memoryStream.Position = 0;

		var compressedData = new byte[memoryStream.Length];
		memoryStream.Read(compressedData, 0, compressedData.Length);

		// Layout: four header bytes holding the UTF-8 length, then the gzip data; e.g. "héllo" is
		// 6 bytes, so the header holds 6.
		var gZipBuffer = new byte[compressedData.Length + 4];
		Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
		Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);

		return Convert.ToBase64String(gZipBuffer);
	}

	public static string Decompress(string compressedText)
	{
		// http://stackoverflow.com/questions/7322541/easiest-way-to-compress-string-in-c-sharp

		byte[] gZipBuffer = Convert.FromBase64String(compressedText);
		using (var memoryStream = new MemoryStream())  {
			// The header length sizes the output buffer; the loop reads until the buffer is full
			// or the stream ends, and any unfilled bytes stay zero.
			int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
			memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

			var buffer = new byte[dataLength];

			memoryStream.Position = 0;
			using (var gZipStream = new GZipStream(memoryStream, Unity.IO.Compression.CompressionMode.Decompress))  {
				int totalRead = 0;
				while (totalRead < buffer.Length) {
					int read = gZipStream.Read(buffer, totalRead, buffer.Length - totalRead);
					if (read <= 0) break;
					totalRead += read;
				}
			}

			return System.Text.Encoding.UTF8.GetString(buffer);
		}
	}
}

[Serializable]
public class UserSettings : MonoBehaviour
{
    public bool MusicEnabled = false;
    public bool AmbientEnabled = false;
    public bool SoundEffectsEnabled = false;
    public bool AIPreviewsEnabled = false;
    public bool IntroVideoEnabled = false;
    public bool CombatPreviewEnabled = false;
    public bool RestoreStateEnabled = false;
    public bool SetPersist = false;

	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
        // SavePreferences clears SetPersist, so setting it true saves once, on the next frame.
        if (SetPersist)
        {
            SavePreferences();
        }

	}
    public void LoadPreferences()
    {
        
        // A missing key reads as 0, so every option is off until it has been saved as 1.
        MusicEnabled = UserPrefs.GetInt("MusicEnabled", 0) > 0;
        AmbientEnabled = UserPrefs.GetInt("AmbientEnabled", 0) > 0;
        SoundEffectsEnabled = UserPrefs.GetInt("SoundEffectsEnabled", 0) > 0;
        CombatPreviewEnabled = UserPrefs.GetInt("CombatPreviewEnabled",0) > 0;
        AIPreviewsEnabled = UserPrefs.GetInt("AIPreviewsEnabled", 0) > 0;
        IntroVideoEnabled = UserPrefs.GetInt("IntroVideoEnabled", 0) > 0;
        RestoreStateEnabled = UserPrefs.GetInt("RestoreStateEnabled", 0) > 0;
        

    }

    public void SavePreferences()
    {
        // Each SetInt rewrites the whole preference file, so one save writes it seven times.
        UserPrefs.SetInt("MusicEnabled", MusicEnabled?1:0);
        UserPrefs.SetInt("AmbientEnabled", AmbientEnabled?1:0);
        UserPrefs.SetInt("SoundEffectsEnabled", SoundEffectsEnabled?1:0);
        UserPrefs.SetInt("CombatPreviewEnabled",CombatPreviewEnabled?1:0);
        UserPrefs.SetInt("AIPreviewsEnabled", AIPreviewsEnabled?1:0);
        UserPrefs.SetInt("IntroVideoEnabled", IntroVideoEnabled?1:0);
        UserPrefs.SetInt("RestoreStateEnabled", RestoreStateEnabled?1:0);
        SetPersist = false;

    }

    /// <summary>
    /// An existing instance is returned as it is; only a newly created one loads the saved
    /// preferences.
    /// </summary>
    public static UserSettings Instance()
    {
        UserSettings gameSetup = FindObjectOfType(typeof(UserSettings)) as UserSettings;
        if (gameSetup == null)
        {
            GameObject gameSetupGO = new GameObject("UserSettings");
            gameSetup = gameSetupGO.AddComponent("UserSettings") as UserSettings;
            gameSetup.LoadPreferences();
            DontDestroyOnLoad(gameSetupGO);
        }

        return gameSetup;
    }

}
