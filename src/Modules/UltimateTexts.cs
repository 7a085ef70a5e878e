/*
 * Builds effect descriptions for fighters' ultimate skills and writes them onto the matching
 * ultimates at run time. Texts creates a two-level table, from fighter key to ultimate name to
 * text. Each text embeds figures read from the fighters' static tuning values when it runs.
 * ApplyAll walks every fighter and form and looks up each form's ultimate by fighter key and
 * ultimate name. On a match it replaces the description, appends the Ki cost, and registers name
 * and description tokens through LanguageAPI. Fighters, forms or ultimates with no entry keep
 * whatever they already had.
 */
using System.Collections.Generic;
using System.Linq;
using R2API;
using UnityEngine;
using static GohanMod.States.Beams;

namespace GohanMod.Modules
{
    /// Effect-focused copy, with the full numbers written into every description. Fighters without an
    /// entry here keep the English authored in their own files.
    public static class UltimateTexts
    {
        /// <summary>
        /// Prefix shared by nearly every entry; the trailing space lets the effect sentence follow
        /// directly. Death Beam Volley is the one entry built without it, so its text carries no
        /// stun tag.
        /// </summary>
        private const string Stun = "<style=cIsDamage>Stunning.</style> ";

        /// <summary>
        /// The "0" format rounds to whole metres inside the utility colour tag, so 12.6 becomes "13
        /// m".
        /// </summary>
        private static string M(float metres) => string.Format("<style=cIsUtility>{0:0} m</style>", metres);
        /// <summary>
        /// The "0.#" format keeps at most one decimal and drops a trailing zero, so 2 gives "2
        /// seconds" and 1.5 gives "1.5 seconds".
        /// </summary>
        private static string S(float seconds) => string.Format("<style=cIsUtility>{0:0.#} seconds</style>", seconds);

        /// <summary>
        /// Must run after Fighters.All is filled and each form's ultimate exists, otherwise nothing
        /// matches. Running it again rebuilds the table and overwrites the same fields and tokens
        /// with the values current at that moment.
        /// </summary>
        public static void ApplyAll()
        {
            // The whole table is built once per call, before any fighter is visited, so every
            // lookup below shares it.
            var texts = Texts();
            foreach (FighterDef def in Fighters.All)
            {
                // Null fighters, fighters without a forms array, and keys with no entry are
                // skipped. The default string comparer is ordinal and case-sensitive, so def.key
                // must equal the first argument of Add exactly.
                if (def == null || def.forms == null || !texts.TryGetValue(def.key, out var byName)) continue;
                // The index i is the slot in forms, null slots included, and it becomes part of
                // the token, so a token stays tied to its slot.
                for (int i = 0; i < def.forms.Length; i++)
                {
                    // A null form is treated like a form without an ultimate.
                    var u = def.forms[i] != null ? def.forms[i].ultimate : null;
                    // Lookup is by the ultimate's display name within this fighter only. Two
                    // fighters can therefore reuse a name with different texts, while a renamed
                    // ultimate silently keeps its authored description.
                    if (u == null || string.IsNullOrEmpty(u.name) || !byName.TryGetValue(u.name, out string text)) continue;
                    // The Ki cost text from FighterKit.Ki is appended after the effect text, which
                    // ends in a period, so the cost always comes last.
                    u.description = text + FighterKit.Ki(u.cost);
                    // With tokenPrefix "X_" and form slot 2 this yields "X_ULTIMATE2_DESCRIPTION";
                    // the name token on the next line follows the same pattern with "_NAME".
                    u.descriptionToken = def.tokenPrefix + "ULTIMATE" + i + "_DESCRIPTION";
                    // Re-stamp the tokens so the skill list shows the full numbers.
                    LanguageAPI.Add(def.tokenPrefix + "ULTIMATE" + i + "_NAME", u.name);
                    // Registers the description under the very token just assigned to the
                    // ultimate, so the token and the stored description agree.
                    LanguageAPI.Add(u.descriptionToken, u.description);
                }
            }
        }

