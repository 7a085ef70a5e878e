/*
 * Binds each Beerus ability state to one of BeerusFighter's static move profiles, so all tuning
 * lives there and these classes carry no logic of their own. The bomb moves come in charge/throw
 * pairs. Each charge state builds its matching throw through CreateThrow, and both halves read the
 * same profile. Hakai and Hakai Field share the MarkDetonate base but differ only in their
 * profile.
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
    // ---- Beerus -------------------------------------
    public class BeerusDivineGuard : GuardCounter {
        protected override GuardProfile Profile { get { return BeerusFighter.DivineGuard; } }
    }
    public class BeerusHakai : MarkDetonate {
        protected override MarkProfile Profile { get { return BeerusFighter.Hakai; } }
    }

    public class BeerusChargeSphere : ChargeBomb {
        protected override BombProfile Profile { get { return BeerusFighter.SphereOfDestruction; } }
        /// <summary>
        /// The throw half reads the same SphereOfDestruction profile, so charge and release stay
        /// tuned by one object.
        /// </summary>
        protected override ThrowBomb CreateThrow() { return new BeerusThrowSphere(); }
    }
    public class BeerusThrowSphere : ThrowBomb {
        protected override BombProfile Profile { get { return BeerusFighter.SphereOfDestruction; } }
    }

    public class BeerusChargeJudgment : ChargeBomb {
        protected override BombProfile Profile { get { return BeerusFighter.Judgment; } }
        /// <summary>
        /// This pairing works the same way as the Sphere's, reading the Judgment profile.
        /// </summary>
        protected override ThrowBomb CreateThrow() { return new BeerusThrowJudgment(); }
    }
    public class BeerusThrowJudgment : ThrowBomb {
        protected override BombProfile Profile { get { return BeerusFighter.Judgment; } }
    }

    public class BeerusEffortlessTakedown : TeleportStrike {
        protected override TeleportProfile Profile { get { return BeerusFighter.EffortlessTakedown; } }
    }

    public class BeerusGodsWrath : Barrage {
        protected override BarrageProfile Profile { get { return BeerusFighter.GodsWrath; } }
    }

    public class BeerusClashOfGods : RushStrike {
        protected override RushProfile Profile { get { return BeerusFighter.ClashOfGods; } }
    }

    /// <summary>
    /// This is the second MarkDetonate subclass; it has the same base behaviour as BeerusHakai with
    /// a separate profile.
    /// </summary>
    public class BeerusHakaiField : MarkDetonate {
        protected override MarkProfile Profile { get { return BeerusFighter.HakaiField; } }
    }
}
