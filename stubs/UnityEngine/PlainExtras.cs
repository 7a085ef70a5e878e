// Stand-in for engine namespaces the plug-in imports without calling into (Playables, UIElements): empty placeholders.
namespace UnityEngine.UIElements
{
    public class VisualElement
    {
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState
    {
        Paused,
        Playing
    }
}
