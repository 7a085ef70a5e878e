using UnityEngine;

namespace GohanMod.Components
{
    /// <summary>
    /// Shape and colours of a hand prop. The defaults give a thin red shaft with a gold cap.
    /// </summary>
    public class PropSpec
    {
        public float length = 1.5f;
        public float extendLength = 4.2f;
        public float radius = 0.035f;
        public float behindHand = 0.35f;         // how far the focal point sits behind the hands
        public Color color = new Color(0.78f, 0.1f, 0.08f);
        public Color capColor = new Color(1f, 0.78f, 0.25f);
    }
}
