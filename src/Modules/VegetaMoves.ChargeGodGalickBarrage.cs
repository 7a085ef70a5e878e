using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using GohanMod.Effects;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>
    /// Niagara Pummel: a barrage driven by the Niagara Pummel profile.
    /// </summary>
    public class VegetaNiagaraPummel : Barrage
    {
        protected override BarrageProfile Profile => VegetaFighter.NiagaraPummel;
    }

    /// <summary>
    /// Spirit Fission: a teleport strike driven by the Spirit Fission profile.
    /// </summary>
    public class VegetaSpiritFission : TeleportStrike
    {
        protected override TeleportProfile Profile => VegetaFighter.SpiritFission;
    }

    /// <summary>
    /// Ultra Ego barrage: it uses the same Barrage behaviour, and all of its tuning comes from the
    /// UltraEgo profile rather than from this class.
    /// </summary>
    public class VegetaUltraEgoBarrage : Barrage
    {
        protected override BarrageProfile Profile => VegetaFighter.UltraEgo;
    }
}
