// Stand-in for the game's Player (a scout's inventory), Bodypart, CharacterInteractible, FrogTongue and Ascents.
using Photon.Pun;
using UnityEngine;

// Slots hold the item objects themselves, kept inactive while stowed. AddItem must stay Player's member 16
// (fields, properties and methods in order) so that AddToSlot compiles to <AddItem>g__AddToSlot|16_0, the name the
// plug-in patches: adding or removing a member above AddItem breaks that patch. The four padding fields below
// are there for that alone.
public class Player : MonoBehaviour
{
    public const byte BackpackSlotID = 3;
    public const byte TempSlotID = 250;
    public static Player localPlayer;
    public ItemSlot[] itemSlots;
    public ItemSlot tempFullSlot;
    public BackpackSlot backpackSlot;
    public Character character;
    private int padding1, padding2, padding3, padding4;

    private void Awake()
    {
        character = GetComponent<Character>();
        itemSlots = new ItemSlot[3];
        for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot();
        tempFullSlot = new ItemSlot();
        backpackSlot = new BackpackSlot();
    }

    private void OnDestroy()
    {
        if (localPlayer == this) localPlayer = null;
    }

    public BackpackSlot GetBackpackSlot() => backpackSlot;

    // 0-2: item slots, 3: backpack slot, 250: temporary slot.
    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID == TempSlotID) return tempFullSlot;
        if (slotID == BackpackSlotID) return backpackSlot;
        return slotID < itemSlots.Length ? itemSlots[slotID] : null;
    }

    public bool HasEmptySlot(ushort itemID)
    {
        foreach (ItemSlot slot in itemSlots)
            if (slot != null && slot.IsEmpty()) return true;
        return false;
    }

    // Puts the item object into the first empty item slot (as itemSlots is when AddToSlot runs); false when full.
    public bool AddItem(Item item)
    {
        if (item == null) return false;
        return AddToSlot(item);

        bool AddToSlot(Item toAdd)
        {
            foreach (ItemSlot slot in itemSlots)
            {
                if (slot == null || !slot.IsEmpty()) continue;
                slot.prefab = toAdd;
                return true;
            }
            return false;
        }
    }
}

// A body part: a hard hit hurts.
public class Bodypart : MonoBehaviour
{
    private Character character;

    private void Awake() => character = GetComponentInParent<Character>();

    public void OnCollisionEnter(Collision collision)
    {
        if (collision != null && collision.relativeVelocity.magnitude > 10f)
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.1f);
    }
}

// Interacting with a scout: eat it when it may be eaten, else carry it when it is passed out.
public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    private void Awake() => character = GetComponent<Character>();

    public void Interact_CastFinished(Character interactor)
    {
        if (interactor == null || interactor == character) return;
        if (character.CouldBeEatenBy(interactor.player))
            interactor.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, 1f);
        else if (character.data.passedOut || character.data.fullyPassedOut)
        {
            interactor.data.carriedPlayer = character;
            character.data.carrier = interactor;
        }
    }
}

// The frog's tongue: its actions on the scout it holds.
public class FrogTongue : MonoBehaviour
{
    public enum FrogActionType { AddPoison }
    public float poisonAmount = 0.25f;

    public void RPCA_FrogAction(PhotonView view, FrogActionType action)
    {
        Character target = view != null ? view.GetComponent<Character>() : null;
        if (target != null && action == FrogActionType.AddPoison)
            target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonAmount);
    }
}

// The ascent (difficulty) chosen for the run.
public static class Ascents
{
    public static float etcDamageMultiplier = 1f;
}
