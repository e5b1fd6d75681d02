/*
 * Holds small viewmodel rule checks, a PCM WAV parser and the serializable weapon-to-hand binding
 * catalog. WaveData.Read checks the RIFF layout chunk by chunk and returns interleaved float
 * samples, throwing InvalidDataException on anything it cannot handle.
 */
using System;
using System.Text;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;

namespace RE4Company;

public static class ViewModelRules
{
    public const float TreasureHeight = .05f;
    /// <summary>
    /// Inclusive range: ids 6 through 17 count, 18 does not.
    /// </summary>
    public static bool ArmBone(int id) => id is >= 6 and <= 17;
    /// <summary>
    /// True only when all three values reach at least .55.
    /// </summary>
    public static bool Triangle(float a, float b, float c) => a >= .55f && b >= .55f && c >= .55f;
    public static bool Camera(bool local, bool merc, bool firstPerson, bool living) => local && merc && firstPerson && living;
}

public sealed class WaveData
{
    public int Channels;
    public int Rate;
    public float[] Samples = Array.Empty<float>();

    public static WaveData Read(byte[] file)
    {
        using BinaryReader reader = new(new MemoryStream(file), Encoding.ASCII);
        if (file.Length < 12 || new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Missing RIFF header");
        int size = reader.ReadInt32();
        // The RIFF size counts bytes after the first 8, so the file must hold at least size + 8
        // bytes.
        if (size < 4 || size + 8L > file.Length || new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid WAVE header");
        int channels = 0, rate = 0, bits = 0;
        byte[]? data = null;
        // Walks chunks while an 8-byte chunk header still fits inside the RIFF body.
        while (reader.BaseStream.Position + 8 <= size + 8L)
        {
            string id = new(reader.ReadChars(4));
            int chunk = reader.ReadInt32();
            long next = reader.BaseStream.Position + chunk;
            if (chunk < 0 || next > size + 8L) throw new InvalidDataException("Truncated wave chunk");
            if (id == "fmt ")
            {
                // The format code must be 1 (plain PCM); the byte rate and block align fields are
                // read and dropped.
                if (chunk < 16 || reader.ReadInt16() != 1) throw new InvalidDataException("Only PCM WAV is supported");
                channels = reader.ReadInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16();
            }
            else if (id == "data") data = reader.ReadBytes(chunk);
            // RIFF pads chunks to even length, so an odd-sized chunk skips one extra byte.
            reader.BaseStream.Position = next + (chunk & 1);
        }
        if (data == null || data.Length == 0 || channels is < 1 or > 8 || rate is < 8000 or > 192000 ||
            (bits != 8 && bits != 16) || data.Length % (channels * (bits / 8)) != 0) throw new InvalidDataException("Invalid PCM format/data");
        float[] samples = new float[data.Length / (bits / 8)];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = bits == 16 ? (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f : (data[i] - 128) / 128f;
        return new() { Channels = channels, Rate = rate, Samples = samples };
    }
}

[Serializable]
public sealed class WeaponHandBinding
{
    public int weapon;
    public string character = "";
    public string right = "";
    public string left = "";
}

[Serializable]
public sealed class WeaponHandCatalog
{
    public WeaponHandBinding[] bindings = Array.Empty<WeaponHandBinding>();
}
