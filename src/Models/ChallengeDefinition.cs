using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PeakChallengeMod.Models;

/// <summary>
/// Definition of a challenge.
/// </summary>
[Serializable]
public class ChallengeDefinition
{
    /// <summary>
    /// An Id starting with "rp_" (any case) makes IsBaseOrCustomRP true. Renaming the Id therefore
    /// changes whether the challenge counts as an RP.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ChallengeCategory Category { get; set; } = ChallengeCategory.General;
    public bool Enabled { get; set; } = true;
    public ChallengeDurationMode DurationMode { get; set; } = ChallengeDurationMode.Either;
    public bool IsUnique { get; set; } = true;
    public bool RequiresTargetPlayer { get; set; }
    /// <summary>
    /// Flag persistant indiquant qu'il s'agit d'un RP custom créé dans la config du run.
    /// Permet de reclasser le challenge en RP même après changement de catégorie.
    /// </summary>
    public bool IsCustomRP { get; set; }

    /// <summary>
    /// True si le challenge est un RP (base ou custom).
    /// Un RP peut avoir n'importe quelle catégorie, mais reste un RP.
    /// </summary>
    [JsonIgnore]
    public bool IsBaseOrCustomRP => IsCustomRP || (Id != null && Id.StartsWith("rp_", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copies every stored property one by one. A new property must be added here, or clones
    /// silently reset it to its default. IsBaseOrCustomRP is computed, so it needs no copy.
    /// </summary>
    public ChallengeDefinition Clone() => new()
    {
        Id                  = Id,
        Name                = Name,
        Description         = Description,
        Category            = Category,
        Enabled             = Enabled,
        DurationMode        = DurationMode,
        IsUnique            = IsUnique,
        RequiresTargetPlayer = RequiresTargetPlayer,
        IsCustomRP          = IsCustomRP
    };
}

/// <summary>
/// A challenge assigned to a player.
/// </summary>
[Serializable]
public class AssignedChallenge
{
    public string ChallengeId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public ChallengeCategory Category { get; set; }
    public bool IsTemporary { get; set; }
    public bool RequiresTargetPlayer { get; set; }
    /// <summary>
    /// -1 stands for no target. It stays -1 when RequiresTargetPlayer is false.
    /// </summary>
    public int TargetPlayerActorNumber { get; set; } = -1;
    public string TargetPlayerName { get; set; } = "";
    /// <summary>Is this entry the sub-bonus drawn with a Sacrificiel (shown on its own in the reveal)?</summary>
    public bool IsBonusOfSacrificiel { get; set; } = false;
    /// <summary>ID of the sub-bonus, or "" if none.</summary>
    public string BonusSubChallengeId { get; set; } = "";
    public string BonusSubChallengeName { get; set; } = "";
    public string BonusSubChallengeDescription { get; set; } = "";
    public ChallengeCategory BonusSubChallengeCategory { get; set; } = ChallengeCategory.General;

    /// <summary>If true, the challenge was cancelled.</summary>
    public bool IsCancelled { get; set; } = false;

    /// <summary>If true, the objective has been completed.</summary>
    public bool IsCompleted { get; set; }

    /// <summary>If true, the reward has been claimed.</summary>
    [JsonIgnore]
    public bool RewardClaimed { get; set; }

    /// <summary>Id of the cursed item assigned, or "" if none.</summary>
    public string CursedItemId   { get; set; } = "";
    public string CursedItemName { get; set; } = "";

    /// <summary>Id de l'effet cursed assigné, ou "" si ce n'est pas un challenge cursed effect.</summary>
    public string AssignedEffectId   { get; set; } = "";

    /// <summary>Nom affichable de l'effet assigné.</summary>
    public string AssignedEffectName { get; set; } = "";

    /// <summary>True si ce challenge est le jumeau d'échange d'un autre (miroir d'un autre).</summary>
    public bool IsReciprocalTwin { get; set; }

    /// <summary>Nom du challenge remplacé, pour l'affichage barré dans le HUD.</summary>
    public string ReplacedChallengeName { get; set; } = "";
    /// <summary>
    /// Together with ReplacedChallengeName, these hold the replaced challenge so the HUD can still
    /// show it struck through.
    /// </summary>
    public string ReplacedChallengeDescription { get; set; } = "";
    public ChallengeCategory ReplacedChallengeCategory { get; set; } = ChallengeCategory.General;
}

/// <summary>
/// Assigned challenges for a single player (host → client sync).
/// </summary>
[Serializable]
public class PlayerAssignedPayload
{
    /// <summary>
    /// Photon actor number of the player. It ties this entry to the player independently of
    /// PlayerName.
    /// </summary>
    public int ActorNumber { get; set; }
    public string PlayerName { get; set; } = "";
    public List<AssignedChallenge> Challenges { get; set; } = new();
}

/// <summary>
/// Message broadcast to sync assignments.
/// </summary>
[Serializable]
public class NetworkSyncPayload
{
    public List<PlayerAssignedPayload> Players { get; set; } = new();
    /// <summary>Full player roster at time of assignment.</summary>
    public List<string> AllPlayerNames { get; set; } = new();
    // The tuning floats below repeat RunChallengeConfig's values and defaults. They are carried in
    // the payload so clients use the host's settings. Its PickpocketItemBlacklist has no
    // initializer and stays null unless the sender fills it.
    /// <summary>Distance infecté↔infecteur du run.</summary>
    public float PesteDistance { get; set; } = 2f;
    /// <summary>Distance de la Dépendance Affective.</summary>
    public float DependanceAffectiveDistance { get; set; } = 5f;
    /// <summary>Drowsiness appliquée par la malédiction narcoleptique.</summary>
    public float NarcoleptiqueDrowsyAmount { get; set; } = 0.5f;
    /// <summary>Speed malus of the Fardeau Sacré.</summary>
    public float FardeauSacreSpeedPenalty { get; set; } = 0.25f;
    /// <summary>True when the payload is a campfire refresh.</summary>
    public bool IsCampfireRefresh { get; set; } = false;
    /// <summary>When true, the reveal stagger is skipped.</summary>
    public bool SkipRevealDelay { get; set; } = false;
    /// <summary>Ids des challenges nouvellement ajoutés.</summary>
    public List<string> NewlyAddedChallengeIds { get; set; } = new();
    /// <summary>Snapshot du pickpocket_item_blacklist du run.</summary>
    public List<string> PickpocketItemBlacklist { get; set; }
    /// <summary>Speed malus of the Bardé de Givre.</summary>
    public float BardeSpeedPenalty { get; set; } = 0.25f;
    /// <summary>Speed malus of the Ultimate.</summary>
    public float UltimateSpeedPenalty { get; set; } = 0.25f;
}

/// <summary>
/// Challenge configuration of a run.
/// </summary>
[Serializable]
public class RunChallengeConfig
{
    // ── Number of challenges ───

    public int PermanentChallengesPerPlayer { get; set; } = 1;
    /// <summary>
    /// Global counts. Per DrawByCategory, the per-category dictionaries take over when that flag is
    /// true, which is the default.
    /// </summary>
    public int TemporaryChallengesPerPlayer { get; set; } = 2;

    /// <summary>When true, permanent/temporary counts are applied per category instead of globally.</summary>
    public bool DrawByCategory { get; set; } = true;

    /// <summary>
    /// Off by default, so each player sees only their own challenges unless this is enabled.
    /// </summary>
    public bool ShowOtherPlayersChallengesInHud { get; set; }

    public int GetPermanentForCategory(ChallengeCategory cat)
    {
        // JSON can set the dictionary to null, so it is recreated before any lookup.
        PermanentPerCategory ??= new Dictionary<string, int>();
        // Keys are enum member names. Renaming a ChallengeCategory member orphans counts already
        // saved under the old name.
        var key = cat.ToString();
        if (PermanentPerCategory.TryGetValue(key, out var count)) return count;
        // The fallback is 1 for Main and 0 for every other category. This matches the initializer
        // of PermanentPerCategory.
        var defaultCount = cat == ChallengeCategory.Main ? 1 : 0;
        // The fallback is written back into the dictionary. A read can therefore add a key, and
        // that key is saved on the next serialization.
        PermanentPerCategory[key] = defaultCount;
        return defaultCount;
    }

    /// <summary>
    /// Recreates the dictionary if it is null, like the getter, so the write cannot throw on a
    /// config loaded without it.
    /// </summary>
    public void SetPermanentForCategory(ChallengeCategory cat, int count)
    {
        PermanentPerCategory ??= new Dictionary<string, int>();
        // The count is stored as given, with no range check.
        PermanentPerCategory[cat.ToString()] = count;
    }

    public int GetTemporaryForCategory(ChallengeCategory cat)
    {
        TemporaryPerCategory ??= new Dictionary<string, int>();
        var key = cat.ToString();
        if (TemporaryPerCategory.TryGetValue(key, out var count)) return count;
        // The fallback is 1 for General, Food and RP and 0 for Main. This matches the initializer
        // of TemporaryPerCategory.
        var defaultCount = (cat == ChallengeCategory.General || cat == ChallengeCategory.Food || cat == ChallengeCategory.RP) ? 1 : 0;
        // Same write-back as the permanent lookup: reading a missing category adds it.
        TemporaryPerCategory[key] = defaultCount;
        return defaultCount;
    }

    public void SetTemporaryForCategory(ChallengeCategory cat, int count)
    {
        TemporaryPerCategory ??= new Dictionary<string, int>();
        TemporaryPerCategory[cat.ToString()] = count;
    }

    /// <summary>Nombre de permanents cibles par catégorie.</summary>
    public Dictionary<string, int> PermanentPerCategory { get; set; } = new() { { "Main", 1 }, { "General", 0 }, { "Food", 0 }, { "RP", 0 } };

    /// <summary>Nombre de temporaires cibles par catégorie.</summary>
    public Dictionary<string, int> TemporaryPerCategory { get; set; } = new() { { "Main", 0 }, { "General", 1 }, { "Food", 1 }, { "RP", 1 } };

    // ── Blacklist et effets de cursed items ──

    public List<string> CursedItemBlacklist { get; set; } = new()
    {
        "Strange Gem", "AncientIdol", "BingBong", "Bugle", "Binoculars", "Compass", "Shell Big", "Flare",
        "Frog", "FrogLegs", "Guidebook", "Scorpion", "Torch", "Frisbee", "Pirate Compass", "ScoutsHonor",
        "ScoutEffigy", "Amulet_InfiniteStamina", "Bugle_Scoutmaster Variant", "Amulet_Healing", "Amulet_Clone",
        "Amulet_SuperJump", "BookOfBones", "RopeShooterAnti", "Anti-Rope Spool", "AntiZooka",
        "Berrynana Peel Blue Variant", "Berrynana Peel Brown Variant", "Berrynana Peel Pink Variant",
        "Berrynana Peel Yellow", "HealingDart Variant", "Flag_Plantable_Checkpoint", "Cure-All", "Cursed Skull",
        "Lantern_Faerie", "Item_Honeycomb", "Beehive", "PandorasBox", "RitualDagger", "SakuraDaruma",
        "SakuraBruceTheMeanie", "SakuraKamiShizuku", "SakuraHikariGoke"
    };

    /// <summary>
    /// Entries are compared as plain strings, so the spelling and case must match the effect names
    /// exactly.
    /// </summary>
    public List<string> CursedEffectBlacklist { get; set; } = new() { "Petrify", "Curse", "Hunger", "Injury" };

    /// <summary>Noms d'items bannis du pickpocket.</summary>
    public List<string> PickpocketItemBlacklist { get; set; } = new()
    {
        "Item_Coconut", "Frisbee", "BingBong", "AncientIdol", "EarlyWorm", "Frog", "Bugle",
        "Bugle_Scoutmaster Variant", "Amulet_Healing", "Amulet_InfiniteStamina", "Amulet_Clone",
        "Amulet_SuperJump", "SakuraDaruma", "SakuraBruceTheMeanie"
    };

    /// <summary>
    /// A rate per second. For example, 20 seconds at 0.05 add up to 1.0.
    /// </summary>
    public float CursedItemEffectPerSecond { get; set; } = 0.05f;

    // ── Configuration masochiste ──

    /// <summary>Status utilisé par le challenge masochiste.</summary>
    public string MasochisteEffect { get; set; } = "Hot";

    // ── New assignment mechanics ──

    /// <summary>Distance infecté↔infecteur (challenge pestiféré).</summary>
    public float PesteDistance { get; set; } = 2f;
    /// <summary>Distance de la Dépendance Affective.</summary>
    public float DependanceAffectiveDistance { get; set; } = 5f;
    /// <summary>Drowsiness appliquée par la malédiction narcoleptique.</summary>
    public float NarcoleptiqueDrowsyAmount { get; set; } = 0.5f;
    /// <summary>Pénalité de vitesse du Fardeau Sacré. 0.25 par défaut.</summary>
    public float FardeauSacreSpeedPenalty { get; set; } = 0.25f;
    /// <summary>Pénalité de vitesse du Bardé de Givre. 0.25 par défaut.</summary>
    public float BardeSpeedPenalty { get; set; } = 0.25f;
    /// <summary>Pénalité de vitesse de l'Ultimate. 0.25 par défaut.</summary>
    public float UltimateSpeedPenalty { get; set; } = 0.25f;

    /// <summary>Challenges of the run.</summary>
    public List<ChallengeDefinition> Challenges { get; set; } = new();
}
