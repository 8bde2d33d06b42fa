// Stand-in for the game's items: Item, its slots, UI data, cooking, components and the item database (plus Zorro.Core.Optionable).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public enum ItemState { Ground, Held, InBackpack }

[Flags]
public enum ItemTags { None = 0, Bird = 1, Berry = 2, Mushroom = 4, Meat = 8, Rock = 16, Idol = 32 }

public class ItemInstanceData { }

public class ItemUIData { public string itemName = ""; }

public class Item : MonoBehaviour
{
    public static List<Item> ALL_ITEMS = new List<Item>();
    public ushort itemID;
    public ItemTags itemTags;
    public ItemState itemState;
    public Character holderCharacter;
    public bool blockInteraction;
    public ItemUIData UIData = new ItemUIData();
    public Item isSecretlyOtherItemPrefab;
    public Optionable<BackpackReference> backpackReference;
    public ItemInstanceData data;
    public bool isUsingPrimary, consuming;
    public float overrideProgress;
    public bool overrideForceProgress;
    public ItemActionBase[] itemActions = new ItemActionBase[0];

    public ItemCooking cooking => GetComponent<ItemCooking>();

    protected virtual void Awake()
    {
        ALL_ITEMS.Add(this);
        data = new ItemInstanceData();
        if (GetComponent<PhotonView>() == null) gameObject.AddComponent<PhotonView>();
        itemActions = GetComponents<ItemActionBase>();
        foreach (var a in itemActions) a.item = this;
        foreach (var c in GetComponents<ItemComponent>()) c.item = this;
    }

    void OnDestroy() => ALL_ITEMS.Remove(this);

    public void AddAction(ItemActionBase action)
    {
        if (!itemActions.Contains(action)) itemActions = itemActions.Append(action).ToArray();
    }

    // Picks the item up into the interactor's inventory (from the ground or from a backpack); a stowed or held one is already taken.
    public virtual void Interact(Character interactor)
    {
        if (!gameObject.activeSelf || itemState == ItemState.Held) return;
        Player player = interactor != null ? interactor.player : null;
        if (blockInteraction || player == null || !player.AddItem(this)) { DenyPickupRPC(); return; }
        if (itemState == ItemState.InBackpack && backpackReference.IsSome) backpackReference.Value.Remove(this);
        backpackReference = Optionable<BackpackReference>.None;
        gameObject.SetActive(false);
        interactor.refs.items.OnPickupAccepted();
    }

    public void DenyPickupRPC() => Debug.Log("Pickup denied: " + GetName());

    public bool CanUsePrimary() => itemState == ItemState.Held && holderCharacter != null && !consuming;

    public void StartUsePrimary()
    {
        if (CanUsePrimary()) isUsingPrimary = true;
    }

    // Ends the primary use: runs the item's actions on the holder, then a food item is eaten (leaves hand and slot).
    public void FinishCastPrimary()
    {
        if (!isUsingPrimary) return;
        isUsingPrimary = false;
        foreach (var a in itemActions) if (a) a.RunAction();
        if (IsEaten()) Consume();
    }

    bool IsEaten() => itemActions.Any(a => a is Action_RestoreHunger)
        || (itemTags & (ItemTags.Bird | ItemTags.Berry | ItemTags.Mushroom | ItemTags.Meat)) != 0;

    void Consume()
    {
        consuming = true;
        Character holder = holderCharacter;
        if (holder != null)
        {
            CharacterItems items = holder.refs.items;
            Player player = holder.player;
            if (items.currentSelectedSlot.IsSome && player != null)
            {
                ItemSlot slot = player.GetItemSlot(items.currentSelectedSlot.Value);
                if (slot != null && slot.prefab == this) slot.EmptyOut();
            }
            items.EquipSlot(Optionable<byte>.None);
            if (holder.data.currentItem == this) holder.data.currentItem = null;
        }
        holderCharacter = null;
        Destroy(gameObject);
    }

    public bool CanUseSecondary() => itemState == ItemState.Held && holderCharacter != null && !consuming;

    // Secondary uses (placing a spike...) have no effect here; the plug-in patches this call.
    public void StartUseSecondary() { }

    public string GetName() => GetItemName(data);

    public string GetItemName(ItemInstanceData data = null)
    {
        string n = UIData != null && !string.IsNullOrEmpty(UIData.itemName) ? UIData.itemName : name.Replace("(Clone)", "").Trim();
        ItemCooking c = cooking;
        return c != null && c.timesCookedLocal > 0 ? "Cooked " + n : n;
    }

    // Items banned in solo can't spawn while the local player is alone.
    public bool IsValidToSpawn()
    {
        LootData loot = GetComponent<LootData>();
        bool solo = !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1;
        return loot == null || !(loot.banInSolo && solo);
    }
}

// Base of the components an item carries (rope spools, shooters, cooking...).
public class ItemComponent : MonoBehaviourPun
{
    public Item item;
    protected virtual void Awake() { item = GetComponent<Item>(); }
}

public class ItemCooking : ItemComponent
{
    public int timesCookedLocal, preCooked;
}

public class ItemSlot
{
    public Item prefab;
    public bool IsEmpty() => prefab == null;
    public virtual void EmptyOut() => prefab = null;
}

// The item prefabs of the game, by id and by name.
public class ItemDatabase : MonoBehaviour
{
    public static ItemDatabase Instance { get; private set; }
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
    void Awake() => Instance = this;

    // Stand-in only: registers a prefab (id 0 gets the next free id). Prefabs are not world items.
    public void Add(Item prefab)
    {
        if (prefab.itemID == 0) prefab.itemID = (ushort)(itemLookup.Keys.DefaultIfEmpty((ushort)0).Max() + 1);
        Objects.Add(prefab);
        itemLookup[prefab.itemID] = prefab;
        Item.ALL_ITEMS.Remove(prefab);
    }

    public static bool TryGetItem(string prefabName, out Item prefab)
    {
        prefab = Instance == null ? null : Instance.Objects.FirstOrDefault(i => i != null && string.Equals(i.name, prefabName, StringComparison.OrdinalIgnoreCase));
        return prefab != null;
    }

    public static bool TryGetItem(ushort itemID, out Item prefab)
    {
        prefab = null;
        return Instance != null && Instance.itemLookup.TryGetValue(itemID, out prefab) && prefab != null;
    }
}

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }
        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
    }
}
