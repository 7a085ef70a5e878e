/*
 * Declares four unrelated option enums, each a plain list of named choices with no explicit
 * values.
 */
namespace GohanMod.States
{
    public enum Anchor
    {
        Default,
        Hands,
        RightHand,
        LeftHand,
        Overhead,
        Forehead,
        Eyes,
        Mouth,
        Finger,
    }

    public enum CounterMode
    {
        Teleport,
        BurstInPlace,
        FireAtAttacker,
        Grab,
    }

    public enum MarkMode
    {
        TargetDetonation,
        HakaiErase,
        Telekinesis,
    }

    public enum StaffShape
    {
        Sweep,
        Slam,
        Thrust,
    }
}
