// Stand-in for the game (GameNetcodeStuff): the player controller every player body carries.
#nullable disable
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    // Stands in for the game's player controller.
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId, playerClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, isHostPlayerObject, isInHangarShipRoom, isInsideFactory, isInElevator;
        public int health = 100, currentSuitID, currentItemSlot;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObjectServer, ItemOnlySlot;
        public bool isHoldingObject, twoHanded, activatingItem, isGrabbingObjectAnimation, queueDiscardObject;
        public float grabDistance = 3f, grabObjectAnimationTime = 0.4f, carryWeight = 1f, movementSpeed = 4.6f, sprintMeter = 1f, sprintTime = 11f, lookSensitivity = 0.4f;
        public bool isSprinting, isExhausted, isCrouching, isClimbingLadder, isFallingFromJump, isFallingNoJump, isTypingChat;
        public bool inTerminalMenu, inSpecialInteractAnimation, inSpecialMenu, inAnimationWithEnemy, inVehicleAnimation, inShockingMinigame;
        public bool enteringSpecialAnimation, specialCharacterAnimation, setVehicleAnimation, holdingWalkieTalkie, performingEmote;
        public bool disableMoveInput, disableLookInput;
        public Vector2 moveInputVector;
        public Camera gameplayCamera, visorCamera;
        public Transform thisPlayerBody, playerGlobalHead, upperSpine, localVisor, localItemHolder, serverItemHolder;
        public Transform[] bodyParts;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;
        public AudioSource itemAudio;
        public Light helmetLight;
        public DeadBodyInfo deadBody;
        public QuickMenuManager quickMenuManager;
        public InteractTrigger hoveringOverTrigger, currentTriggerInAnimationWith;
        public TextMeshProUGUI cursorTip;
        public Image cursorIcon, sprintMeterUI;

        // Private state the plug-in reaches by name.
        Vector3 walkForce, positionOfDeath;
        float cameraUp, sprintMultiplier = 1f;
        bool isJumping, throwingObject, waitingToDropItem, grabbedObjectValidated, grabInvalidated;
        int interactableObjectsMask = 832;
        GrabbableObject currentlyGrabbingObject;
        Coroutine grabObjectCoroutine;

        // The local player's input callbacks are bound to the game's actions while it lives.
        void Start() { if (GameNetworkManager.Instance?.localPlayerController == this) BindInput(true); }
        void OnDestroy() => BindInput(false);
        void BindInput(bool on)
        {
            void Bind(string action, System.Action<InputAction.CallbackContext> callback)
            {
                InputAction a = InputSystem.actions?.FindAction(action);
                if (a == null) return;
                if (on) a.performed += callback; else a.performed -= callback;
            }
            Bind("Interact", Interact_performed); Bind("Discard", Discard_performed); Bind("OpenMenu", OpenMenu_performed); Bind("Crouch", Crouch_performed);
            Bind("Jump", Jump_performed); Bind("ActivateItem", ActivateItem_performed); Bind("ItemSecondaryUse", ItemSecondaryUse_performed);
            Bind("ItemTertiaryUse", ItemTertiaryUse_performed); Bind("UseUtilitySlot", UseUtilitySlot_performed); Bind("ScrollMouse", ScrollMouse_performed);
        }

        // Movement and sprint for one frame: five carryWeight reads, three isSprinting stores, one movementSpeed read.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!isPlayerControlled || isPlayerDead) { isSprinting = false; return; }
            if (IsOwner && GameNetworkManager.Instance?.localPlayerController == this)
            {
                moveInputVector = InputSystem.actions?.FindAction("Move")?.ReadValue<Vector2>() ?? default;
                SetHoverTipAndCurrentInteractTrigger();
                if (InputSystem.actions?.FindAction("Interact")?.IsPressed() == true) ClickHoldInteraction();
            }
            if (isExhausted || carryWeight > 2.5f) isSprinting = false;
            else isSprinting = !disableMoveInput && !isCrouching && moveInputVector.y > 0f && sprintMeter > 0.3f && InputSystem.actions?.FindAction("Sprint")?.IsPressed() == true;
            sprintMultiplier = Mathf.Lerp(sprintMultiplier, isSprinting ? 2.25f : 1f, Time.deltaTime);
            float weightSlow = Mathf.Clamp(carryWeight - 1f, 0f, 1.5f);
            float speed = movementSpeed / carryWeight * sprintMultiplier;
            if (isSprinting) sprintMeter = Mathf.Clamp01(sprintMeter - Time.deltaTime / sprintTime * carryWeight);
            else sprintMeter = Mathf.Clamp01(sprintMeter + Time.deltaTime / (sprintTime + 4f * weightSlow));
            if (sprintMeter <= 0.05f * carryWeight) isExhausted = true;
            walkForce = disableMoveInput ? Vector3.zero : new Vector3(moveInputVector.x, 0f, moveInputVector.y) * speed;
            if (thisPlayerBody != null) thisPlayerBody.position += thisPlayerBody.rotation * walkForce * Time.deltaTime;
        }

        // Stamina recovers from exhaustion once the meter refills: one carryWeight read.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (!isPlayerControlled || isPlayerDead) return;
            if (isExhausted && sprintMeter > 0.2f * carryWeight) isExhausted = false;
            if (!inTerminalMenu && gameplayCamera != null) PlayerLookInput();
        }

        // Turns the body and tilts the camera by the Look action: one Vector2 ReadValue.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PlayerLookInput()
        {
            if (disableLookInput || quickMenuManager != null && quickMenuManager.isMenuOpen) return;
            InputAction look = InputSystem.actions?.FindAction("Look");
            if (look == null) return;
            Vector2 delta = look.ReadValue<Vector2>() * lookSensitivity * 0.008f * 60f;
            if (thisPlayerBody != null) thisPlayerBody.rotation *= Quaternion.Euler(0f, delta.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - delta.y, -80f, 60f);
            gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
        }

        // Looks for a grabbable object in reach: one Raycast(Ray, out hit, float, int) and one Linecast(from, to, mask, query).
        [MethodImpl(MethodImplOptions.NoInlining)]
        void BeginGrabObject()
        {
            if (!isPlayerControlled || isGrabbingObjectAnimation || inSpecialInteractAnimation || gameplayCamera == null) return;
            Transform eye = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, grabDistance, interactableObjectsMask) || hit.collider.tag != "PhysicsProp") return;
            GrabbableObject item = hit.collider.transform.gameObject.GetComponent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || Physics.Linecast(eye.position, item.transform.position, 1 << 8, QueryTriggerInteraction.Ignore)) return;
            if (FirstEmptyItemSlot(item) < 0) return;
            currentlyGrabbingObject = item;
            grabbedObjectValidated = grabInvalidated = false;
            isGrabbingObjectAnimation = true;
            SetSpecialGrabAnimationBool(true, item);
            grabObjectCoroutine = StartCoroutine(GrabObject(item));
        }

        // The server takes the grab at once: the grabber owns the item and holds it in the first empty slot; the animation ends after grabObjectAnimationTime.
        IEnumerator GrabObject(GrabbableObject item)
        {
            item.NetworkObject?.ChangeOwnership(actualClientId);
            SwitchToItemSlot(FirstEmptyItemSlot(item), item);
            AddWeight(item, 1f);
            item.playerHeldBy = this; item.isHeld = item.heldByPlayerOnServer = true; item.isPocketed = false; item.parentObject = localItemHolder;
            grabbedObjectValidated = true;
            yield return new WaitForSeconds(grabObjectAnimationTime);
            isGrabbingObjectAnimation = false; currentlyGrabbingObject = null; grabObjectCoroutine = null;
            SetSpecialGrabAnimationBool(false, item);
        }

        // Picks what the player looks at — an item to grab or an interact trigger — and its hover tip: two Raycast(Ray, out hit, float, int) and one Linecast.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetHoverTipAndCurrentInteractTrigger()
        {
            hoveringOverTrigger = null;
            if (isGrabbingObjectAnimation || gameplayCamera == null) return;
            Transform eye = gameplayCamera.transform;
            Ray interactRay = new Ray(eye.position, eye.forward);
            bool pointed = Physics.Raycast(interactRay, out RaycastHit hit, grabDistance, interactableObjectsMask);
            if (pointed && hit.collider.tag == "PhysicsProp" && !Physics.Linecast(eye.position, hit.point, 1 << 8, QueryTriggerInteraction.Ignore))
            {
                GrabbableObject item = hit.collider.gameObject.GetComponent<GrabbableObject>();
                if (cursorTip != null && item != null) cursorTip.text = "Grab : [E]";
                return;
            }
            if (pointed && hit.collider.tag == "InteractTrigger") hoveringOverTrigger = hit.collider.GetComponent<InteractTrigger>();
            // A trigger behind an item out of sight is still found on the trigger layer.
            else if (Physics.Raycast(interactRay, out hit, grabDistance, 1 << 9)) hoveringOverTrigger = hit.collider.GetComponent<InteractTrigger>();
            if (cursorTip != null) cursorTip.text = hoveringOverTrigger != null ? hoveringOverTrigger.hoverTip : "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null) { if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Grab", setTrue); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        int FirstEmptyItemSlot(GrabbableObject forItem = null)
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (slot < 0 || slot >= ItemSlots.Length) return;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
        }

        // Health loss; the seventh argument is the push the hit gives.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // The stub ignores hasDamageSFX, callRPC, fallDamage and force. It plays no sound,
            // updates no HUD and makes no server call, while in the game the hit shows on the
            // local player's health display and, with callRPC, is synced through
            // DamagePlayerServerRpc. Health is clamped to 0..100, so a hit of 30 on 20 health
            // gives 0 and kills.
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            positionOfDeath = transform.position;
            isPlayerDead = true;
            health = 0;
            if (spawnBody) SpawnDeadBody((int)playerClientId, bodyVelocity, (int)causeOfDeath, this, deathAnimation);
        }

        // The player's ragdoll stays where they died: the body's mesh on bones of its own, one rigid part per body part.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController, int deathAnimation = 0, Transform overridePosition = null)
        {
            PlayerControllerB p = deadPlayerController;
            DeadBodyInfo body = p.deadBody = new GameObject("PlayerRagdoll").AddComponent<DeadBodyInfo>();
            body.playerScript = p;
            body.transform.SetPositionAndRotation(overridePosition != null ? overridePosition.position : p.transform.position, p.transform.rotation);
            body.bodyParts = (p.bodyParts ?? new Transform[0]).Select(part => { Rigidbody r = new GameObject(part.name).AddComponent<Rigidbody>(); r.transform.SetParent(body.transform, false); r.transform.position = part.position; return r; }).ToArray();
            if (p.thisPlayerModel == null) return;
            SkinnedMeshRenderer model = p.thisPlayerModel, skin = new GameObject(model.name).AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(body.transform, false);
            skin.sharedMesh = model.sharedMesh;
            Dictionary<Transform, Transform> bones = model.bones.Where(b => b != null).ToDictionary(b => b, b => new GameObject(b.name).transform);
            foreach (var pair in bones) { pair.Value.SetParent(pair.Key.parent != null && bones.TryGetValue(pair.Key.parent, out Transform up) ? up : skin.transform, false); pair.Value.localPosition = pair.Key.localPosition; pair.Value.localRotation = pair.Key.localRotation; }
            skin.bones = model.bones.Select(b => b != null ? bones[b] : null).ToArray();
            skin.rootBone = model.rootBone != null && bones.TryGetValue(model.rootBone, out Transform root) ? root : null;
        }

        /// <summary>
        /// Here this only sets the health, and damageNumber is unused: nothing is networked, while
        /// in the game this call is a server RPC that passes the hit on to the other clients.
        /// </summary>
        public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount) => health = newHealthAmount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            if (currentlyHeldObjectServer == null) return;
            GrabbableObject item = currentlyHeldObjectServer;
            if (placeObject) PlaceGrabbableObject(parentObjectTo != null ? parentObjectTo.transform : null, placePosition, matchRotationOfParent, item);
            else SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, transform.position, item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1) => Release(dropObject);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject) => Release(placeObject);

        void Release(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == item) { ItemSlots[i] = null; AddWeight(item, -1f); }
            if (item != null && item.playerHeldBy == this) { item.playerHeldBy = null; item.isHeld = item.heldByPlayerOnServer = item.isPocketed = false; item.parentObject = null; }
            if (currentlyHeldObjectServer == item) currentlyHeldObjectServer = null;
            isHoldingObject = currentlyHeldObjectServer != null;
            twoHanded = false;
        }

        // Each item carried adds its weight above 1 (clamped to 1..10).
        void AddWeight(GrabbableObject item, float sign) { if (item?.itemProperties != null) carryWeight = Mathf.Clamp(carryWeight + sign * (item.itemProperties.weight - 1f), 1f, 10f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            foreach (GrabbableObject item in ItemSlots) if (item != null) SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, transform.position, item);
        }

        public void DestroyItemInSlotAndSync(int itemSlot) { if (itemSlot >= 0 && itemSlot < ItemSlots.Length && ItemSlots[itemSlot] is { } item) { Release(item); item.NetworkObject?.Despawn(); } }
        /// <summary>
        /// Empty in this stub; in the game it turns the player's critically injured state on or
        /// off.
        /// </summary>
        public void MakeCriticallyInjured(bool enable) { }
        // Sees a point in range, at most `width` degrees off where the camera looks, with no wall in between.
        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f)
        {
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            return Vector3.Distance(eye.position, pos) < range && Vector3.Angle(eye.forward, pos - eye.position) <= width && !Physics.Linecast(eye.position, pos, 1 << 8, QueryTriggerInteraction.Ignore);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] void PlayerHitGroundEffects() { isFallingFromJump = isFallingNoJump = false; if (thisController != null) thisController.isGrounded = true; }
        // A jump rises for a quarter second, falls for another, then lands: the controller is off the ground meanwhile.
        [MethodImpl(MethodImplOptions.NoInlining)] IEnumerator PlayerJump() { isJumping = true; if (thisController != null) thisController.isGrounded = false; yield return new WaitForSeconds(.25f); isJumping = false; isFallingFromJump = true; yield return new WaitForSeconds(.25f); PlayerHitGroundEffects(); }
        // While Interact is held on a hold trigger, the hold fills; once full, the trigger is used.
        [MethodImpl(MethodImplOptions.NoInlining)] void ClickHoldInteraction() { if (hoveringOverTrigger != null && hoveringOverTrigger.holdInteraction && !hoveringOverTrigger.HoldInteractNotFilled()) hoveringOverTrigger.Interact(thisPlayerBody); }

        // Input callbacks the game binds to its actions.
        // Interact grabs the item pointed at; with none, it uses the trigger pointed at unless that needs a hold.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || isGrabbingObjectAnimation) return;
            BeginGrabObject();
            if (!isGrabbingObjectAnimation && hoveringOverTrigger != null && !hoveringOverTrigger.holdInteraction) hoveringOverTrigger.Interact(thisPlayerBody);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] void Look_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] void Jump_performed(InputAction.CallbackContext context) { if (context.performed && !isJumping && !isFallingFromJump && !isCrouching && !inSpecialInteractAnimation) StartCoroutine(PlayerJump()); }
        [MethodImpl(MethodImplOptions.NoInlining)] void Crouch_performed(InputAction.CallbackContext context) { if (!context.performed) return; isCrouching = !isCrouching; if (thisController != null) { thisController.height = isCrouching ? 1.5f : 2.5f; thisController.center = Vector3.up * (thisController.height / 2); } }
        [MethodImpl(MethodImplOptions.NoInlining)] void Discard_performed(InputAction.CallbackContext context) { if (context.performed) DiscardHeldObject(); }
        [MethodImpl(MethodImplOptions.NoInlining)] void UseUtilitySlot_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] void ActivateItem_performed(InputAction.CallbackContext context) { if (context.performed && !isGrabbingObjectAnimation && currentlyHeldObjectServer != null) currentlyHeldObjectServer.UseItemOnClient(); }
        /// <summary>
        /// Empty in this stub; in the game secondary and tertiary use are passed on to the held
        /// item.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] void ItemSecondaryUse_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] void ItemTertiaryUse_performed(InputAction.CallbackContext context) { }
        /// <summary>
        /// Empty in this stub; in the game scrolling switches the current item slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] void ScrollMouse_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] void SpeedCheat_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)] void OpenMenu_performed(InputAction.CallbackContext context) { if (!context.performed || quickMenuManager == null) return; if (quickMenuManager.isMenuOpen) quickMenuManager.CloseQuickMenu(); else quickMenuManager.OpenQuickMenu(); }
    }
}

// Stands in for the game's causes of death.
public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast }
