using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace GohanMod.Components
{
    /// Adds a Ki bar component to each HUD.
    public static class KiHud
    {
        /// <summary>
        /// A repeated Init adds another handler, but each HUD still gets only one bar.
        /// </summary>
        public static void Init()
        {
            // The HUD persists across target changes, so only add the bar once.
            HUD.onHudTargetChangedGlobal += hud =>
            {
                // Target changes repeat for the same HUD. The component check keeps one bar each.
                if (hud && !hud.GetComponent<KiHudBar>()) hud.gameObject.AddComponent<KiHudBar>();
            };
        }
    }
}
