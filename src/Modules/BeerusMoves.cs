/*
 * Binds each move state to its Beerus profile: each class only overrides Profile to return a
 * static field of BeerusFighter, leaving all behaviour to the shared MeleeStrike, KiBlast,
 * FireVolley, KiBurst and TeleportStrike bases.
 */
using GohanMod.States;
using RoR2;

namespace GohanMod.Modules
{
    // Beerus (thin wrappers).
    public class BeerusMelee : MeleeStrike { public override MeleeProfile Profile => BeerusFighter.Melee; }
    public class BeerusHeavyKick : MeleeStrike { public override MeleeProfile Profile => BeerusFighter.HeavyKick; }
    public class BeerusHakaiShot : KiBlast { public override KiBlastProfile Profile => BeerusFighter.HakaiShot; }
    public class BeerusHakaiRain : FireVolley { protected override VolleyProfile Profile => BeerusFighter.HakaiRain; }
    public class BeerusHakaiBurst : KiBurst { protected override BurstProfile Profile => BeerusFighter.HakaiBurst; }
    public class BeerusDivineStep : TeleportStrike { protected override TeleportProfile Profile => BeerusFighter.DivineStep; }
}
