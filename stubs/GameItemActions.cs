// Stand-in for the game's item actions: what using an item does to the character holding it.
using System.Linq;
using UnityEngine;

public class ItemActionBase : MonoBehaviour
{
    public Item item;
    protected Character character => item != null ? item.holderCharacter : null;
    protected CharacterAfflictions afflictions => character != null && character.refs != null ? character.refs.afflictions : null;

    protected virtual void Awake()
    {
        item = GetComponent<Item>();
        if (item != null) item.AddAction(this);
    }

    public virtual void RunAction() { }
}

public class Action_RestoreHunger : ItemActionBase
{
    public float restorationAmount = 0.2f;
    public override void RunAction() => afflictions?.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
}

public class Action_ModifyStatus : ItemActionBase
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;
    public override void RunAction()
    {
        if (afflictions == null) return;
        if (changeAmount > 0f) afflictions.AddStatus(statusType, changeAmount);
        else afflictions.SubtractStatus(statusType, -changeAmount);
    }
}

public class Action_InflictPoison : ItemActionBase
{
    public float poisonAmount = 0.2f;
    public override void RunAction() => afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, poisonAmount);
}

public class Action_ClearAllStatus : ItemActionBase
{
    public override void RunAction() => afflictions?.ClearAllStatus();
}

// A random one of a few statuses.
public class Action_RandomMushroomEffect : ItemActionBase
{
    public float amount = 0.15f;
    static readonly CharacterAfflictions.STATUSTYPE[] effects =
    {
        CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Spores
    };
    public CharacterAfflictions.STATUSTYPE lastEffect;
    public override void RunAction()
    {
        lastEffect = effects[Random.Range(0, effects.Length)];
        afflictions?.AddStatus(lastEffect, amount);
    }
}

public class Action_AskBingBong : ItemActionBase
{
    public string[] answers = { "Yes.", "No.", "Maybe.", "Ask again later." };
    public string lastAnswer;
    public override void RunAction()
    {
        lastAnswer = answers[Random.Range(0, answers.Length)];
        Debug.Log("Bing Bong: " + lastAnswer);
    }
}

public class Action_CallScoutmaster : ItemActionBase
{
    public Character calledBy;
    public override void RunAction()
    {
        calledBy = character;
        Debug.Log("The Scoutmaster has been called by " + (calledBy != null ? calledBy.characterName : "nobody"));
    }
}

// Moves the holder to another living character, drawn at random.
public class Action_WarpToRandomPlayer : ItemActionBase
{
    public override void RunAction()
    {
        Character me = character;
        if (me == null) return;
        var others = Character.AllCharacters.Where(c => c != null && c != me && c.data != null && !c.data.dead).ToList();
        if (others.Count > 0) me.transform.position = others[Random.Range(0, others.Count)].transform.position;
    }
}

public class Action_WarpToBiome : ItemActionBase
{
    public Vector3 destination;
    public override void RunAction()
    {
        if (character != null) character.transform.position = destination;
    }
}
