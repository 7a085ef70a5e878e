/*
 * Registers the English strings for the Gohan character under the "GOHANMOD_GOHAN_" token prefix.
 * Skill descriptions are filled with numbers read from config entries and from the damage fields
 * of the skill states and fighter definitions. Init builds each string once per call, so the text
 * holds those values as they were when it ran; a later config change only shows up if Init is
 * called again. Pct and Ki are the two formatters that turn raw coefficients and Ki costs into
 * styled text fragments.
 */
namespace GohanMod.Modules
{
    using BepInEx.Configuration;
    using R2API;

    // Configuration-aware descriptions. Keybind tokens use the configured keys, and cost tokens the
    // configured ki costs.
    public static class GohanTokens
    {
        /// <summary>
        /// Turns a damage coefficient into a whole-number percentage, so 1.5 becomes "150%" and
        /// 0.333 becomes "33%".
        /// </summary>
        private static string Pct(float coefficient)
        {
            return string.Format("{0:0}%", coefficient * 100f);
        }

        /// <summary>
        /// Reads the entry's current value and rounds it to whole Ki. The leading space lets it be
        /// appended straight after a sentence, so a cost of 12 reads "Costs 12 Ki.".
        /// </summary>
        private static string Ki(ConfigEntry<float> cost)
        {
            return string.Format(" <style=cIsUtility>Costs {0:0} Ki.</style>", cost.Value);
        }

