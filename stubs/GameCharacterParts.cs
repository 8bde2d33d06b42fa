// Stand-in for the game's character parts: afflictions (statuses), movement, input, animations (emotes) and items in hand.
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Curse, Drowsy, Weight, Hot, Spores, Petrify }

    public Character character;
    public PhotonView photonView;
    public float[] currentStatuses = new float[System.Enum.GetValues(typeof(STATUSTYPE)).Length];
    public float hungerPerSecond = 0.005f;

    private void Awake()
    {
        character = GetComponent<Character>();
        photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        if (photonView == null || photonView.IsMine) UpdateNormalStatuses();
    }

    // Hunger grows with time.
    private void UpdateNormalStatuses()
    {
        if (!character.data.dead) AddStatus(STATUSTYPE.Hunger, hungerPerSecond * Time.deltaTime);
    }

    // Harder ascents make these statuses hit harder (Ascents.etcDamageMultiplier).
    private bool StatusAffectedByDifficultyMod(STATUSTYPE statusType) =>
        statusType == STATUSTYPE.Injury || statusType == STATUSTYPE.Poison || statusType == STATUSTYPE.Cold
        || statusType == STATUSTYPE.Hot || statusType == STATUSTYPE.Spores;

    // Adds to a status (kept within 0..1); true when it changed.
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true,
        bool notify = true, bool ignoreDifficulty = false, bool silent = false)
    {
        if (amount <= 0f || character.data.dead) return false;
        if (!ignoreDifficulty && StatusAffectedByDifficultyMod(statusType)) amount *= Ascents.etcDamageMultiplier;
        float before = currentStatuses[(int)statusType];
        currentStatuses[(int)statusType] = Mathf.Clamp01(before + amount);
        return currentStatuses[(int)statusType] != before;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        if (amount <= 0f) return;
        currentStatuses[(int)statusType] = Mathf.Max(0f, currentStatuses[(int)statusType] - amount);
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void ClearInjury() => currentStatuses[(int)STATUSTYPE.Injury] = 0f;

    public void ClearAllStatus(bool excludeCurse = false)
    {
        for (int i = 0; i < currentStatuses.Length; i++)
            if (!(excludeCurse && i == (int)STATUSTYPE.Curse)) currentStatuses[i] = 0f;
    }

    // Sets every status at once (as received from the owner).
    public void SetAll(float[] values)
    {
        for (int i = 0; i < currentStatuses.Length && i < values.Length; i++) currentStatuses[i] = Mathf.Clamp01(values[i]);
    }
}

public class CharacterMovement : MonoBehaviour
{
    private Character character;
    private bool sprintToggleEnabled, crouchToggleEnabled;
    private float waterMovementModifier = 1f;
    public float movementForce = 4f, sprintMultiplier = 1.5f, sprintStaminaPerSecond = 0.1f, jumpStamina = 0.1f;

    private void Awake() => character = GetComponent<Character>();

    // Each physics step the local scout sets its state, jumps when asked and moves along its world movement input.
    private void FixedUpdate()
    {
        CharacterData data = character.data;
        data.sinceJump += Time.fixedDeltaTime;
        data.sincePalJump += Time.fixedDeltaTime;
        if (!character.IsLocal) return;
        SetMovementState();
        if (character.input.jumpWasPressed) TryToJump();
        waterMovementModifier = data.inWater > 0f ? 0.5f : 1f;
        if (!character.CheckMovement() || data.worldMovementInput == Vector3.zero) return;
        float speed = GetMovementForce() * waterMovementModifier * (data.isSprinting ? sprintMultiplier : 1f);
        transform.position += data.worldMovementInput * (speed * Time.fixedDeltaTime);
        if (data.isSprinting) character.UseStamina(sprintStaminaPerSecond * Time.fixedDeltaTime);
    }

    // Speed in metres per second before sprint and water.
    public float GetMovementForce() => movementForce;

    private void SetMovementState()
    {
        CharacterInput input = character.input;
        CharacterData data = character.data;
        if (input.sprintToggleWasPressed) sprintToggleEnabled = !sprintToggleEnabled;
        if (input.crouchToggleWasPressed) crouchToggleEnabled = !crouchToggleEnabled;
        data.isCrouching = input.crouchIsPressed || crouchToggleEnabled;
        data.isSprinting = (input.sprintIsPressed || sprintToggleEnabled) && !data.isCrouching
            && data.currentStamina + data.extraStamina > 0f && character.CheckMovement();
    }

    public void TryToJump()
    {
        if (!character.CheckJump() || character.data.sinceJump < 0.5f) return;
        character.data.sinceJump = 0f;
        character.UseStamina(jumpStamina);
        CheckForPalJump();
    }

    // Jumping off a teammate standing within a metre is a pal jump.
    private void CheckForPalJump()
    {
        foreach (Character c in Character.AllCharacters)
            if (c != null && c != character && Vector3.Distance(c.transform.position, transform.position) < 1f)
            {
                character.data.sincePalJump = 0f;
                return;
            }
    }
}

// A scout's controls. Stand-in only: whoever plays the scout sets the held* fields (what is held on the controls);
// Sample() reads them each frame into this frame's input, press edges included.
public class CharacterInput : MonoBehaviour
{
    public Vector2 heldMovement;
    public bool holdJump, holdSprint, holdSprintToggle, holdCrouch, holdCrouchToggle, holdSlotForward, holdSlotBackward;
    public Vector2 movementInput;
    public bool jumpWasPressed, jumpIsPressed, sprintWasPressed, sprintIsPressed, sprintToggleWasPressed, sprintToggleIsPressed,
        crouchWasPressed, crouchIsPressed, crouchToggleWasPressed, selectSlotForwardWasPressed, selectSlotBackwardWasPressed;
    readonly bool[] last = new bool[7];

