// Stand-in for the game (global namespace): HUD, pause menu, main menu and the key-binding settings.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Stands in for the game's in-round HUD.
public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }
    public TextMeshProUGUI weightCounter, debugText, utilitySlotKeyText, batteryInventoryNumber, chatText, typingIndicator;
    public Image[] itemSlotIcons = new Image[4], itemSlotIconFrames = new Image[4];
    public Image itemOnlySlotIcon, itemOnlySlotIconFrame, batteryIcon, batteryMeter, compassImage, PTTIcon;
    public CanvasGroup selfRedCanvasGroup;
    public TMP_InputField chatTextField;
    public HUDElement PlayerInfo = new(), Inventory = new(), Chat = new();

    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
}

// Stands in for the game's group of HUD graphics that fade together.
[System.Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
}

// Stands in for the game's in-round pause menu.
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)] public void OpenQuickMenu() { isMenuOpen = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CloseQuickMenu() { isMenuOpen = false; }
}

// Stands in for the game's main menu.
public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public AudioSource MenuAudio;
    public AudioClip menuMusic;

    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { }
}

// Stands in for the game's key-binding page of the settings.
public class KepRemapPanel : MonoBehaviour
{
    public GameObject keyRemapSlotPrefab;
    public Transform keyRemapContainer;
    public List<GameObject> keySlots = new();
    // Builds one row per game action from the slot prefab, titled with the action's name, stacked down the container by the prefab's height.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadKeybindsUI()
    {
        var actions = UnityEngine.InputSystem.InputSystem.actions?.actions;
        if (actions == null || keyRemapSlotPrefab == null) return;
        RectTransform prefab = keyRemapSlotPrefab.GetComponent<RectTransform>();
        for (int i = 0; i < actions.Count; i++)
        {
            GameObject slot = Instantiate(keyRemapSlotPrefab, keyRemapContainer);
            slot.GetComponent<RectTransform>().anchoredPosition = prefab.anchoredPosition - new Vector2(0f, prefab.sizeDelta.y * i);
            slot.GetComponentInChildren<TextMeshProUGUI>(true).text = actions[i].name;
            keySlots.Add(slot);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UnloadKeybindsUI() { }
}

// Stands in for the game's single settings row.
public class SettingsOption : MonoBehaviour
{
    public bool gamepadOnlyRebinding;
    public TextMeshProUGUI currentlyUsedKeyText;
    public GameObject waitingForInput;

    [MethodImpl(MethodImplOptions.NoInlining)] public void StartRebindKey() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetBindingToCurrentSetting() { }
}

// Stands in for the game's settings store.
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }
    bool changesNotApplied;

    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveChangedSettings() => changesNotApplied = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DiscardChangedSettings() => changesNotApplied = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetAllKeybinds() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void CancelRebind(UnityEngine.InputSystem.InputAction action = null) { }
    void SetChangesNotAppliedTextVisible(bool visible = true) => changesNotApplied = visible;
}
