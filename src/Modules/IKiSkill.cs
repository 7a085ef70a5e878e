/*
 * Gives any implementing skill a float ki cost held as a config entry.
 */
using BepInEx.Configuration;

namespace GohanMod.Modules
{
    public interface IKiSkill
    {
        ConfigEntry<float> KiCostEntry { get; }
    }
}