    bool Read(int i, bool hold, out bool isPressed)
    {
        isPressed = hold;
        bool edge = hold && !last[i];
        last[i] = hold;
        return edge;
    }

    public void Sample()
    {
        movementInput = heldMovement;
        jumpWasPressed = Read(0, holdJump, out jumpIsPressed);
        sprintWasPressed = Read(1, holdSprint, out sprintIsPressed);
        sprintToggleWasPressed = Read(2, holdSprintToggle, out sprintToggleIsPressed);
        crouchWasPressed = Read(3, holdCrouch, out crouchIsPressed);
        crouchToggleWasPressed = Read(4, holdCrouchToggle, out _);
        selectSlotForwardWasPressed = Read(5, holdSlotForward, out _);
        selectSlotBackwardWasPressed = Read(6, holdSlotBackward, out _);
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private Character character;
    private bool emoting;
    private float sinceEmoteStart;
    private int AN_EMOTE = Animator.StringToHash("Emote");
    public string currentEmote;
    public float emoteLength = 2f;

    private void Awake() => character = GetComponent<Character>();

    private void PlayEmote(string emoteName)
    {
        currentEmote = emoteName;
        emoting = true;
        sinceEmoteStart = 0f;
        character.refs.animator.Play(emoteName);
        character.refs.animator.SetBool(AN_EMOTE, true);
    }

    // Moving after half a second leaves the emote; otherwise it is removed once played out.
    private void Update()
    {
        if (!emoting) return;
        sinceEmoteStart += Time.deltaTime;
        if (sinceEmoteStart > 0.5f && character.data.worldMovementInput != Vector3.zero)
        {
            character.refs.animator.Play("Idle");
            RPCA_PlayRemove(currentEmote);
        }
        else if (sinceEmoteStart >= emoteLength) RPCA_PlayRemove(currentEmote);
    }

    public void RPCA_PlayRemove(string emoteName)
    {
        if (!emoting || emoteName != currentEmote) return;
        emoting = false;
        currentEmote = null;
        character.refs.animator.SetBool(AN_EMOTE, false);
        character.refs.animator.Play("Idle");
    }
}

// What the scout holds: slots 0-2 are item slots, 3 the backpack slot, 250 the temporary slot.
public class CharacterItems : MonoBehaviour
{
    private Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public Optionable<byte> lastSelectedSlot = Optionable<byte>.None;
    public float lastEquippedSlotTime = -10f;

    private void Awake() => character = GetComponent<Character>();

    // Scrolling goes through slots 0-3.
    private void Update()
    {
        if (!character.IsLocal) return;
        int cur = currentSelectedSlot.IsSome && currentSelectedSlot.Value <= 3 ? currentSelectedSlot.Value : -1;
        if (character.input.selectSlotForwardWasPressed) EquipSlot(Optionable<byte>.Some((byte)((cur + 1) % 4)));
        else if (character.input.selectSlotBackwardWasPressed) EquipSlot(Optionable<byte>.Some((byte)((cur + 4 - 1) % 4)));
    }

    // Holds that slot's item (None: empty hands); the item held before goes back into its slot.
    public void EquipSlot(Optionable<byte> slotID)
    {
        CharacterData data = character.data;
        if (data.currentItem != null)
        {
            data.currentItem.gameObject.SetActive(false);
            data.currentItem = null;
        }
        if (currentSelectedSlot.IsSome) lastSelectedSlot = currentSelectedSlot;
        currentSelectedSlot = slotID;
        lastEquippedSlotTime = Time.time;
        ItemSlot slot = slotID.IsSome ? character.player.GetItemSlot(slotID.Value) : null;
        if (slot == null || slot.IsEmpty()) return;
        Item item = slot.prefab;
        item.itemState = ItemState.Held;
        item.holderCharacter = character;
        item.transform.position = character.Center + transform.forward * 0.5f;
        item.gameObject.SetActive(true);
        data.currentItem = item;
    }

    // Empties that slot and leaves its item on the ground at the position.
    private void DropItemFromSlotRPC(byte slot, Vector3 position)
    {
        ItemSlot itemSlot = character.player.GetItemSlot(slot);
        if (itemSlot == null || itemSlot.IsEmpty()) return;
        Item item = itemSlot.prefab;
        itemSlot.EmptyOut();
        if (character.data.currentItem == item)
        {
            character.data.currentItem = null;
            currentSelectedSlot = Optionable<byte>.None;
        }
        item.itemState = ItemState.Ground;
        item.holderCharacter = null;
        item.transform.position = position;
        item.gameObject.SetActive(true);
    }

    // Creates that item from the item database and holds it in the temporary slot.
    private void SpawnItemInHand(string prefabName)
    {
        if (!ItemDatabase.TryGetItem(prefabName, out Item prefab)) return;
        Item item = Object.Instantiate(prefab.gameObject).GetComponent<Item>();
        item.name = prefab.name;
        item.gameObject.SetActive(false);
        if (!character.player.tempFullSlot.IsEmpty()) DropItemFromSlotRPC(250, character.Center);
        character.player.tempFullSlot.prefab = item;
        EquipSlot(Optionable<byte>.Some(250));
    }

    // The inventory just changed.
    public void OnPickupAccepted() => lastEquippedSlotTime = Time.time;

    // A climbing spike can be placed while one is held.
    public bool RaycastClimbingSpikeStart() =>
        character.data.currentItem != null && character.data.currentItem.GetComponent<ClimbingSpikeComponent>() != null;
}
