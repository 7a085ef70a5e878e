namespace GohanMod.Modules
{
    // Sound event names shared by the moves that use them.
    public static class GohanSounds
    {
        /// <summary>Ki charge's loop; KiCharge stops it with "Stop_loader_shift_charge_loop".</summary>
        public const string ChargeLoop = "Play_loader_shift_charge_loop";
        public const string Blink = "Play_huntress_shift_mini_blink";
    }

    // Animation state names shared by the moves that use them.
    public static class GohanAnimations
    {
        public const string PowerUpPose = "PowerUpPose";
    }
}
