using System;
using BepInEx.Configuration;
using EntityStates;

namespace GohanMod.Modules
{
    /// <summary>
    /// A form's ultimate move, cast with the Ultimate key. Compared by reference, so each form
    /// holds its own instance.
    /// </summary>
    public class UltimateDef
    {
        public string name;
        public ConfigEntry<float> cost;
        /// <summary>Builds a fresh state each cast.</summary>
        public Func<EntityState> create;
        public string description;
        /// <summary>Preferred over description when set.</summary>
        public string descriptionToken;
    }
}
