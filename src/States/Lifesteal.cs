/*
 * Keeps per-body lifesteal windows on the server: Open records one, Close schedules its end, and a
 * damage-dealt hook applies it to each qualifying hit. The hook is subscribed lazily by the first
 * Open and never removed. Windows are keyed by body, so reopening replaces the old window. An
 * expired window is removed only when its body next deals damage, or when an Open prunes bodies
 * that have been destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using GohanMod.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // Server-side windows during which a body's damage heals it by a fraction and
    // refunds ki once, optionally only for damage from one skill source.
    public static class Lifesteal
    {
        /// <summary>
        /// Static, so the hook is added once for the whole process.
        /// </summary>
        static bool hooked;

        static readonly Dictionary<CharacterBody, Window> windows = new Dictionary<CharacterBody, Window>();

        class Window
        {
            public float fraction;
            public float kiOnce;
            public DamageSource? source;
            /// <summary>
            /// Stays infinite until Close, so an unclosed window never expires.
            /// </summary>
            public float until = float.PositiveInfinity;
        }

        public static void Open(CharacterBody body, float fraction, float kiOnce, DamageSource? source = null)
        {
            if (!NetworkServer.active || !body)
                return;
            if (!hooked)
            {
                hooked = true;
                GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            }
            // The Unity null check catches destroyed bodies. The keys are copied with ToList
            // because removing entries while enumerating them would throw.
            foreach (var dead in windows.Keys.Where(k => !k).ToList())
                windows.Remove(dead);
            // A fresh window resets the refund and any pending expiry.
            windows[body] = new Window { fraction = fraction, kiOnce = kiOnce, source = source };
        }

        // The window stays open for a short grace so hits still in flight count.
        public static void Close(CharacterBody body, float grace = 0.5f)
        {
            if (!NetworkServer.active || !body)
                return;
            if (windows.TryGetValue(body, out var window))
                window.until = Time.time + grace;
        }

        static void OnServerDamageDealt(DamageReport report)
        {
            var attacker = report != null ? report.attackerBody : null;
            if (!attacker || !windows.TryGetValue(attacker, out var window))
                return;
            // Expiry is checked lazily here, on the first hit after the grace period.
            if (Time.time > window.until)
            {
                windows.Remove(attacker);
                return;
            }
            // Self-damage and hits that dealt nothing neither heal nor refund.
            if (report.victimBody == attacker || report.damageDealt <= 0f)
                return;
            // With a source filter set, a hit with no damage info is rejected.
            if (window.source.HasValue
                && (report.damageInfo == null || report.damageInfo.damageType.damageSource != window.source.Value))
                return;
            // For example, 200 damage with a fraction of 0.1 heals 20.
            if (window.fraction > 0f && attacker.healthComponent && attacker.healthComponent.alive)
                attacker.healthComponent.Heal(report.damageDealt * window.fraction, default(ProcChainMask), true);
            if (window.kiOnce > 0f)
            {
                var controller = attacker.GetComponent<GohanController>();
                if (controller)
                    controller.AddKiServer(window.kiOnce);
                // Zeroed so that only the first qualifying hit refunds ki.
                window.kiOnce = 0f;
            }
        }
    }
}
