// Working replacement for the stat-hook helper: sums every handler's additions and hands them to the body's stat recalculation.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs
        {
            public float damageMultAdd;
            public float armorAdd;
            public float regenMultAdd;
            public float attackSpeedMultAdd;
            public float moveSpeedMultAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        static RecalculateStatsAPI()
        {
            CharacterBody.onStandInStatHook += Apply;
        }

        private static void Apply(CharacterBody body, StatHookModifiers modifiers)
        {
            if (GetStatCoefficients == null)
            {
                return;
            }
            var args = new StatHookEventArgs();
            foreach (StatHookEventHandler handler in GetStatCoefficients.GetInvocationList())
            {
                // One failing handler must not cost the others their additions.
                try
                {
                    handler(body, args);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            modifiers.damageMultAdd += args.damageMultAdd;
            modifiers.armorAdd += args.armorAdd;
            modifiers.regenMultAdd += args.regenMultAdd;
            modifiers.attackSpeedMultAdd += args.attackSpeedMultAdd;
            modifiers.moveSpeedMultAdd += args.moveSpeedMultAdd;
        }
    }
}

namespace R2API.RecalculateStats
{
    // The stat-hook module's identity, under the GUID the plug-in's dependency names.
    public static class RecalculateStatsPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.recalculatestats";
    }
}
