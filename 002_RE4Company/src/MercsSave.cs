/*
 * Serializable save records: one MercSaveData holds Ashley, a SavedMerc per player with loadout
 * and native items, ship cargo and shared storage.
 */
namespace RE4Company;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class MercSaveData {
    /// <summary>
    /// Newly created saves start at version 1.
    /// </summary>
    public int Version = 1;
    public SavedAshley Ashley = new();
    public List<SavedMerc> Players = new();
    public List<LootFrame> ShipCargo = new();
    public SharedStorageData Storage = new();
}

[Serializable]
public sealed class SavedMerc {
    public int Character;
    public bool OutfitMode;
    public string Identity = "";
    public string CharacterId = "";
    public string OutfitSuit = "";
    public Loadout Inventory = new();
    public List<SavedNativeItem> Native = new();
}

[Serializable]
public sealed class SavedNativeItem {
    public string CaseId = "";
    public string Definition = "";
    public string Kind = "";
    /// <summary>
    /// -1 is the default until a ship index is set.
    /// </summary>
    public int ShipIndex = -1;
    public int Scrap;
    public int Data;
    public Vector3 WorldPosition;
}
