/*
 * Binds each Broly ability state to one static profile in BrolyFighter, so the base state classes
 * supply the behaviour and BrolyFighter supplies all numbers. Each bomb move is a charge/throw
 * pair. The charge state builds its matching throw through CreateThrow, and both read the same
 * profile. The same base states serve both regular moves and the per-form ultimates.
 */
using BepInEx.Configuration;
using GohanMod.Components;
using GohanMod.States;
using R2API;
using RoR2;
using UnityEngine;
using EntityStates;
using TMPro;

namespace GohanMod.Modules {
    // ---- Broly, the Legendary Super Saiyan: rage at any cost -------------------------------------

    public class BrolyMelee : MeleeStrike { public override MeleeProfile Profile { get { return BrolyFighter.Melee; } } }
    /// <summary>
    /// Melee and blast states override Profile as public, unlike the rest, following how their base
    /// classes declare it.
    /// </summary>
    public class BrolyKiBlast : KiBlast { public override KiBlastProfile Profile { get { return BrolyFighter.Blast; } } }
    public class BrolyFlurry : FireVolley { protected override VolleyProfile Profile { get { return BrolyFighter.Flurry; } } }
    public class BrolyCharge : RushStrike { protected override RushProfile Profile { get { return BrolyFighter.Charge; } } }
    /// <summary>
    /// The charge state builds its throw through CreateThrow, and both halves read Cannon, so
    /// tuning one profile changes the gather and the shot together.
    /// </summary>
    public class BrolyChargeCannon : ChargeBomb {
        protected override BombProfile Profile { get { return BrolyFighter.Cannon; } }
        protected override ThrowBomb CreateThrow() { return new BrolyFireCannon(); }
    }
    public class BrolyFireCannon : ThrowBomb { protected override BombProfile Profile { get { return BrolyFighter.Cannon; } } }
    public class BrolyChargeGeyser : ChargeBomb {
        protected override BombProfile Profile { get { return BrolyFighter.Geyser; } }
        protected override ThrowBomb CreateThrow() { return new BrolyThrowGeyser(); }
    }
    public class BrolyThrowGeyser : ThrowBomb { protected override BombProfile Profile { get { return BrolyFighter.Geyser; } } }
    /// <summary>
    /// The Meteor and Omega pairs are the Base and Legendary ultimates, reached through the forms'
    /// UltimateDef factories rather than a skill family.
    /// </summary>
    public class BrolyChargeMeteor : ChargeBomb {
        protected override BombProfile Profile { get { return BrolyFighter.Meteor; } }
        protected override ThrowBomb CreateThrow() { return new BrolyThrowMeteor(); }
    }
    public class BrolyThrowMeteor : ThrowBomb { protected override BombProfile Profile { get { return BrolyFighter.Meteor; } } }
    /// <summary>
    /// Gigantic Strike reuses the RushStrike base of BrolyCharge with the Rampage profile.
    /// </summary>
    public class BrolyRampage : RushStrike { protected override RushProfile Profile { get { return BrolyFighter.Rampage; } } }
    public class BrolyChargeOmega : ChargeBomb {
        protected override BombProfile Profile { get { return BrolyFighter.Omega; } }
        protected override ThrowBomb CreateThrow() { return new BrolyThrowOmega(); }
    }
    public class BrolyThrowOmega : ThrowBomb { protected override BombProfile Profile { get { return BrolyFighter.Omega; } } }
    public class BrolyEraserBlow : MeleeStrike { public override MeleeProfile Profile { get { return BrolyFighter.EraserBlow; } } }
    public class BrolyRageRoar : KiBurst { protected override BurstProfile Profile { get { return BrolyFighter.RageRoar; } } }
    /// <summary>
    /// Broly Barrier's guard and burst counter come entirely from the Barrier profile.
    /// </summary>
    public class BrolyBarrier : GuardCounter { protected override GuardProfile Profile { get { return BrolyFighter.Barrier; } } }
}
