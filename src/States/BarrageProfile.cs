using GohanMod.Effects;

namespace GohanMod.States
{
    // Tuning for a flurry of strikes down a column in front of Gohan, ending in a hard finisher.
    public class BarrageProfile : MoveProfile
    {
        public bool sword;
        public float finisherBeam;
        public bool blinkPerHit;
        public bool skipSwordFinisher;
        public MarkProfile hakai;
        /// <summary>
        /// Defaults give 10 hits of 2 each and a finisher of 6.
        /// </summary>
        public int hits = 10;
        public float damagePerHit = 2f;
        public float duration = 1.6f;
        public float range = 25f;
        public float finisher = 6f;
        public float finisherBeamRadius = 1.6f;
        public DBZBeamStyle finisherBeamStyle = DBZBeamStyle.Kamehameha;
        public float blinkDistance = 2.2f;
    }
}
