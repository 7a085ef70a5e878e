/*
 * Runs the shared Barrage state with BrolyFighter's GiganticClaw barrage profile.
 */
using GohanMod.States;

namespace GohanMod.Modules {
    public class BrolyRampageBarrage : Barrage {
        protected override BarrageProfile Profile { get { return BrolyFighter.GiganticClaw; } }
    }
}
