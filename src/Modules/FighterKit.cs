using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using EntityStates;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.RecalculateStats;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.States;

namespace GohanMod.Modules
{
    /// <summary>
    /// The authoring vocabulary for a fighter definition file: config
    /// keys, tokens, kit builders, blast factories and form setup.
    /// Nothing here holds game logic; it all feeds the same
    /// FighterDef / action / def pipeline the shipped fighters use.
    /// </summary>
    public static class FighterKit
    {
        /// <summary>
        /// BepInEx rejects these characters in section and key names, so they are stripped before
        /// binding.
        /// </summary>
        static readonly char[] InvalidConfigChars = new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };
        public static string SafeKey(string s)
        {
            // Null, empty and already-valid names are returned as they are, without trimming.
            // Cleaned names are trimmed, so "Goku [SSJ]" becomes "Goku SSJ".
            if (string.IsNullOrEmpty(s) || s.IndexOfAny(InvalidConfigChars) < 0) return s;
            foreach (var bad in InvalidConfigChars) s = s.Replace(bad.ToString(), "");
            return s.Trim();
        }
        /// <summary>
        /// The section is "&lt;fighter&gt; - Ki Costs". The default value applies only until the
        /// config file holds a value for this key.
        /// </summary>
        public static ConfigEntry<float> Cost(string fighter, string move, float value, string desc = "")
            => GohanConfig.File.Bind(SafeKey(fighter + " - Ki Costs"), SafeKey(move), value, desc);
        /// <summary>
        /// The parameter order differs from BindForm's: regen moves ahead of aspd and ms, and
        /// unlock moves after charge and xp. Keep the mapping in step when editing either side.
        /// </summary>
        public static FormSettings Form(string fighter, int index, string name, string group,
            Color aura, Color spark, bool sparks, float auraScale, float drain,
            float dmg, float armor, float aspd, float ms, float regen, int unlock,
            float charge = 1.5f, float xp = 2.0f)
            => GohanConfig.BindForm(
                SafeKey(fighter + " - Form " + name), index, name, group,
                aura, spark, sparks, auraScale, drain,
                dmg, armor, regen, aspd, ms, charge, xp, unlock);
        /// <summary>
        /// Accepts "ff8800" or "#ff8800"; anything that can't be parsed becomes white.
        /// </summary>
        public static Color Hex(string hex)
            => ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out var c) ? c : Color.white;

        /// <summary>
        /// Cache keyed by name. A second call with the same name returns the first projectile and
        /// ignores the new colour, speed and sizes.
        /// </summary>
        static readonly Dictionary<string, GameObject> blasts = new Dictionary<string, GameObject>();
        /// <summary>
        /// A ki blast projectile cloned from the shared Ki Blast and tuned
        /// to the move: per-move speed, impact size and ghost, cached by
        /// name. The optional core/halo/rim colours go to the ghost
        /// builder; pass nothing to keep the shared look.
        /// </summary>
        public static GameObject KiBlastProjectile(string name, Color color, float speed = 110f,
            float blastRadius = 3.5f, float orbSize = 0f, Color? core = null, Color? halo = null, Color? rim = null)
        {
            if (blasts.TryGetValue(name, out var cached)) return cached;
            // Returns null, and caches nothing, while the shared Ki Blast is unavailable, so a
            // later call can still build it.
            if (!GohanProjectiles.KiBlast) return null;
            var p = PrefabAPI.InstantiateClone(GohanProjectiles.KiBlast, name + "Projectile", true);
            var simple = p.GetComponent<ProjectileSimple>();
            if (simple) simple.desiredForwardSpeed = speed;
            var impact = p.GetComponent<ProjectileImpactExplosion>();
            if (impact) impact.blastRadius = blastRadius;
            var controller = p.GetComponent<ProjectileController>();

            // ONE size for the orb you see and the projectile's own hit
            // sphere: the given orb size, or the move's default.
            float size = orbSize > 0 ? orbSize : KiOrb.SizeFor(name);

            // The orb itself: a ghost built for this move.
            if (controller)
            {
                var orb = KiOrb.Ghost(color, size, blastRadius, core, halo, rim);
                // No built recipe for this blast: fall back to tinting the engine's
                // own ghost.
                if (!orb && controller.ghostPrefab)
                {
                    // Cloned without network registration, unlike the projectile itself.
                    orb = PrefabAPI.InstantiateClone(controller.ghostPrefab, name + "Ghost", false);
                    GohanProjectiles.Tint(orb, color);
                }
                if (orb)
                {
                    controller.ghostPrefab = orb;
                    controller.ghostPrefabAddress = new AssetReferenceT<GameObject>("");
                }
            }

            // Hit detection uses half the orb size.
            GohanProjectiles.SetHitRadius(p, size * 0.5f);
            // Debug wire showing the projectile's own hitbox.
            Effects.HitboxDebug.AttachToProjectile(p);
            // Track where a surviving ghost ends up at impact.
            DebugTools.ImpactProbe.Attach(p);
            if (DebugTools.ImpactProbe.Active) GohanPlugin.Log.LogInfo($"[DBZ] projectile {DebugTools.ImpactProbe.Describe(p)}");
            ContentAddition.AddProjectile(p);
            // Cached only after a successful build and registration, so the first build for each
            // name wins.
            blasts[name] = p;
            return p;
        }


        // ------------------------------------------------------------------
        //  Strings are data, not code: build them beside the definition that
        //  owns them
        // ------------------------------------------------------------------
        public static string Pct(float coefficient) => $"{coefficient * 100f:0}%";
        /// <summary>
        /// With no cost the suffix is empty. With a cost, the current config value is rounded into
        /// the text when it is built: 25.4 reads "Costs 25 Ki."
        /// </summary>
        public static string Ki(ConfigEntry<float> cost)
            => cost != null ? $" <style=cIsUtility>Costs {cost.Value:0} Ki.</style>" : "";
        /// <summary>
        /// Dmg(2.5f) reads "250% damage".
        /// </summary>
        public static string Dmg(float coefficient) => "<style=cIsDamage>" + Pct(coefficient) + " damage</style>";
        public static void Token(FighterDef def, string key, string text)
            => LanguageAPI.Add(def.tokenPrefix + key, text);
        /// <summary>
        /// Keys are upper-cased to match the tokens Make builds, so Skill(def, "Blast", ...) fills
        /// &lt;prefix&gt;BLAST_NAME and &lt;prefix&gt;BLAST_DESCRIPTION.
        /// </summary>
        public static void Skill(FighterDef def, string key, string name, string description)
        {
            LanguageAPI.Add(def.tokenPrefix + key.ToUpperInvariant() + "_NAME", name);
            LanguageAPI.Add(def.tokenPrefix + key.ToUpperInvariant() + "_DESCRIPTION", description);
        }
        public static void Basics(FighterDef def, string subtitle, string description, string outro,
            string failure, string passiveName, string passiveDesc)
        {
            Token(def, "NAME", def.displayName);
            Token(def, "SUBTITLE", subtitle);
            Token(def, "SKIN_DEFAULT", "Default");
            Token(def, "OUTRO_FLAVOR", outro);
            Token(def, "OUTRO_FAILURE", failure);
            // Key names are read once, when the tokens are registered. Rebinding the keys later
            // leaves the text showing the old ones.
            string transformKey = GohanConfig.TransformKey.Value.MainKey.ToString();
            string ultimateKey = GohanConfig.UltimateKey.Value.MainKey.ToString();
            Token(def, "DESCRIPTION", description +
                "<color=#CCD3E0>" +
                "\n\n< ! > Punches refill Ki. Blasts, beams and flight spend it. Hold <style=cIsUtility>Ki Charge</style> to recover fast." +
                "\n\n< ! > Tap <style=cIsUtility>" + transformKey + "</style> to transform. Forms drain Ki; mastery earned in each form unlocks the next." +
                "\n\n< ! > Press <style=cIsUtility>" + ultimateKey + "</style> for your form's Ultimate. <style=cIsUtility>Double jump</style> to fly." +
                "</color>\n");
            Token(def, "PASSIVE_NAME", passiveName);
            Token(def, "PASSIVE_DESCRIPTION", passiveDesc);
            var keywords = new StringBuilder("<style=cKeywordName>Forms</style><style=cSub>");
            // Starts at 1, so the base form gets no line; a fighter with one form gets only the
            // header.
            for (int i = 1; i < def.forms.Length; i++)
            {
                var f = def.forms[i];
                // The config damage value is shown as a percentage: 0.5 reads "+50% damage".
                keywords.Append($"<style=cIsDamage>{f.displayName}</style>: +{f.damage.Value * 100f:0}% damage");
                if (f.ultimate != null) keywords.Append($". Ultimate: {f.ultimate.name}");
                keywords.Append(".\n");
            }
            keywords.Append("</style>");
            Token(def, "KEYWORD_FORMS", keywords.ToString());
            // The percentage is read now, so later config edits don't change this text.
            Token(def, "KEYWORD_KI_REFILL", $"<style=cKeywordName>Ki Refill</style><style=cSub>Each swing that connects restores {GohanConfig.MeleeKiPercent.Value:0}% of your max Ki.</style>");
            Token(def, "KEYWORD_BEAM", "<style=cKeywordName>Beam</style><style=cSub>Hold to charge (drains Ki), release to fire. The longer you charge, the bigger, longer and stronger it gets.</style>");
        }
    }
}
