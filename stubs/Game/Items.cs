// Stand-in for the game (global namespace): item definitions and the grabbable items the plug-in reads and patches.
#nullable disable
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Stands in for the game's item definition asset.
public class Item : ScriptableObject
{
    public string itemName;
    public float weight = 1f;
    public bool twoHanded, isScrap, requiresBattery, saveItemVariable;
    public float batteryUsage; // seconds a full battery lasts in use
    public Sprite itemIcon;
    public GameObject spawnPrefab;
}

// Stands in for the game's list of every item definition.
public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

// Stands in for the game's battery held by a battery-powered item.
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

// Stands in for the game's base class of every item a player can pick up.
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public bool grabbable = true, isHeld, isPocketed, isBeingUsed, isHeldByEnemy, isInFactory, isInShipRoom, isInElevator, heldByPlayerOnServer, hasHitGround, reachedFloorTarget, itemUsedUp;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public Transform parentObject;
    public Vector3 startFallingPosition;

    // Drains the inserted battery while the item is in use (the plug-in's transpiler rewrites the isBeingUsed read).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (isBeingUsed && itemProperties != null && itemProperties.requiresBattery && itemProperties.batteryUsage > 0f && insertedBattery != null && !insertedBattery.empty)
        {
            insertedBattery.charge = Mathf.Max(0f, insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
            insertedBattery.empty = insertedBattery.charge <= 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void LateUpdate() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DestroyObjectInHand(PlayerControllerB playerHolding) { }
    public void EnablePhysics(bool enable) { }
    public void EnableItemMeshes(bool enable) { }
    public void FallToGround(bool randomizePosition = false) { }
    public virtual int GetItemDataToSave() => 0;
    // Using the item toggles it on or off.
    public void UseItemOnClient(bool buttonDown = true) => ItemActivate(!isBeingUsed, buttonDown);
    public virtual void ItemActivate(bool used, bool buttonDown = true) { isBeingUsed = used; }
    public void SyncBatteryServerRpc(int charge)
    {
        if (insertedBattery == null) insertedBattery = new Battery(charge <= 0, charge / 100f);
        else { insertedBattery.charge = charge / 100f; insertedBattery.empty = charge <= 0; }
    }
}

// Stands in for the game's flashlight item.
public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb, flashlightBulbGlow;
    public bool usingPlayerHelmetLight;
    public int flashlightInterferenceLevel;
    public static int globalFlashlightInterferenceLevel;

    public override void ItemActivate(bool used, bool buttonDown = true) => SwitchFlashlight(used);

    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        if (flashlightBulb != null) flashlightBulb.enabled = on;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = on;
    }
}

// Stands in for the game's shotgun item.
public class ShotgunItem : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}

// Stands in for the game's stun grenade item.
public class StunGrenadeItem : GrabbableObject
{
    public bool hasExploded, spawnDamagingShockwave;
    public GameObject stunGrenadeExplosion;
    public AudioClip explodeSFX;

    // Using it throws it: it leaves the thrower's hand and lands where they look, at most 10 m ahead.
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        Transform eye = playerHeldBy != null && playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : null;
        if (eye == null) return;
        transform.position = Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 10f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? hit.point : eye.position + eye.forward * 10f;
        playerHeldBy.DiscardHeldObject(true, null, transform.position);
    }
}

// Stands in for the game's key item.
public class KeyItem : GrabbableObject { }

// Stands in for the game's shovel item.
public class Shovel : GrabbableObject
{
    // Using it swings it: what can be hit in a sweep of 0.8 m radius 1.5 m ahead of the holder's view takes one blow.
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        Transform eye = playerHeldBy != null && playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : null;
        if (eye == null) return;
        var struck = new HashSet<IHittable>();
        foreach (RaycastHit hit in Physics.SphereCastAll(eye.position, .8f, eye.forward, 1.5f, -1, QueryTriggerInteraction.Collide))
            if (hit.collider.GetComponent<IHittable>() is IHittable target && struck.Add(target)) target.Hit(1, eye.forward, playerHeldBy, true, 1);
    }
}

// Stands in for the game's jetpack item.
public class JetpackItem : GrabbableObject { }

// Stands in for the game's charging coil in the ship.
public class ItemCharger : NetworkBehaviour
{
    AudioSource zapAudio;
    Animator chargeStationAnimator;
    InteractTrigger triggerScript;

    // The coil's prompt can be used only while the local player holds a battery item (the plug-in rewrites the held-object read).
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || triggerScript == null) return;
        GrabbableObject held = player.currentlyHeldObjectServer;
        triggerScript.interactable = held != null && held.itemProperties != null && held.itemProperties.requiresBattery;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChargeItem()
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        GrabbableObject held = player?.currentlyHeldObjectServer;
        if (held == null || held.itemProperties == null || !held.itemProperties.requiresBattery) return;
        PlayChargeItemEffectServerRpc((int)player.playerClientId);
        held.SyncBatteryServerRpc(100);
    }

    void PlayChargeItemEffectServerRpc(int playerChargingItem) { }
}
