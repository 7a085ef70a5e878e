using System;
using System.Collections.Generic;
using R2API;
using GohanMod.States;

namespace GohanMod.Modules
{
    public static class GohanStates
    {
        public static void Init()
        {
            Beams.BindCosts();
            // Common states are registered for every character so whichever one is chosen, the
            // shared skills resolve; per-character states come from FighterDef.
            var all = new List<Type> { typeof(GohanMain), typeof(Flight), typeof(KiCharge), typeof(Afterimage), typeof(TransformState) };
            // Fighters may list the same state, or repeat a common one.
            foreach (var def in Fighters.All) all.AddRange(def.entityStates);
            var registered = new HashSet<Type>();
            foreach (Type state in all)
            {
                // Each type is registered only once, so duplicates never cause the warning below.
                if (!registered.Add(state)) continue;
                ContentAddition.AddEntityState(state, out bool added);
                if (!added) GohanPlugin.Log.LogWarning($"[DBZ] Entity state {state.Name} was not registered.");
            }
        }
    }
}
