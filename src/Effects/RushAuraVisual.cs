using System.Collections.Generic;
using GohanMod.Modules;
using RoR2;
using RoR2.Audio;
using UnityEngine;

namespace GohanMod.Effects
{
    /// <summary>
    /// Attaches to a character's body while a flight state runs, shelling it in a personal ball of energy
    /// under a light and laying a soft fading trail behind. Call Stop() when the state ends: the trail is
    /// left where it was made and evaporates, the shell stops emitting, and the light eases out.
    /// </summary>
    public class RushAuraVisual : MonoBehaviour
    {
        private readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        private Light glow;
        private float lightStart;
        /// <summary>
        /// Negative means Stop has not been called. The fade runs from 0 upward.
        /// </summary>
        private float fadeAge = -1f;
        private const float FadeTime = 0.5f;

        /// <summary>
        /// Whole-body energy shell of the given color plus a soft trail blending trail -> trail2 (any
        /// color with zero alpha skips that layer). shellRadius > 0 overrides the body-fitting default.
        /// </summary>
        public static RushAuraVisual Create(RoR2.CharacterBody body, Color shell, float shellRadius, Color trail, Color trail2)
        {
            if (!body || Application.isBatchMode) return null; // no game assets outside a game
            GameObject host = new GameObject("DBZRushAura");
            // Parented to the core so the shell rides with the body without per-frame tracking.
            host.transform.SetParent(body.coreTransform ? body.coreTransform : body.transform, false);
            host.transform.localPosition = Vector3.zero;
            RushAuraVisual visual = host.AddComponent<RushAuraVisual>();
            visual.Build(body, shell, shellRadius, trail, trail2);
            return visual;
        }

        private void Build(RoR2.CharacterBody body, Color shell, float shellRadius, Color trail, Color trail2)
        {
            // The full-body energy shell.
            if (shell.a > 0f)
            {
                // Same fit as the shield's default: the larger body radius times 1.15, clamped to
                // 1.1..4.5.
                float radius = shellRadius > 0f ? shellRadius
                    : Mathf.Clamp(Mathf.Max(body.radius, body.bestFitRadius) * 1.15f, 1.1f, 4.5f);
                // A sparse shimmer that grows with the shell's size: the body stays readable under the
                // energy skin instead of drowning in it.
                Color rimGlow = Color.Lerp(shell, Color.white, 0.5f);
                // Rate grows with area: a 1.1 radius gives about 67 per second, 4.5 gives about
                // 486.
                ParticleSystem skin = GohanEffects.CreateParticles(transform, "Shell", GohanEffects.GlowMaterial,
                    new Color(rimGlow.r, rimGlow.g, rimGlow.b, 0.9f), 40f + 22f * radius * radius,
                    0.35f + 0.05f * radius, 0.22f, 0f, radius, world: false, shape: ParticleSystemShapeType.Sphere);
                ParticleSystem.ShapeModule skinShape = skin.shape;
                skinShape.radiusThickness = 0f; // a skin, not a smoke cloud
                systems.Add(skin);
                // A soft outer halo and a brighter inner core - the ball reads as a glowing sphere at
                // distance, not a flat translucent shell you can't tell from a coat.
                systems.Add(GohanEffects.CreateParticles(transform, "ShellGlow", GohanEffects.GlowMaterial,
                    new Color(shell.r, shell.g, shell.b, 0.45f), 30f, Mathf.Min(radius, 3f) * 2.1f, 0.2f, 0f, 0.05f,
                    world: false, shape: ParticleSystemShapeType.Sphere));
                systems.Add(GohanEffects.CreateParticles(transform, "Core", GohanEffects.GlowMaterial,
                    new Color(1f, 1f, 1f, 0.8f), 30f, Mathf.Min(radius, 2.2f) * 1.1f, 0.15f, 0f, 0.05f,
                    world: false, shape: ParticleSystemShapeType.Sphere));
                glow = GohanEffects.CreateLight(transform, shell, intensity: 4f, range: radius * 3f + 4f);
            }

            // A soft cloud of embers laid along the trail: wisps shifting between the two trail colors
            // that drift apart and evaporate where they were left.
            if (trail.a > 0f)
            {
                ParticleSystem embers = GohanEffects.CreateParticles(transform, "Trail", GohanEffects.GlowMaterial,
                    trail, 0f, 1.3f, 0.35f, 0f, 0.4f, world: true, shape: ParticleSystemShapeType.Sphere);
                ParticleSystem.MainModule main = embers.main;
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(trail.r, trail.g, trail.b, 0.85f), new Color(trail2.r, trail2.g, trail2.b, 0.85f));
                ParticleSystem.EmissionModule emission = embers.emission;
                emission.rateOverDistance = 3f; // thinner along a short hop, a fuller cloud across a long one
                systems.Add(embers);
                // A fine glitter of brighter sparks drifting off the smoke.
                ParticleSystem sparks = GohanEffects.CreateParticles(transform, "TrailSparks", GohanEffects.GlowMaterial,
                    Color.Lerp(trail2, Color.white, 0.5f), 0f, 0.25f, 0.4f, 2.5f, 0.6f, world: true,
                    shape: ParticleSystemShapeType.Sphere);
                ParticleSystem.EmissionModule sparkEmission = sparks.emission;
                sparkEmission.rateOverDistance = 2f;
                systems.Add(sparks);
                // The trail only brings its own light when no shell light exists.
                if (!glow) glow = GohanEffects.CreateLight(transform, trail, intensity: 2.5f, range: 8f);
            }

            // Remembered so the fade scales from whichever light was made.
            if (glow) lightStart = glow.intensity;
        }

        /// <summary>
        /// Ends the flight: the body-follow detaches, the origin keeps existing in the world long enough
        /// for the trail to evaporate behind.
        /// </summary>
        public void Stop()
        {
            // Repeated calls are ignored once fading has started.
            if (fadeAge >= 0f) return;
            fadeAge = 0f;
            // Keeps the world position while detaching, so the effect stays where the flight
            // ended.
            transform.SetParent(null, true);
            foreach (ParticleSystem system in systems)
            {
                // Stops new particles only; live ones finish their lifetime.
                if (system) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            Destroy(gameObject, FadeTime + 0.3f);
        }

        private void Update()
        {
            // Before Stop the light holds its start intensity.
            if (fadeAge < 0f) return;
            fadeAge += Time.deltaTime;
            // The light is gone in 0.25 s, half of FadeTime, well before the object is destroyed
            // at 0.8 s.
            if (glow) glow.intensity = lightStart * Mathf.Clamp01(1f - fadeAge / (FadeTime * 0.5f));
        }
    }
}
