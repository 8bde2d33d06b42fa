// Stand-in for the Minecraft Foods add-on: only its food marker, which the plug-in finds by its full type name.
using UnityEngine;

namespace MinecraftFoods
{
    public class FoodMarker : MonoBehaviour { public string foodId; public int Stage { get; set; } }
}
