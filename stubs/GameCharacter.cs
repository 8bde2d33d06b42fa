// Stand-in for the game's characters: Character, CharacterData and the character's refs.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class CharacterRefs
{
    public PhotonView view;
    public CharacterItems items;
    public CharacterAfflictions afflictions;
    public CharacterAnimations animations;
    public CharacterMovement movement;
    public Animator animator;
    public Transform backpackTransform;
}

// A scout. Its Awake adds and wires its parts on the same GameObject and registers it in AllCharacters.
public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input;
    public Player player;
    public string characterName = "Scout";
    public bool isBot;
    public bool inAirport;
    public float staminaRegenPerSecond = 0.2f;

    public bool IsLocal => refs != null && refs.view != null && refs.view.IsMine;
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => transform.position + Vector3.up * 1.7f;

    T Part<T>() where T : Component => GetComponent<T>() ?? gameObject.AddComponent<T>();

    private void Awake()
    {
        data = Part<CharacterData>();
        refs = new CharacterRefs { view = Part<PhotonView>(), animator = Part<Animator>() };
        refs.afflictions = Part<CharacterAfflictions>();
        refs.movement = Part<CharacterMovement>();
        input = Part<CharacterInput>();
        refs.animations = Part<CharacterAnimations>();
        refs.items = Part<CharacterItems>();
        player = Part<Player>();
        Part<Bodypart>();
        Part<CharacterInteractible>();
        Part<Collider>();
        Transform back = transform.Find("Backpack") ?? new GameObject("Backpack").transform;
        back.SetParent(transform, false);
        back.localPosition = new Vector3(0f, 1.2f, -0.3f);
        refs.backpackTransform = back;
        data.photonView = refs.view;
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    private void Update()
    {
        if (!IsLocal || data.dead) return;
        input.Sample();
        CalculateWorldMovementDir();
    }

    private void FixedUpdate()
    {
        if (IsLocal) UpdateVariablesFixed();
    }

    // Stamina regenerates over time.
    private void UpdateVariablesFixed()
    {
        data.sinceUseStamina += Time.fixedDeltaTime;
        if (CanRegenStamina()) AddStamina(staminaRegenPerSecond * Time.fixedDeltaTime);
    }

    public bool CanRegenStamina() => !data.dead && !data.passedOut && !data.isSprinting && data.currentStamina < 1f;

    // Takes from the stamina bar, then from the extra (bonus) stamina.
    public void UseStamina(float usage)
    {
        if (usage <= 0f) return;
        data.sinceUseStamina = 0f;
        float fromMain = Mathf.Min(usage, data.currentStamina);
        data.currentStamina -= fromMain;
        data.extraStamina -= usage - fromMain;
        ClampStamina();
    }

    public void AddStamina(float add)
    {
        data.currentStamina += add;
        ClampStamina();
    }

    public void AddExtraStamina(float add)
    {
        data.extraStamina += add;
        ClampStamina();
    }

    public void ClampStamina()
    {
        data.currentStamina = Mathf.Clamp01(data.currentStamina);
        data.extraStamina = Mathf.Clamp01(data.extraStamina);
    }

    public bool CheckMovement() => !data.dead && !data.passedOut && !data.fullyPassedOut;

    public bool CheckJump() => CheckMovement();

    // Movement input (x: right, y: forward) turned into a world direction along the look direction.
    public void CalculateWorldMovementDir()
    {
        Vector3 fwd = new Vector3(data.lookDirection.x, 0f, data.lookDirection.z).normalized;
        if (fwd == Vector3.zero) fwd = Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Vector3 dir = fwd * input.movementInput.y + right * input.movementInput.x;
        data.worldMovementInput = dir;
        data.worldMovementInput_Grounded = dir;
        data.worldMovementInput_Lerp = dir;
    }

    public bool CouldBeEatenBy(Player otherPlayer) => data.dead;

    // Reaching a checkpoint heals the scout.
    public void TryCheckpoint() => refs.afflictions.ClearAllStatus();

    public void ReviveCharacter()
    {
        data.dead = data.passedOut = data.fullyPassedOut = false;
        refs.afflictions.ClearAllStatus();
        data.currentStamina = 1f;
    }

    public void EndGame() => Debug.Log($"[Game] {characterName}: the game is over");
}

public class CharacterData : MonoBehaviour
{
    public PhotonView photonView;
    public bool dead, passedOut, fullyPassedOut;
    public float passedOutOnTheBeach;
    public Item currentItem;
    public float currentStamina = 1f, extraStamina, sinceUseStamina;
    public Vector3 worldMovementInput, worldMovementInput_Grounded, worldMovementInput_Lerp;
    public Vector3 lookDirection = Vector3.forward;
    public bool isSprinting, isCrouching, isClimbing, isRopeClimbing, usingBackpackWheel;
    public bool isClimbingAnything => isClimbing || isRopeClimbing;
    public float fallSeconds, inWater, sinceJump, sincePalJump = 10f;
    public Character carriedPlayer, carrier;
    private Character grabbedPlayer, grabbingPlayer;
}
