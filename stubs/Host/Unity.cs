// Stand-ins for the game's Il2CppSystem and UnityEngine interop types that the damage
// calculator's signature names.
namespace Il2CppSystem
{
    public sealed class Nullable<T> where T : struct
    {
    }
}

namespace UnityEngine
{
    public struct Vector4
    {
    }
}