        public static void Init()
        {
            // Each token key is this prefix plus a suffix, such as GOHANMOD_GOHAN_NAME, so
            // changing the prefix changes every key registered here.
            string p = "GOHANMOD_GOHAN_";
            // Only the main key of each shortcut is shown, by its KeyCode name, so a binding with
            // modifiers is described without them.
            string transformKey = GohanConfig.TransformKey.Value.MainKey.ToString();
            string powerDownKey = GohanConfig.PowerDownKey.Value.MainKey.ToString();
            string ultimateKey = GohanConfig.UltimateKey.Value.MainKey.ToString();

            LanguageAPI.Add(p + "NAME", "Gohan");
            LanguageAPI.Add(p + "SKIN_DEFAULT", "Default");
            LanguageAPI.Add(p + "SUBTITLE", "The Hidden Potential");
            LanguageAPI.Add(p + "OUTRO_FLAVOR", "..and so he left, his potential finally unleashed.");
            LanguageAPI.Add(p + "OUTRO_FAILURE", "..and so he vanished, his true power never awakened.");

            // The description splices in the three key names read above, so it names whatever keys
            // were bound when Init ran.
            LanguageAPI.Add(p + "DESCRIPTION",
                "Gohan is a scholar-warrior whose hidden power awakens in battle. <style=cIsUtility>Ki</style> fuels " +
                "everything; only his right-click blasts have charges." +

                "<color=#CCD3E0>\n\n< ! > Punches refill Ki. Ki blasts, beams and flight spend it. Hold <style=cIsUtility>Ki Charge</style> " +
                "to recover fast." +

                "\n\n< ! > Tap <style=cIsUtility>" + transformKey + "</style> to transform: Super Saiyan → Super Saiyan 2 → Ultimate → Beast. " +
                "Forms drain Ki; <style=cIsUtility>" + powerDownKey + "</style> powers down." +

                "\n\n< ! > Using forms and dealing damage earns <style=cIsUtility>mastery</style>: less drain, more power, and new forms. " +
                "Base form mastery also raises max Ki." +

                "\n\n< ! > Press <style=cIsUtility>" + ultimateKey + "</style> for your form's Ultimate. <style=cIsUtility>Double jump</style> to fly.</color>\n");

            LanguageAPI.Add(p + "PASSIVE_NAME", "Hidden Potential");
            LanguageAPI.Add(p + "PASSIVE_DESCRIPTION",
                "Skills cost <style=cIsUtility>Ki</style> (cooldown reduction lowers Ki costs; extra skill charges raise " +
                "max Ki; Purity adds Ki regen). Gain <style=cIsDamage>mastery</style> in each form to unlock the next " +
                "and cut its Ki drain; base form mastery raises your max Ki. Survive near death to trigger a " +
                "<style=cIsHealing>Zenkai Boost</style>.");

            // These bonus figures are literal text, not read from the per-form settings, so they
            // stay the same when those settings change.
            LanguageAPI.Add(p + "KEYWORD_FORMS",
                "<style=cKeywordName>Forms</style><style=cSub><style=cIsDamage>Super Saiyan</style>: +50% damage and armor. Ultimate: Super Masenko.\n" +
                "<style=cIsDamage>Super Saiyan 2</style>: +100%; hits arc lightning. Ultimate: Father-Son Kamehameha.\n" +
                "<style=cIsDamage>Ultimate</style>: +175%, tiny Ki drain. Ultimate: Super Kamehameha.\n" +
                "<style=cIsDamage>Beast</style>: +300%, red lightning, fastest beam charge. Ultimate: Special Beam Cannon.</style>");

            // MeleeKiPercent is already in percent units, so it is formatted directly instead of
            // through Pct; a value of 8 reads "8%".
            LanguageAPI.Add(p + "KEYWORD_KI_REFILL",
                "<style=cKeywordName>Ki Refill</style><style=cSub>Each swing that connects restores " +
                string.Format("{0:0}%", GohanConfig.MeleeKiPercent.Value) + " of your max Ki.</style>");

            LanguageAPI.Add(p + "KEYWORD_BEAM",
                "<style=cKeywordName>Beam</style><style=cSub>Hold to charge (drains Ki), release to fire. The longer you " +
                "charge, the bigger, longer and stronger it gets.</style>");

            LanguageAPI.Add(p + "MELEE_NAME", "Martial Arts");
            // The per-hit and finisher figures come from the MeleeStrike coefficients through Pct,
            // so changing those values updates this text.
            LanguageAPI.Add(p + "MELEE_DESCRIPTION",
                "<style=cIsUtility>Ki Refill.</style> Hold to close in and pound enemies with a 6-hit combo (faster with attack speed), " +
                "dealing <style=cIsDamage>" + Pct(GohanMod.States.MeleeStrike.Damage) + " damage</style> per hit and <style=cIsDamage>" + Pct(GohanMod.States.MeleeStrike.FinisherDamage) + "</style> on the finisher. Works in the air.");

            LanguageAPI.Add(p + "KIBLAST_NAME", "Ki Blast");
            // The charge count is concatenated with default formatting, and the Ki cost suffix
            // follows the sentence.
            LanguageAPI.Add(p + "KIBLAST_DESCRIPTION",
                "Fire a ki blast for <style=cIsDamage>" + Pct(GohanMod.States.KiBlast.Damage) + " damage</style>. Hold to keep firing with alternating " +
                "hands. Holds <style=cIsUtility>" + GohanConfig.KiBlastCharges.Value + " charges</style>." + Ki(GohanConfig.CostKiBlast));

            LanguageAPI.Add(p + "MASENKO_NAME", "Masenko");
            LanguageAPI.Add(p + "MASENKO_DESCRIPTION",
                "<style=cIsDamage>Stunning.</style> Raise your hands above your head and fire a golden wave for " +
                "<style=cIsDamage>" + Pct(GohanMod.States.Beams.Masenko.dps) + " damage</style> per second." + Ki(GohanConfig.CostMasenko));

            LanguageAPI.Add(p + "KICHARGE_NAME", "Ki Charge");
            // Like the melee refill, KiChargePercent is printed as is and rounded to a whole
            // number.
            LanguageAPI.Add(p + "KICHARGE_DESCRIPTION",
                "Hold to gather Ki, restoring <style=cIsUtility>" + string.Format("{0:0}%", GohanConfig.KiChargePercent.Value) +
                " of your max Ki</style> per second (slower in the air or above 60%). Gain <style=cIsUtility>+100 armor</style> while charging (+50 in the air).");

            LanguageAPI.Add(p + "AFTERIMAGE_NAME", "Afterimage");
            LanguageAPI.Add(p + "AFTERIMAGE_DESCRIPTION",
                "Move so fast you leave an afterimage behind. <style=cIsUtility>Dash</style> a short distance and become " +
                "<style=cIsUtility>untouchable</style> for a moment." + Ki(GohanConfig.CostAfterimage));

            LanguageAPI.Add(p + "KAMEHAMEHA_NAME", "Kamehameha");
            LanguageAPI.Add(p + "KAMEHAMEHA_DESCRIPTION",
                "<style=cIsUtility>Beam.</style> <style=cIsDamage>Stunning.</style> Charge and fire a Kamehameha for " +
                "<style=cIsDamage>" + Pct(GohanMod.States.Beams.Kamehameha.dps) + " damage</style> per second, plus " +
                "<style=cIsDamage>" + Pct(GohanMod.States.Beams.Kamehameha.dpsPerCharge) + "</style> per charge level." + Ki(GohanConfig.CostKamehameha));

            // The rage-charge definition supplies the display name and every number in this
            // description. Charge time shows up to one decimal, so 1.5 reads "1.5 s" and 2 reads
            // "2 s". Dash range is in whole metres, and the end blast's damage and radius are
            // shown as min-to-max ranges.
            var demon = GohanFighter.RageCharge;
            LanguageAPI.Add(p + "DEMONWAVE_NAME", demon.name);
            LanguageAPI.Add(p + "DEMONWAVE_DESCRIPTION",
                "<style=cIsDamage>Stunning.</style> Hold to let your hidden rage build for up to " +
                "<style=cIsUtility>" + string.Format("{0:0.#} s", demon.maxCharge) + "</style>, then rocket " +
                string.Format("{0:0}", demon.range) + " m headfirst, smashing through everything in your path for " +
                "<style=cIsDamage>" + Pct(demon.damage) + " damage</style> and erupting in a white-gold blast where you stop: " +
                "<style=cIsDamage>" + Pct(demon.minEndDamage) + " to " + Pct(demon.endDamage) + " damage</style> in a " +
                "<style=cIsUtility>" + string.Format("{0:0} to {1:0} m", demon.minEndRadius, demon.endRadius) +
                "</style> radius, growing with the charge." + Ki(GohanConfig.CostDemonWave));

            var assault = GohanFighter.SuperAssaultCombo;
            // Unlike the other definition-driven skills, this name is fixed text rather than taken
            // from the definition.
            LanguageAPI.Add(p + "ASSAULTCOMBO_NAME", "Super Assault Combo");
            // The hit count and the damage figures come from the definition, but the list of moves
            // in the text is fixed wording.
            LanguageAPI.Add(p + "ASSAULTCOMBO_DESCRIPTION",
                "<style=cIsUtility>Ki Refill.</style> The " + assault.steps + "-hit rush from the Hyperbolic Time Chamber: a front kick and a " +
                "punch to the gut, then two roundhouse kicks, for <style=cIsDamage>" + Pct(assault.damage) + " damage</style> per hit. " +
                "The finisher is a hammer fist for <style=cIsDamage>" + Pct(assault.finisherDamage) + "</style> that stuns and " +
                "<style=cIsDamage>spikes</style> the target into the ground. Slower than Martial Arts, but every blow hits harder and " +
                "wider. Lunges at your target.");

            var flight = GohanFighter.SuperDragonFlight;
            LanguageAPI.Add(p + "DRAGONFLIGHT_NAME", flight.name);
            // Damage divided by hits gives the per-blow figure shown, so a damage of 6 over 2 hits
            // reads "300%".
            LanguageAPI.Add(p + "DRAGONFLIGHT_DESCRIPTION",
                "<style=cIsDamage>Stunning.</style> Dash up to <style=cIsUtility>" + string.Format("{0:0}", flight.range) + " m</style> at your target, " +
                "<style=cIsUtility>briefly invulnerable</style>, and sink a hook into its gut, then follow with a soaring uppercut that " +
                "launches it skyward: <style=cIsDamage>" + Pct(flight.damage / flight.hits) + " damage</style> per blow." + Ki(GohanConfig.CostSuperDragonFlight));

            var guard = GohanFighter.TenmaDefense;
            LanguageAPI.Add(p + "TENMADEFENSE_NAME", guard.name);
            // The parry window is printed with two decimals, so 0.35 reads "0.35 s", while radii
            // are rounded to whole metres. guardArmor is concatenated with default formatting.
            LanguageAPI.Add(p + "TENMADEFENSE_DESCRIPTION",
                "<style=cIsUtility>Guard.</style> Hold to raise a white ki dome reaching <style=cIsUtility>" + string.Format("{0:0}", guard.eraseRadius) +
                " m</style> around you, with <style=cIsUtility>+" + guard.guardArmor + " armor</style>. It erases enemy projectiles that enter it, " +
                "shielding anyone inside. " + "A hit in the first " + string.Format("{0:0.00}", guard.window) + " s expands the dome into a " +
                "burst that blasts everything within " + string.Format("{0:0}", guard.counterRadius) + " m for <style=cIsDamage>" +
                Pct(guard.counterDamage) + " damage</style> and knocks it back." + Ki(GohanConfig.CostTenmaDefense));

            var sphere = GohanFighter.Masendan;
            LanguageAPI.Add(p + "MASENDAN_NAME", sphere.name);
            // Damage and radius are printed as maxima. maxCharge is printed with up to one
            // decimal, and drainPerSecond is rounded to whole Ki.
            LanguageAPI.Add(p + "MASENDAN_DESCRIPTION",
                "<style=cIsDamage>Stunning.</style> Raise both palms overhead and condense a Masenko into a golden sphere, then hurl it. " +
                "It explodes for up to <style=cIsDamage>" + Pct(sphere.damage) + " damage</style>" +
                " in a radius of up to <style=cIsUtility>" + string.Format("{0:0}", sphere.radius) + " m</style>. " +
                "Hold to grow it: at full size (<style=cIsUtility>" + string.Format("{0:0.#}", sphere.maxCharge) +
                " seconds</style> in base form, faster when transformed) it is thrown at once. Gathering drains <style=cIsUtility>" +
                string.Format("{0:0}", sphere.drainPerSecond) + " Ki per second</style>." + Ki(GohanConfig.CostMasendan));
        }
    }
}
