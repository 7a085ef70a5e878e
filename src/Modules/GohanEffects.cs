/*
 * Loads shared impact, explosion, dash and swing prefabs, registers network sound events and
 * builds tinted materials once in Init, then exposes helpers that spawn those effects, play the
 * sounds, flash character models and build particle-and-light visuals at runtime. Init must run
 * before the other helpers, because they read the fields it fills, such as GlowMaterial and
 * OverlayMaterial. Spawn and SoundServer return early on missing prefabs or sound defs, so a
 * failed asset load silences an effect instead of throwing. CreateKiBall composes CreateParticles
 * and CreateLight into one glowing object.
 */
using UnityEngine;
using RoR2;
using RoR2.Audio;
using R2API;
using UnityEngine.Networking;

namespace GohanMod.Modules
{
    public static class GohanEffects
    {
        public static GameObject PunchImpact;
        public static GameObject HeavyImpact;
        public static GameObject LightningImpact;
        public static GameObject BeamImpact;
        public static GameObject BigExplosion;
        public static GameObject TransformBurst;
        public static GameObject DashEffect;
        public static GameObject JumpBurst;
        public static GameObject MuzzleFlash;
        public static GameObject SwingEffect;
        public static NetworkSoundEventDef PowerDownSound;
        public static NetworkSoundEventDef LevelUpSound;
        public static NetworkSoundEventDef ZenkaiSound;

        public static Material GlowMaterial;     // additive soft glow
        public static Material FireMaterial;     // energy tufts
        public static Material BeamCoreMaterial; // bright tracer core
        public static Material BeamOuterMaterial; // saturated beam halo
        public static Material LightningMaterial;
        public static Material OverlayMaterial;

        public static void Init()
        {
            // Fallbacks chain onto fields assigned above them, so this order matters: if every
            // load failed, Heavy, Lightning, Beam, BigExplosion and TransformBurst would all end
            // up as PunchImpact. Dash, jump, muzzle and swing have no fallback and may stay null.
            PunchImpact = GohanAssets.Load<GameObject>("RoR2/Base/Loader/OmniImpactVFXLoader.prefab")
                ?? GohanAssets.Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab");
            HeavyImpact = GohanAssets.Load<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab") ?? PunchImpact;
            LightningImpact = GohanAssets.Load<GameObject>("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab") ?? PunchImpact;
            BeamImpact = GohanAssets.Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab") ?? HeavyImpact;
            BigExplosion = GohanAssets.Load<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab") ?? BeamImpact;
            TransformBurst = GohanAssets.Load<GameObject>("RoR2/Base/Loader/LoaderGroundSlam.prefab") ?? BigExplosion;
            DashEffect = GohanAssets.Load<GameObject>("RoR2/Base/Huntress/HuntressBlinkEffect.prefab");
            JumpBurst = GohanAssets.Load<GameObject>("RoR2/Base/JumpBoost/BoostJumpEffect.prefab");
            MuzzleFlash = GohanAssets.Load<GameObject>("RoR2/Base/Mage/MuzzleflashMageLightningLarge.prefab");
            SwingEffect = GohanAssets.Load<GameObject>("RoR2/Base/Loader/LoaderSwingBasic.prefab");

            // Each def gets a name and a Wwise event here; its network index is assigned later,
            // when the mod's content is registered.
            PowerDownSound = NetSound("nseDbzPowerDown", "Play_loader_R_expire");
            LevelUpSound = NetSound("nseDbzLevelUp", "Play_UI_levelUp_player");
            ZenkaiSound = NetSound("nseDbzZenkai", "Play_loader_R_activate");

            // All base materials are tinted white; per-color glow lines come from GlowLineMaterial
            // instead.
            GlowMaterial = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", Color.white);
            FireMaterial = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matFireStaticLarge.mat", Color.white);
            BeamCoreMaterial = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matTracerBright.mat", Color.white);
            BeamOuterMaterial = GohanAssets.TintedMaterial("RoR2/Base/Titan/matTitanBeam.mat", Color.white);
            LightningMaterial = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matLightningLongBlue.mat", Color.white);
            OverlayMaterial = GohanAssets.Load<Material>("RoR2/Base/Huntress/matHuntressFlashBright.mat");

            // Runs after the materials above are set, in case BurstFx reads them.
            Effects.BurstFx.Init();
        }

        private static NetworkSoundEventDef NetSound(string name, string eventName)
        {
            // Registered through R2API so the index is assigned with the rest of the mod's content.
            var def = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            def.name = name;
            def.eventName = eventName;
            ContentAddition.AddNetworkSoundEventDef(def);
            return def;
        }

        /// <summary>
        /// On the server with a registered index, the sound goes through EntitySoundManager so
        /// clients hear it; otherwise, including before the index is assigned, it plays only
        /// locally by event name.
        /// </summary>
        public static void SoundServer(NetworkSoundEventDef def, GameObject obj)
        {
            if (!def || !obj) return;
            if (NetworkServer.active && def.index != NetworkSoundEventIndex.Invalid)
                EntitySoundManager.EmitSoundServer(def.index, obj);
            else
                Util.PlaySound(def.eventName, obj);
        }