        /// <summary>
        /// Every figure is read from static tuning fields through string interpolation at call
        /// time. The texts are fixed strings afterwards, and later changes to those fields show up
        /// only when ApplyAll runs again.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Texts()
        {
            var t = new Dictionary<string, Dictionary<string, string>>();
            // Creates a fighter's inner table on first use. Because it assigns through the
            // indexer, a repeated fighter and ultimate pair replaces the earlier text instead of
            // throwing.
            void Add(string fighter, string ult, string text)
            {
                // The chained assignment stores the new inner table under the fighter key and
                // keeps it in u for the write below.
                if (!t.TryGetValue(fighter, out var u)) t[fighter] = u = new Dictionary<string, string>();
                u[ult] = text;
            }

            // -------------------------------------------------------- GOHAN
            Add("Gohan", "Super Masenko", Stun +
                $"Raise both palms overhead and fire a golden Super Masenko for {FighterKit.Dmg(SuperMasenko.dps)} per second over {S(SuperMasenko.duration)}, reaching {M(SuperMasenko.range)}.");
            // The figures come from FatherSon, while the lookup key is the display text
            // "Father-Son Kamehameha"; the key must match the ultimate's name, not the field's
            // name.
            Add("Gohan", "Father-Son Kamehameha", Stun +
                $"With your father's spirit at your side, fire a one-handed Kamehameha for {FighterKit.Dmg(FatherSon.dps)} per second over {S(FatherSon.duration)}, reaching {M(FatherSon.range)}.");
            // Both this and Goku's entry are named "Super Kamehameha"; the outer fighter key keeps
            // them apart.
            Add("Gohan", "Super Kamehameha", Stun +
                $"Blink between up to {GohanFighter.SuperKameMaxTargets} enemies within {M(GohanFighter.SuperKameRange)}, striking each for {FighterKit.Dmg(GohanFighter.SuperKameStrikeDamage)}, then return to where you started and fire a Super Kamehameha for {FighterKit.Dmg(GohanFighter.SuperKamehameha.dps)} per second. <style=cIsUtility>Invulnerable</style> while blinking.");
            // Beam and end explosion read separate damage fields on FireBeastCannon, so each can
            // be tuned alone and the text follows both.
            Add("Gohan", "Special Beam Cannon", Stun +
                $"Focus for a moment, then drill a spiralling Special Beam Cannon through everything in a line for {FighterKit.Dmg(GohanMod.States.FireBeastCannon.Damage)}, <style=cIsDamage>ignoring armor</style>, and explode for {FighterKit.Dmg(GohanMod.States.FireBeastCannon.ExplosionDamage)} where it stops.");

            // -------------------------------------------------------- GOKU
            Add("Goku", "Super Kamehameha", Stun +
                $"Fire a Super Kamehameha at once for {FighterKit.Dmg(GokuFighter.SuperKamehameha.dps)} per second over {S(GokuFighter.SuperKamehameha.duration)}, reaching {M(GokuFighter.SuperKamehameha.range)}.");
            // The hit count is printed without formatting, while per-hit and finisher damage go
            // through FighterKit.Dmg.
            Add("Goku", "Meteor Combination", Stun +
                $"Lock onto a target and unleash a {GokuFighter.MeteorCombination.hits}-blow Meteor Combination for {FighterKit.Dmg(GokuFighter.MeteorCombination.damagePerHit)} per hit, finishing with a point-blank Kamehameha for {FighterKit.Dmg(GokuFighter.MeteorCombination.finisher)}.");
            // The same damage field is printed for both the pierce and the end strike, so the two
            // figures in this text are always equal.
            Add("Goku", "Dragon Fist", Stun +
                $"Become a golden dragon and pierce {M(GokuFighter.DragonFist.range)} through everything in your path for {FighterKit.Dmg(GokuFighter.DragonFist.damage)} each, then strike for {FighterKit.Dmg(GokuFighter.DragonFist.damage)} in a {M(GokuFighter.DragonFist.radius)} radius where you stop, launching enemies.");
            Add("Goku", "God Fist", Stun +
                $"Wreathe your fist in divine flame and dash at your target for one god-tier punch, dealing {FighterKit.Dmg(GokuFighter.GodFist.damage)} in a {M(GokuFighter.GodFist.radius)} radius and sending out a crimson shockwave.");
            Add("Goku", "God Kamehameha", Stun +
                $"Gather divine ki and fire a God Kamehameha for {FighterKit.Dmg(GokuFighter.GodKamehameha.dps)} per second over {S(GokuFighter.GodKamehameha.duration)}, reaching {M(GokuFighter.GodKamehameha.range)}.");
            Add("Goku", "Kaioken x20 Kamehameha", Stun +
                $"Push the Kaioken to times twenty and fire a spiralling Kamehameha for {FighterKit.Dmg(GokuFighter.KaiokenKamehameha.dps)} per second over {S(GokuFighter.KaiokenKamehameha.duration)}, reaching {M(GokuFighter.KaiokenKamehameha.range)}.");
            // Shows both the chain limit and the minimum strike count. The text tells the player
            // that fewer enemies than minStrikes are struck again, so the two numbers can differ.
            Add("Goku", "Godly Display", Stun +
                $"Let your body move on its own: blink between up to {GokuFighter.GodlyDisplay.chain} enemies within {M(GokuFighter.GodlyDisplay.range)}, striking each for {FighterKit.Dmg(GokuFighter.GodlyDisplay.damage)} (at least {GokuFighter.GodlyDisplay.minStrikes} strikes: with fewer enemies, they are hit again). <style=cIsUtility>Invulnerable</style> for {S(GokuFighter.GodlyDisplay.iframes)}.");

            // -------------------------------------------------------- VEGETA
            Add("Vegeta", "Big Bang Attack", Stun +
                $"Gather a Big Bang Attack in your palm and hurl it, exploding for {FighterKit.Dmg(VegetaFighter.BigBang.damage)} in a {M(VegetaFighter.BigBang.radius)} radius.");
            // Shares the dps, duration and range shape used by the other beam entries, so any beam
            // whose tuning lacks one of these fields would need its own wording.
            Add("Vegeta", "Final Flash", Stun +
                $"Fling your arms wide to gather energy, then bring your palms together and fire a Final Flash for {FighterKit.Dmg(VegetaFighter.FinalFlash.dps)} per second over {S(VegetaFighter.FinalFlash.duration)}, reaching {M(VegetaFighter.FinalFlash.range)}.");
            // The self-cost fraction is scaled to a percentage with no decimals, so 0.25 prints as
            // "25% of your current health".
            Add("Vegeta", "Final Explosion", Stun +
                $"Gather every ounce of your life force in a growing sphere for {S(VegetaFighter.FinalExplosion.windup)}, then detonate in a Final Explosion, dealing {FighterKit.Dmg(VegetaFighter.FinalExplosion.damage)} to everything within {M(VegetaFighter.FinalExplosion.radius)}. Takes <style=cIsHealth>{VegetaFighter.FinalExplosion.selfHealthCostFraction * 100f:0}% of your current health</style> (never lethal).");
            Add("Vegeta", "God Galick Gun", Stun +
                $"Fire a crimson God Galick Gun for {FighterKit.Dmg(VegetaFighter.GodGalick.dps)} per second over {S(VegetaFighter.GodGalick.duration)}, reaching {M(VegetaFighter.GodGalick.range)}.");
            // Same hit-count, per-hit and finisher layout as Meteor Combination, Perfect Attack
            // and God of Destruction's Wrath, each reading its own fighter's fields.
            Add("Vegeta", "Niagara Pummel", Stun +
                $"Lock onto a target and pummel it {VegetaFighter.NiagaraPummel.hits} times for {FighterKit.Dmg(VegetaFighter.NiagaraPummel.damagePerHit)} each, then finish with a blast for {FighterKit.Dmg(VegetaFighter.NiagaraPummel.finisher)}.");
            // Only damage and radius of SpiritFission appear; the teleport part of the text
            // carries no figure.
            Add("Vegeta", "Forced Spirit Fission", Stun +
                $"Vanish with a Yardrat technique and reappear on your target, driving in Forced Spirit Fission to tear their energy apart for {FighterKit.Dmg(VegetaFighter.SpiritFission.damage)} in a {M(VegetaFighter.SpiritFission.radius)} burst.");
            // The Hakai values sit in a nested hakai object. executeThreshold and bossMaxHealth
            // are fractions turned into whole percentages, so 0.2 and 0.1 print as "20%" and
            // "10%".
            Add("Vegeta", "Ultra Ego Hakai", Stun +
                $"Brawl through everything they throw at you, landing {VegetaFighter.UltraEgo.hits} blows for {FighterKit.Dmg(VegetaFighter.UltraEgo.damagePerHit)} each, then finish with a point-blank <style=cIsDamage>Hakai</style>: the target shimmers violet and takes {FighterKit.Dmg(VegetaFighter.UltraEgo.hakai.damage)}. A non-boss left under {VegetaFighter.UltraEgo.hakai.executeThreshold * 100f:0}% health crumbles away; bosses also lose {VegetaFighter.UltraEgo.hakai.bossMaxHealth * 100f:0}% of their max health.");

            // -------------------------------------------------------- TRUNKS
            Add("Trunks", "Change the Future", Stun +
                $"Charge {M(TrunksFighter.ChangeFuture.range)} with your sword, cutting through everything in your path for {FighterKit.Dmg(TrunksFighter.ChangeFuture.damage)}, then unleash {TrunksFighter.ChangeFuture.hits} slashes for {FighterKit.Dmg(TrunksFighter.ChangeFuture.damage)} in total where you stop.");
            // Figures come from SwordSlash, while the lookup key is "Sword of Hope".
            Add("Trunks", "Sword of Hope", Stun +
                $"Dash at your target and bring down the giant Sword of Hope for {FighterKit.Dmg(TrunksFighter.SwordSlash.damage)} in a {M(TrunksFighter.SwordSlash.radius)} radius, slamming enemies into the ground.");

            // -------------------------------------------------------- PICCOLO
            Add("Piccolo", "Super Explosive Wave", Stun +
                $"Cross your arms, then throw them wide in a Super Explosive Wave, dealing {FighterKit.Dmg(PiccoloFighter.SuperExplosiveWave.damage)} to everything within {M(PiccoloFighter.SuperExplosiveWave.radius)}.");
            // The time shown is windup plus maxCharge, so 0.5 and 1.5 print as "2 seconds". Damage
            // uses damageMax when it is above zero and otherwise falls back to damage.
            Add("Piccolo", "Full Power Special Beam Cannon", Stun +
                $"Charge two fingers at your forehead for {S(PiccoloFighter.FullPowerCannon.windup + PiccoloFighter.FullPowerCannon.maxCharge)}, then drill a full-power Special Beam Cannon through everything in a line for {FighterKit.Dmg(PiccoloFighter.FullPowerCannon.damageMax > 0f ? PiccoloFighter.FullPowerCannon.damageMax : PiccoloFighter.FullPowerCannon.damage)}, reaching {M(PiccoloFighter.FullPowerCannon.range)}.");
            // Range, damage and radius all come from GiantForm, so the rush distance and the slam
            // area are tuned apart.
            Add("Piccolo", "Giant Form", Stun +
                $"Grow to giant size as you rush {M(PiccoloFighter.GiantForm.range)} at your target, then slam down a giant fist for {FighterKit.Dmg(PiccoloFighter.GiantForm.damage)} in a {M(PiccoloFighter.GiantForm.radius)} radius.");

            // -------------------------------------------------------- CELL
            Add("Cell", "Mass Absorption", Stun +
                $"Absorb everything around you for {S(CellFighter.MassAbsorption.duration)}: enemies within {M(CellFighter.MassAbsorption.radius)} are pulled in and take {FighterKit.Dmg(CellFighter.MassAbsorption.tickDamage)} {CellFighter.MassAbsorption.ticksPerSecond:0} times per second, and you <style=cIsHealing>heal for {30f:0}% of the damage dealt</style>.");
            // Figures are read from CellFighter.PerfectAttack; hits prints unformatted.
            Add("Cell", "Perfect Attack", Stun +
                $"Lock onto a target and strike it {CellFighter.PerfectAttack.hits} times for {FighterKit.Dmg(CellFighter.PerfectAttack.damagePerHit)} each, then finish with a blast for {FighterKit.Dmg(CellFighter.PerfectAttack.finisher)}.");
            // Unlike the other beam entries this text gives no range, only dps and duration.
            Add("Cell", "Solar Kamehameha", Stun +
                $"Rise into the sky and charge the Solar Kamehameha, then fire a gigantic beam for {FighterKit.Dmg(CellFighter.SolarKamehameha.dps)} per second over {S(CellFighter.SolarKamehameha.duration)}.");
            // Figures come from GoldenKamehameha, while the lookup key is "Perfect Kamehameha";
            // only the key has to match the ultimate's name.
            Add("Cell", "Perfect Kamehameha", Stun +
                $"Charge your full-power Perfect Kamehameha and fire a massive beam for {FighterKit.Dmg(CellFighter.GoldenKamehameha.dps)} per second over {S(CellFighter.GoldenKamehameha.duration)}, reaching {M(CellFighter.GoldenKamehameha.range)}.");

            // -------------------------------------------------------- FRIEZA
            Add("Frieza", "Horn Charge", Stun +
                $"Lower your horns and charge up to {M(FriezaFighter.HornCharge.range)} into your target, goring it {FriezaFighter.HornCharge.hits} times for {FighterKit.Dmg(FriezaFighter.HornCharge.damage)} in total and launching it.");
            // Shot count and the full volley time are printed, not a rate, so the text stays
            // correct whatever fire interval the skill uses.
            Add("Frieza", "Death Beam Volley", $"Fire {FriezaFighter.DeathBeamVolley.maxShots} piercing Death Beams from your fingertip in {S(FriezaFighter.DeathBeamVolley.maxDuration)}, each dealing {FighterKit.Dmg(FriezaFighter.DeathBeamVolley.damagePerShot)}.");
            // Max targets, range, lift height and hold time are all printed, so each is tuned in
            // one place and the text follows.
            Add("Frieza", "Psychokinesis", Stun +
                $"Seize up to {FriezaFighter.Psychokinesis.maxTargets} enemies in front of you, up to {M(FriezaFighter.Psychokinesis.range)} away, with your mind: they are lifted {M(FriezaFighter.Psychokinesis.liftHeight)} into the air, held for {S(FriezaFighter.Psychokinesis.holdTime)}, then crushed one by one for {FighterKit.Dmg(FriezaFighter.Psychokinesis.damage)} each. Bosses are held in place instead of lifted.");
            // Damage and radius are those of the thrown sphere; the inflate time is not shown.
            Add("Frieza", "Supernova", Stun +
                $"Raise a finger and inflate a giant Supernova overhead, then hurl it for {FighterKit.Dmg(FriezaFighter.Supernova.damage)} in a {M(FriezaFighter.Supernova.radius)} radius.");
            // The slam prefers endDamage and endRadius when each is above zero and otherwise
            // reuses the dash's damage or radius. With endDamage 0 both printed damages are equal.
            Add("Frieza", "Golden Nova Strike", Stun +
                $"Become a golden comet and tear {M(FriezaFighter.GoldenDash.range)} through everything in your path for {FighterKit.Dmg(FriezaFighter.GoldenDash.damage)} each, then slam down for {FighterKit.Dmg(FriezaFighter.GoldenDash.endDamage > 0f ? FriezaFighter.GoldenDash.endDamage : FriezaFighter.GoldenDash.damage)} in a {M(FriezaFighter.GoldenDash.endRadius > 0f ? FriezaFighter.GoldenDash.endRadius : FriezaFighter.GoldenDash.radius)} radius where you stop.");
            // The line pierce and the end explosion use distinct fields (damage versus explosion
            // and explosionRadius).
            Add("Frieza", "Black Death Beam", Stun +
                $"Fire a Black Death Beam that pierces everything in a line for {FighterKit.Dmg(FriezaFighter.BlackDeathBeam.damage)}, reaching {M(FriezaFighter.BlackDeathBeam.range)}, and explodes for {FighterKit.Dmg(FriezaFighter.BlackDeathBeam.explosion)} in a {M(FriezaFighter.BlackDeathBeam.explosionRadius)} radius where it stops.");

            // -------------------------------------------------------- BROLY
            Add("Broly", "Gigantic Meteor", Stun +
                $"Gather a huge green ki ball in one hand and hurl it, exploding for {FighterKit.Dmg(BrolyFighter.Meteor.damage)} in a {M(BrolyFighter.Meteor.radius)} radius.");
            // Figures come from BrolyFighter.Rampage while the lookup key is "Gigantic Strike".
            Add("Broly", "Gigantic Strike", Stun +
                $"Charge {M(BrolyFighter.Rampage.range)} at your target with a crushing lariat for {FighterKit.Dmg(BrolyFighter.Rampage.damage)} in a {M(BrolyFighter.Rampage.radius)} radius, slamming enemies into the ground.");
            // Damage and radius of the pushed sphere; its travel speed is not shown.
            Add("Broly", "Omega Blaster", Stun +
                $"Gather an enormous green ki sphere and push it forward slowly, exploding for {FighterKit.Dmg(BrolyFighter.Omega.damage)} in a {M(BrolyFighter.Omega.radius)} radius.");

            // -------------------------------------------------------- JIREN
            Add("Jiren", "Kiai", Stun +
                $"Unleash a Kiai of pure ki that wipes out enemy projectiles and deals {FighterKit.Dmg(JirenFighter.Kiai.damage)} to everything within {M(JirenFighter.Kiai.radius)}, blasting it away.");
            // Same thrown-sphere wording as Gigantic Meteor, reading
            // JirenFighter.GiganticPowerImpact.
            Add("Jiren", "Gigantic Power Impact", Stun +
                $"Gather a massive crimson sphere in one hand and hurl it, exploding for {FighterKit.Dmg(JirenFighter.GiganticPowerImpact.damage)} in a {M(JirenFighter.GiganticPowerImpact.radius)} radius.");
            // -------------------------------------------------------- BEERUS
            Add("Beerus", "Effortless Takedown", Stun +
                $"Can't be bothered: blink between up to {BeerusFighter.EffortlessTakedown.chain} enemies and drop each one with a single lazy blow for {FighterKit.Dmg(BeerusFighter.EffortlessTakedown.damage)} (at least {BeerusFighter.EffortlessTakedown.minStrikes} blows: with fewer enemies, they are hit again).");
            // Reads GodsWrath for blow count, per-blow damage and finisher.
            Add("Beerus", "God of Destruction's Wrath", Stun +
                $"Lock onto a target and unleash a God of Destruction's wrath: {BeerusFighter.GodsWrath.hits} blows for {FighterKit.Dmg(BeerusFighter.GodsWrath.damagePerHit)} each, ending in a palm blast for {FighterKit.Dmg(BeerusFighter.GodsWrath.finisher)}.");
            // Only damage and radius are printed; the sky effect in the text has no figure.
            Add("Beerus", "Clash of Gods", Stun +
                $"Close in on your target and throw a single divine punch for {FighterKit.Dmg(BeerusFighter.ClashOfGods.damage)}. The impact splits the sky and rocks everything within {M(BeerusFighter.ClashOfGods.radius)}.");
            // executeThreshold and bossMaxHealth are fractions shown as whole percentages, the
            // same conversion as Ultra Ego Hakai, but read from HakaiField.
            Add("Beerus", "Mass Hakai", Stun +
                $"Raise your palm and <style=cIsDamage>Hakai</style> up to {BeerusFighter.HakaiField.maxTargets} enemies in front of you, up to {M(BeerusFighter.HakaiField.range)} away: they shimmer violet, then take {FighterKit.Dmg(BeerusFighter.HakaiField.damage)}. Non-bosses left under {BeerusFighter.HakaiField.executeThreshold * 100f:0}% health crumble away; bosses also lose {BeerusFighter.HakaiField.bossMaxHealth * 100f:0}% of their max health.");

            // The caller gets the filled table; ApplyAll builds a new one on each call.
            return t;
        }
    }
}
