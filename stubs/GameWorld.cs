// Stand-in for the game's world: campfires, the run, loading screen, luggage and loot, emotes, camera, post-process and HUD.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;

// Lighting a campfire (the plug-in patches Light_Rpc); no fire burns here.
public class Campfire : MonoBehaviour
{
    public bool forceLit;

    public void Light_Rpc(bool updateSegment, float burningFor) { }
}

// The run's start and end (the plug-in patches both); nothing else of the run is kept here.
public class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    void Awake() => Instance = this;
    public void StartRun() { }
    public void EndGame() { }
}

public class LoadingScreenHandler : MonoBehaviour
{
    public static bool loading;
}

public enum SpawnPool { None, Normal, Urgent, Rare }

// Loot weights of an item prefab, per spawn pool.
public class LootData : MonoBehaviour
{
    public bool banInSolo;
    public Dictionary<SpawnPool, int> spawnWeights = new Dictionary<SpawnPool, int>();
    // Stand-in only: the weights of the last draw, for the host to print.
    public static Dictionary<ushort, int> lastWeights = new Dictionary<ushort, int>();

    // Draws `count` item ids from the database with the pool's weights (after validation).
    public static List<ushort> GetRandomItems(SpawnPool spawnPool, int count)
    {
        var weights = new Dictionary<ushort, int>();
        if (ItemDatabase.Instance != null)
            foreach (Item prefab in ItemDatabase.Instance.Objects)
            {
                LootData loot = prefab != null ? prefab.GetComponent<LootData>() : null;
                if (loot != null && loot.spawnWeights.TryGetValue(spawnPool, out int w)) weights[prefab.itemID] = w;
            }
        ValidateSpawnPoolDictionary(weights);
        lastWeights = weights;
        var result = new List<ushort>();
        int total = weights.Values.Sum();
        for (int i = 0; i < count && total > 0; i++)
        {
            int roll = Random.Range(0, total);
            foreach (var kv in weights)
            {
                if (roll < kv.Value) { result.Add(kv.Key); break; }
                roll -= kv.Value;
            }
        }
        return result;
    }

    // Drops items that have no positive weight or may not spawn now.
    public static void ValidateSpawnPoolDictionary(Dictionary<ushort, int> spawnPoolDictionary)
    {
        foreach (ushort id in spawnPoolDictionary.Keys.ToList())
            if (spawnPoolDictionary[id] <= 0 || !ItemDatabase.TryGetItem(id, out Item prefab) || !prefab.IsValidToSpawn())
                spawnPoolDictionary.Remove(id);
    }
}

public class Spawner : MonoBehaviourPun
{
    public SpawnPool spawnPool = SpawnPool.Normal;
    public int spawnCount = 3;
    // Stand-in only: what this spawner spawned, for the host to print.
    public List<Item> spawnedItems = new List<Item>();

    // Spawns items drawn from the loot pool, on the ground at the spawner.
    public List<Item> SpawnItems()
    {
        var items = new List<Item>();
        foreach (ushort id in LootData.GetRandomItems(spawnPool, spawnCount))
        {
            if (!ItemDatabase.TryGetItem(id, out Item prefab)) continue;
            Item item = Instantiate(prefab.gameObject).GetComponent<Item>();
            item.transform.position = transform.position + Vector3.up * 0.5f;
            item.itemState = ItemState.Ground;
            items.Add(item);
        }
        spawnedItems.AddRange(items);
        return items;
    }
}

public class Luggage : Spawner
{
    public bool opened;

    public void Interact_CastFinished(Character interactor)
    {
        if (opened) return;
        opened = true;
        SpawnItems();
    }
}

public class EmoteWheelData
{
    public string emoteName, anim;
    public EmoteWheelData(string emoteName, string anim) { this.emoteName = emoteName; this.anim = anim; }
}

public class EmoteWheel : MonoBehaviour
{
    public EmoteWheelData[] data = new EmoteWheelData[0];
}

// Camera shake: added impulses fade out over time.
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public Vector3 rotationShake;
    void Awake() => instance = this;
    public void AddRotationShake_Local_Loose(Vector3 force) => rotationShake += force;
    void Update() => rotationShake = Vector3.MoveTowards(rotationShake, Vector3.zero, rotationShake.magnitude * 5f * Time.deltaTime);
}

// Puts the main camera on the local character's look direction, with the shake, at the base field of view.
public class MainCameraMovement : MonoBehaviour
{
    public float baseFieldOfView = 70f;

    void LateUpdate()
    {
        Character c = Character.localCharacter;
        Vector3 look = c != null && c.data != null && c.data.lookDirection.sqrMagnitude > 0f ? c.data.lookDirection : Vector3.forward;
        Vector3 shake = GamefeelHandler.instance != null ? GamefeelHandler.instance.rotationShake : Vector3.zero;
        if (c != null) transform.position = c.Head;
        transform.rotation = Quaternion.LookRotation(look) * Quaternion.Euler(shake);
        if (Camera.main != null) Camera.main.fieldOfView = baseFieldOfView;
    }
}

// A post-process volume: its weight is how strongly it shows.
public class PostVolume : Behaviour
{
    public float weight;
}

// Fall effect: shows while the local character is falling.
public class FallPost : MonoBehaviour
{
    PostVolume vol;
    void Awake() => vol = gameObject.AddComponent<PostVolume>();
    void Update()
    {
        Character c = Character.localCharacter;
        vol.weight = c != null && c.data != null ? Mathf.Clamp01(c.data.fallSeconds) : 0f;
        vol.enabled = vol.weight > 0f;
    }
}

// Pass-out effect: shows while the local character is passed out.
public class PassOutPost : MonoBehaviour
{
    PostVolume vol;
    void Awake() => vol = gameObject.AddComponent<PostVolume>();
    void Update()
    {
        Character c = Character.localCharacter;
        vol.weight = c != null && c.data != null && c.data.passedOut ? 1f : 0f;
        vol.enabled = vol.weight > 0f;
    }
}

// The stamina bar: redrawn when asked; no renderer here.
public class StaminaBar
{
    public void ChangeBar() { }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public StaminaBar bar = new StaminaBar();
    public bool menuWindowOpen;
    // What the local player aims at (an item, a luggage, a rope segment...).
    public Component currentInteractable { get; set; }
    public bool windowShowingCursor => menuWindowOpen;
    public bool windowBlockingInput => menuWindowOpen;
    void Awake() => instance = this;
}
