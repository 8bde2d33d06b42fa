// Stand-in for the Sakura Sanctuary plug-in (soft dependency of the mod): only its identity.
using BepInEx;

namespace SakuraSanctuary
{
    [BepInPlugin("mirts.SakuraSanctuary", "Sakura Sanctuary", "1.0.0")]
    public class SakuraSanctuaryPlugin : BaseUnityPlugin { }
}
