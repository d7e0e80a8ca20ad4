/*
 * Stand-ins for the mod loader, the content loader and the engine's UI module. The components
 * import these namespaces without using a type from them; one empty type each lets them compile.
 */
namespace BepInEx
{
    public class BaseUnityPlugin
    {
    }
}

namespace OtherLoader
{
    public class Loader
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic
    {
    }
}
