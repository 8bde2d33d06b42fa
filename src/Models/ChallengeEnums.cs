/*
 * Challenge categories and the permanent, temporary or either duration modes.
 */
namespace PeakChallengeMod.Models;

public enum ChallengeCategory
{
    Main,
    General,
    Food,
    RP
}

public enum ChallengeDurationMode
{
    Permanent,
    Temporary,
    Either
}
