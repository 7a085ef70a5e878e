using GohanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace GohanMod.Effects
{
    /// <summary>
    /// A body snapping away (or showing up somewhere new): a streak burst and a puff that evaporate with
    /// a flat expanding ring and a flash of light, rather than a plain poof of smoke.
    /// </summary>
    public class KiVanishPuff : MonoBehaviour
    {
        private const float Life = 0.35f;

        private Light flash;
        private LineRenderer ring;
        private float age;
        private float scale;

        public static void Spawn(Vector3 position, Color color, float scale = 1f)
        {
            // Spawn cannot return a handle. The puff destroys itself.
            if (Application.isBatchMode) return; // no game assets outside a game
            GameObject puff = new GameObject("DBZVanishPuff");
            puff.transform.position = position;
            KiVanishPuff effect = puff.AddComponent<KiVanishPuff>();
            // Scale is floored at 0.2 so a tiny body still gets a visible puff.
            effect.Build(color, Mathf.Max(0.2f, scale));
        }

        private void Build(Color color, float s)
        {
            scale = s;
            Color rim = Color.Lerp(color, Color.white, 0.6f);

            // Little streaks flying out in a fast burst, stretched along their motion.
            ParticleSystem streaks = GohanEffects.CreateParticles(transform, "Streaks", GohanEffects.GlowMaterial,
                rim, 0f, 0.18f * s, 0.25f, 22f * s, 0.4f * s, world: true, shape: ParticleSystemShapeType.Circle);
            ParticleSystem.ShapeModule streakShape = streaks.shape;
            streakShape.rotation = new Vector3(90f, 0f, 0f); // outward around the body, not just up
            ParticleSystemRenderer streakR = streaks.GetComponent<ParticleSystemRenderer>();
            streakR.renderMode = ParticleSystemRenderMode.Stretch;
            streakR.velocityScale = 0.05f;
            streakR.lengthScale = 2.5f;
            streaks.Emit(14);

            // The puff: a soft cloud that scatters out and dies.
            ParticleSystem puff = GohanEffects.CreateParticles(transform, "Puff", GohanEffects.GlowMaterial,
                color, 0f, 1.6f * s, 0.3f, 2.5f * s, 0.5f * s, world: true, shape: ParticleSystemShapeType.Sphere);
            puff.Emit(6);

            // A bright core that flashes and is gone.
            ParticleSystem core = GohanEffects.CreateParticles(transform, "Core", GohanEffects.GlowMaterial,
                Color.white, 0f, 1.4f * s, 0.12f, 0f, 0.05f, world: true, shape: ParticleSystemShapeType.Sphere);
            core.Emit(1);

            // A flat ring that expands over the fade.
            GameObject ringHost = new GameObject("Ring");
            ringHost.transform.SetParent(transform, false);
            ring = ringHost.AddComponent<LineRenderer>();
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.positionCount = 32;
            for (int i = 0; i < 32; i++)
            {
                float angle = i * Mathf.PI * 2f / 32f;
                // A unit circle flat in the XZ plane. The host's scale sets its real radius.
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
            // The loop-safe copy - see KiShieldVisual.LoopLineMaterial - so the rim is one seamless ring.
            ring.sharedMaterial = KiShieldVisual.LoopLineMaterial(GohanEffects.GlowLineMaterial(color));
            ring.startColor = ring.endColor = rim;
            ring.startWidth = ring.endWidth = 0.25f * s;
            ring.shadowCastingMode = ShadowCastingMode.Off;
            ring.receiveShadows = false;
            // Matches the 0.3 start of the expansion in Update, so the first frame doesn't jump.
            ringHost.transform.localScale = Vector3.one * 0.3f * s;

            flash = GohanEffects.CreateLight(transform, color, intensity: 5f, range: 6f * s + 2f);

            // 0.6 s outlasts the 0.35 s fade.
            Object.Destroy(gameObject, 0.6f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            float t = Mathf.Clamp01(age / Life);
            float inverse = 1f - t;

            if (ring)
            {
                // Eases out from 0.3 to 2.2. At half of Life, 1 - 0.25 = 0.75 gives about 1.73
                // times the scale.
                ring.transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2.2f, 1f - inverse * inverse) * scale;
                ring.widthMultiplier = inverse;
                // Fully faded rings are hidden rather than drawn at zero width.
                ring.enabled = inverse > 0f;
            }
            if (flash) flash.intensity = 5f * inverse;
        }
    }
}
