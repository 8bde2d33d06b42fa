// Stand-in for the game's backpacks: Backpack, BackpackSlot, BackpackReference, BackpackData, BackpackVisuals.
using UnityEngine;
using Zorro.Core;

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, SpecialBackpack, Fannypack }
    public BackpackType backpackType;
}

public class BackpackData
{
    public ItemSlot[] itemSlots;
    public BackpackData(int slots = 4)
    {
        itemSlots = new ItemSlot[slots];
        for (int i = 0; i < slots; i++) itemSlots[i] = new ItemSlot();
    }
}

// The item objects shown inside a backpack, one per slot of its data.
public class BackpackVisuals
{
    public Item[] spawnedItems;
    public BackpackVisuals(int slots = 4) { spawnedItems = new Item[slots]; }

    public bool TryGetSpawnedItem(byte slotID, out Item item)
    {
        item = slotID < spawnedItems.Length ? spawnedItems[slotID] : null;
        return item != null;
    }
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Backpack;
    public BackpackData backpackData;
    public BackpackVisuals visuals;

    protected override void Awake()
    {
        base.Awake();
        backpackData = new BackpackData();
        visuals = new BackpackVisuals(backpackData.itemSlots.Length);
    }

    // Picking a backpack up puts it on the back when that slot is free, else in the hands.
    public override void Interact(Character interactor)
    {
        BackpackSlot slot = interactor != null && interactor.player != null ? interactor.player.GetBackpackSlot() : null;
        if (slot != null && slot.IsEmpty()) Wear(interactor);
        else base.Interact(interactor);
    }

    public void Wear(Character interactor)
    {
        BackpackSlot slot = interactor != null && interactor.player != null ? interactor.player.GetBackpackSlot() : null;
        if (slot == null || !slot.IsEmpty()) { DenyPickupRPC(); return; }
        slot.prefab = this;
        slot.backpackType = backpackType;
        holderCharacter = interactor;
        gameObject.SetActive(false);
    }

    // Puts a world item into the first free slot of this backpack; the item stays in the world, InBackpack.
    public bool Stash(Item item)
    {
        ItemSlot[] slots = backpackData.itemSlots;
        for (byte i = 0; i < slots.Length; i++)
        {
            if (!slots[i].IsEmpty()) continue;
            slots[i].prefab = item;
            visuals.spawnedItems[i] = item;
            item.itemState = ItemState.InBackpack;
            item.holderCharacter = null;
            item.backpackReference = Optionable<BackpackReference>.Some(BackpackReference.GetFromBackpackItem(this));
            item.transform.position = transform.position;
            item.gameObject.SetActive(true);
            return true;
        }
        return false;
    }
}

public struct BackpackReference
{
    public Backpack backpack;

    public static BackpackReference GetFromEquippedBackpack(Character character)
    {
        BackpackSlot slot = character != null && character.player != null ? character.player.GetBackpackSlot() : null;
        return new BackpackReference { backpack = slot != null ? slot.prefab as Backpack : null };
    }

    public static BackpackReference GetFromBackpackItem(Item item) => new BackpackReference { backpack = item as Backpack };

    public BackpackVisuals GetVisuals() => backpack != null ? backpack.visuals : null;
    public BackpackData GetData() => backpack != null ? backpack.backpackData : null;

    // Takes an item out of this backpack (its slot is emptied).
    public void Remove(Item item)
    {
        BackpackVisuals v = GetVisuals();
        BackpackData d = GetData();
        if (v == null || d == null) return;
        for (int i = 0; i < v.spawnedItems.Length; i++)
            if (v.spawnedItems[i] == item) { v.spawnedItems[i] = null; d.itemSlots[i].EmptyOut(); }
    }
}
