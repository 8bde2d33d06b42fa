namespace PeakChallengeMod.Managers
{
    /// <summary>
    /// Pairs a string id and a display name with a game status type.
    /// </summary>
    public class StatusEffectOption
    {
        public string Id { get; set; }
        public CharacterAfflictions.STATUSTYPE StatusType { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// Si false, l'effet ne peut pas être tiré au sort/forcé pour le challenge Masochiste.
        /// It defaults to true, so an option allows Masochiste unless it is set to false.
        /// </summary>
        public bool AllowForMasochiste { get; set; } = true;
    }

    /// <summary>
    /// Strings default to empty rather than null.
    /// </summary>
    public class CatalogItemOption
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string PrefabName { get; set; } = "";
    }
}
