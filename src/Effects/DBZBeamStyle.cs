/*
 * Lists beam styles; Auto comes first, so an unset value defaults to it.
 */
namespace GohanMod.Effects
{
    public enum DBZBeamStyle
    {
        Auto,
        Kamehameha,
        GalickGun,
        FinalFlash,
        SpecialBeamCannon,
    }
}