        /// <summary>
        /// Spawn does nothing on a null prefab, so callers can pass effects whose load failed.
        /// </summary>
        public static void Spawn(GameObject prefab, Vector3 position, Quaternion rotation, float scale = 1f, bool transmit = true)
        {
            if (!prefab) return;
            // The ground-slam effects keep their own ring sizes; big scales explode them into
            // panels and make particles billboard at the camera.
            if (prefab == BigExplosion || prefab == TransformBurst) scale = Mathf.Min(scale, 8f);

            // Example: a transform burst requested at scale 12 reaches here as 8, while a
            // PunchImpact at scale 12 stays 12.
            var data = new EffectData
            {
                origin = position,
                rotation = rotation,
                scale = scale
            };
            // With transmit true the effect is sent to other clients; false shows it only on this
            // machine.
            EffectManager.SpawnEffect(prefab, data, transmit);
        }

        /// <summary>
        /// Keyed by exact Color value, so colors that differ by any component get separate
        /// materials.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Color, Material> glowLines =
            new System.Collections.Generic.Dictionary<Color, Material>();

        // Tinted additive glow material for beam lines, cached per color.
        public static Material GlowLineMaterial(Color color)
        {
            // The existing check rebuilds a material that Unity has destroyed even though its
            // cache entry remains.
            if (glowLines.TryGetValue(color, out Material existing) && existing) return existing;
            // Same soft glow as GlowMaterial but tinted by color, with the extra 3f argument
            // passed to TintedMaterial.
            existing = GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", color, 3f);
            glowLines[color] = existing;
            return existing;
        }

        // Huntress-style flash on the character model.
        public static void FlashOverlay(Transform modelTransform, float duration)
        {
            // Needs both a model transform carrying a CharacterModel and a loaded overlay
            // material; otherwise no flash is shown.
            if (!modelTransform || !OverlayMaterial) return;
            var model = modelTransform.GetComponent<CharacterModel>();
            if (!model) return;
            var instance = TemporaryOverlayManager.AddOverlay(modelTransform.gameObject);
            instance.duration = duration;
            instance.animateShaderAlpha = true;
            // Alpha starts at 1 and eases to 0 over the overlay's duration, so the flash fades out
            // instead of cutting off.
            instance.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
            // The overlay component removes itself when done, so repeated flashes do not pile up.
            instance.destroyComponentOnEnd = true;
            instance.originalMaterial = OverlayMaterial;
            instance.AddToCharacterModel(model);
        }

        /// <summary>
        /// Builds a looping billboard emitter under parent; rate is particles per second, and size,
        /// lifetime and speed are the top of random ranges.
        /// </summary>
        public static ParticleSystem CreateParticles(Transform parent, string name, Material material, Color color,
            float rate, float size, float lifetime, float speed, float radius = 0f, bool world = true,
            ParticleSystemShapeType shape = ParticleSystemShapeType.Sphere, float gravity = 0f, bool prewarm = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing; stopping and clearing it first lets
            // main.duration be set, which Unity rejects while the system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.duration = 1f;
            main.loop = true;
            // Each of these ranges randomizes per particle, e.g. size 2 gives start sizes between
            // 1.2 and 2.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.7f, lifetime);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.6f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startColor = color;
            main.gravityModifier = gravity;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // Caps live particles; at rate 40 with 0.35 s lifetimes only about 14 exist at once.
            main.maxParticles = 400;
            main.prewarm = prewarm;
            // Hierarchy scaling makes particles shrink or grow with the parent's transform scale.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shapeModule = ps.shape;
            shapeModule.shapeType = shape;
            shapeModule.radius = radius;

            var colorOver = ps.colorOverLifetime;
            colorOver.enabled = true;
            var gradient = new Gradient();
            // Particles fade in to full alpha by 15% of their life, then fade to nothing at the
            // end.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            colorOver.color = gradient;

            var sizeOver = ps.sizeOverLifetime;
            sizeOver.enabled = true;
            // Size eases from 0.6 to 1.2 times the start size over each particle's life.
            sizeOver.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.2f));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// A shadowless point light parented to the given transform.
        /// </summary>
        public static Light CreateLight(Transform parent, Color color, float range, float intensity)
        {
            var go = new GameObject("GohanLight");
            go.transform.SetParent(parent, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        // A glowing ball of ki built from particles and a point light.
        public static GameObject CreateKiBall(Transform parent, Color color, float size)
        {
            var root = new GameObject("GohanKiBall");
            root.transform.SetParent(parent, false);

            // The core is the input color blended 60% toward white, with a radius of 0.01 so it
            // reads as a solid center.
            CreateParticles(root.transform, "Core", GlowMaterial, Color.Lerp(color, Color.white, 0.6f),
                30f, size, 0.25f, 0f, 0.01f, world: false);
            // A larger, dimmer halo at 2.2 times the ball's size.
            CreateParticles(root.transform, "Glow", GlowMaterial, color,
                25f, size * 2.2f, 0.35f, 0f, 0.05f, world: false);
            // Energy particles gathering toward the centre.
            var gather = CreateParticles(root.transform, "Gather", GlowMaterial, color,
                40f, size * 0.35f, 0.35f, -size * 6f, size * 2.5f, world: false);
            // Negative speed makes particles move toward the center from a sphere of radius 2.5
            // times size; setting it again here replaces the random range from CreateParticles
            // with one constant speed. At 6 times size over a 0.35 s life, each particle travels
            // 2.1 times size.
            var gatherMain = gather.main;
            gatherMain.startSpeed = -size * 6f;
            // Light range grows with size: size 0.5 gives a range of 7, size 2 gives 16.
            CreateLight(root.transform, color, 6f * size + 4f, 6f);
            return root;
        }
    }
}
