/*
 * Marks the storage furniture as active while it is enabled. On enable it places it beside the
 * middle of the ship floor, unless the unlockable has already been moved.
 */
using UnityEngine;

namespace RE4Company;

internal sealed class StorageTarget : MonoBehaviour
{
    void OnEnable()
    {
        StorageFurniture.Active = this;
        StorageFurniture.ConfigurePlacement(this);
        StartOfRound round = StartOfRound.Instance;
        // Placement needs the round and a valid unlockable id.
        if (round == null || StorageFurniture.Id < 0) return;
        UnlockableItem unlockable = round.unlockablesList.unlockables[StorageFurniture.Id];
        AutoParentToShip parent = GetComponent<AutoParentToShip>();
        if (parent != null && !unlockable.hasBeenMoved)
        {
            Vector3 origin = round.middleOfShipNode.position + round.elevatorTransform.right * 0.7f;
            if (PickupGrounding.TryFloor(origin, out Vector3 grounded)) origin = grounded;
            // The grounded point is stored in elevator-local space, as both the offset and the
            // start.
            parent.positionOffset = parent.startingPosition = round.elevatorTransform.InverseTransformPoint(origin);
        }
    }
    void OnDisable()
    {
        // The reference is cleared only if no newer instance has replaced it.
        if (StorageFurniture.Active == this) StorageFurniture.Active = null;
    }
}
