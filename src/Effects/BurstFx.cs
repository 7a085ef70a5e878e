/*
 * Builds the client-side burst visuals and the server-side effects of a ki burst. Init clones two
 * stock effect prefabs into tinted versions that carry EffectTint, and that component recolours
 * each spawned copy from its EffectData colour a frame after it appears. TintedPuffs, WhiteFlash
 * and the grow-sphere helpers only draw, and they return early on headless batch-mode builds.
 * BlindServer and ReleaseServer run only while NetworkServer is active: they stun enemies in a
 * sphere, add buffs, can erase enemy projectiles and can charge the caster health. ScreenWhiteout
 * keeps a single overlay canvas, and a new flash replaces the running one only when it is at least
 * as bright.
 */
using System.Collections.Generic;
using BepInEx;
using GohanMod.Modules;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.Effects {
    // Tinted mid-air burst puffs, a client-only white screen flash, the grow sphere and the
    // blind-stun / release waves.
    public static class BurstFx {
        /// <summary>
        /// Tinted clones made by Init. Either one stays null if cloning failed, and SpawnLocal then
        /// falls back to the untinted source effect.
        /// </summary>
        public static GameObject TintedTransformBurst;
        public static GameObject TintedBigExplosion;

        // ============================================================================
        public static void Init() {
            TintedTransformBurst = MakeTinted(GohanEffects.TransformBurst, "DBZTintedTransformBurst");
            TintedBigExplosion = MakeTinted(GohanEffects.BigExplosion, "DBZTintedBigExplosion");
        }

        // Registers a recoloured clone of <paramref name="source"/> carrying an EffectTint; null when unavailable
        private static GameObject MakeTinted(GameObject source, string name) {
            // Only prefabs that already have an EffectComponent are cloned, because EffectTint
            // later reads the colour from that component's effectData.
            if (!source || !(bool)source.GetComponent<EffectComponent>()) return null;
            try {
                // The false argument asks InstantiateClone for a clone without network
                // registration. The tint is applied locally on each client.
                var clone = source.InstantiateClone(name, false);
                clone.AddComponent<EffectTint>();
                // Registering the clone as effect content lets EffectManager spawn it by prefab in
                // the same way as the stock effects.
                ContentAddition.AddEffect(clone);
                return clone;
            }
            catch (System.Exception e) {
                GohanPlugin.Log.LogWarning("[Gohan] Tinted effect " + name + " unavailable, bursts fall back to untinted puffs: " + e.Message);
                return null;
            }
        }

        // ============================================================================
        private static void SpawnLocal(GameObject tinted, GameObject fallback, Vector3 pos, float scale, Color color) {
            // Headless servers have nothing to draw, so no effect is spawned there.
            if (Application.isBatchMode) return;
            if (!(bool)tinted) { GohanEffects.Spawn(fallback, pos, Quaternion.identity, scale, false); return; }
            // The colour travels in EffectData.color, and EffectTint.Apply reads it back on the
            // instance. The trailing false keeps the spawn local rather than sending it to other
            // clients.
            EffectManager.SpawnEffect(tinted, new EffectData {
                origin = pos,
                rotation = Quaternion.identity,
                scale = scale,
                color = color
            }, false);
        }

        // Mid/ground burst around <paramref name="body"/>: a tinted ground puff + a bigger explosion puff
        // and (only when <paramref name="core"/> is supplied) a hot brighter core flash in that colour
        public static void TintedPuffs(CharacterBody body, float radius, Color color, Color? core) {
            // Produces two puffs: a ground burst at the feet with scale radius, and an explosion
            // at the body's core with scale 0.6 × radius. The explosion uses core when it is
            // given, otherwise color.
            if (!(bool)body) return;
            SpawnLocal(TintedTransformBurst, GohanEffects.TransformBurst, body.footPosition, radius, color);
            SpawnLocal(TintedBigExplosion, GohanEffects.BigExplosion, body.corePosition, radius * 0.6f, core ?? color);
            if (core == null || Application.isBatchMode) return;
            // The extra core flash is a throwaway object at the body's core. It holds two particle
            // layers pushed toward white and one light that LightFade dims, and it is destroyed
            // after 1.5 s.
            var obj = new GameObject("DBZBurstCore") {
                transform = { position = body.corePosition }
            };
            // Particle sizes are capped so huge radii stay readable. For radius 20, the Core size
            // 11 is capped to 9, the Hot size 5 is capped to 4, and the light range is 20 × 1.5 +
            // 4 = 34.
            GohanEffects.CreateParticles(obj.transform, "Core", GohanEffects.GlowMaterial,
                Color.Lerp(core.Value, Color.white, 0.25f), 0f, Mathf.Min(radius * 0.55f, 9f), 0.35f, 0f, 0.05f).Emit(3);
            GohanEffects.CreateParticles(obj.transform, "Hot", GohanEffects.GlowMaterial,
                Color.Lerp(core.Value, Color.white, 0.7f), 0f, Mathf.Min(radius * 0.25f, 4f), 0.25f, 0f, 0.05f).Emit(2);
            var light = GohanEffects.CreateLight(obj.transform, core.Value, radius * 1.5f + 4f, 8f);
            obj.AddComponent<LightFade>().Init(light, 8f, 0.5f);
            Object.Destroy(obj, 1.5f);
        }

        public static void WhiteFlash(CharacterBody body, float radius, float blindRadius) {
            if (!(bool)body || Application.isBatchMode) return;
            // The flash is centred on the aim origin, which is roughly eye height. Bodies without
            // an input bank use a point half a unit above the core.
            var origin = (bool)body.inputBank ? body.inputBank.aimOrigin : body.corePosition + Vector3.up * 0.5f;
            var obj = new GameObject("DBZWhiteFlash") {
                transform = { position = origin }
            };
            GohanEffects.CreateParticles(obj.transform, "Bloom", GohanEffects.GlowMaterial,
                new Color(1f, 1f, 1f, 0.6f), 0f, Mathf.Min(radius * 1.4f, 26f), 0.45f, 0f, 0.05f).Emit(2);
            GohanEffects.CreateParticles(obj.transform, "Core", GohanEffects.GlowMaterial,
                Color.white, 0f, Mathf.Min(radius * 0.5f, 9f), 0.3f, 0f, 0.05f).Emit(3);
            var light = GohanEffects.CreateLight(obj.transform, Color.white, radius * 2f + 6f, 14f);
            obj.AddComponent<LightFade>().Init(light, 14f, 0.7f);
            Object.Destroy(obj, 1.5f);
            // A white ground shockwave at the feet always comes with the flash. The blind part
            // below is skipped when blindRadius is 0 or less.
            Shockwave.Ground(body.footPosition, radius, Color.white, 0.5f, false, 0f, body.corePosition);
            if (blindRadius <= 0f) return;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) {
                CharacterBody localBody = user?.cachedBody;
                // The caster's own local player is never whited out.
                if (!(bool)localBody || localBody == body) continue;
                var d = Vector3.Distance(localBody.corePosition, origin);
                if (d > blindRadius) continue;
                Transform cam = user.cameraRigController && (bool)user.cameraRigController.sceneCam
                    ? user.cameraRigController.sceneCam.transform : null;
                var facing = cam ? Vector3.Dot(cam.forward, (origin - cam.position).normalized) : 1f;
                // Looking toward the flash (dot above 0.3) gives full strength, and looking away
                // gives 0.35. Distance then fades it linearly down to 0.55 at the blind edge.
                // Example: facing the flash at d = 5 with blindRadius 10 gives strength 0.775, so
                // alpha is about 0.66 and the flash lasts about 1.04 s.
                var strength = (facing > 0.3f ? 1f : 0.35f) * Mathf.Lerp(1f, 0.55f, d / Mathf.Max(0.1f, blindRadius));
                ScreenWhiteout.Play(0.85f * strength, 0.5f + 0.7f * strength);
                // The loop stops at the first local user inside the blind radius.
                return;
            }
        }

        // ============================================================================
        // Client-only grow sphere. Pure VFX
        public static GameObject CreateGrowSphere(Color color) {
            // Returns null on headless builds, so callers must tolerate a missing sphere.
            // UpdateGrowSphere already returns early on null.
            if (Application.isBatchMode) return null;
            var obj = new GameObject("DBZBurstGrowSphere");
            GohanEffects.CreateParticles(obj.transform, "Glow", GohanEffects.GlowMaterial,
                new Color(color.r, color.g, color.b, 0.7f), 30f, 1.5f, 0.35f, 0f, 0.02f);
            GohanEffects.CreateParticles(obj.transform, "Core", GohanEffects.GlowMaterial,
                Color.Lerp(color, Color.white, 0.7f), 30f, 0.85f, 0.25f, 0f, 0.02f);
            // Gather particles start in a larger shell and move inward at speed -3, so they look
            // like energy being pulled into the sphere.
            var gather = GohanEffects.CreateParticles(obj.transform, "Gather", GohanEffects.GlowMaterial,
                Color.Lerp(color, Color.white, 0.4f), 50f, 0.08f, 0.35f, -3f, 1.6f);
            var gatherMain = gather.main;
            gatherMain.startSpeed = -3f;            // inward
            GohanEffects.CreateLight(obj.transform, color, 6f, 4f);
            // Starts at 0.15 scale so the first frame is not full size before UpdateGrowSphere
            // takes over.
            obj.transform.localScale = Vector3.one * 0.15f;
            return obj;
        }

        public static void UpdateGrowSphere(GameObject sphere, Vector3 center, float diameter, float t) {
            if (!sphere) return;
            t = Mathf.Clamp01(t);
            // Grows from 15% to 100% of diameter as t goes from 0 to 1, with a ±4% pulse whose
            // depth scales with t. Example: diameter 4 at t = 0.5 gives about 2.3, pulsing between
            // about 2.25 and 2.35.
            var d = diameter * Mathf.Lerp(0.15f, 1f, t) * (1f + Mathf.Sin(Time.time * 22f) * 0.04f * t);
            sphere.transform.position = center;
            sphere.transform.localScale = Vector3.one * Mathf.Max(0.05f, d);
            var light = sphere.GetComponentInChildren<Light>();
            // The light follows the size: at d = 2.3 and t = 0.5 its range is 8.6 and its
            // intensity is 6.
            if ((bool)light) { light.range = 4f + d * 2f; light.intensity = 3f + 6f * t; }
        }

        // ----- blind-stun wave -------------------
        public static void BlindServer(CharacterBody body, float radius, States.BlindSpec spec) {
            // Runs only on the server, and a null spec means there is nothing to apply.
            if (!NetworkServer.active || !(bool)body || spec == null) return;
            // Line-of-sight checks start half a unit above the core, while the overlap sphere
            // itself is centred on the core.
            var origin = body.corePosition + Vector3.up * 0.5f;
            var myTeam = (bool)body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            if (!body.hasEffectiveAuthority) HitboxDebug.Sphere(body.corePosition, radius);
            // One body can own several hurtboxes. The set makes each HealthComponent take the
            // stun, debuff and aggro reset only once.
            var hit = new HashSet<HealthComponent>();
            foreach (var col in Physics.OverlapSphere(body.corePosition, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                var hurtBox = col.GetComponent<HurtBox>();
                var healthComponent = hurtBox ? hurtBox.healthComponent : null;
                if (!healthComponent || !healthComponent.alive || healthComponent.body == body) continue;
                if (!hit.Add(healthComponent)) continue;
                // Team rules for splash hits decide whether an ally is affected. A body with no
                // TeamComponent is treated as Player team.
                if (!FriendlyFireManager.ShouldSplashHitProceed(healthComponent, myTeam)) continue;
                var targetBody = healthComponent.body;
                var pos = targetBody ? targetBody.corePosition : healthComponent.transform.position;
                // Any world geometry between the caster and the target's core blocks the effect
                // for that target.
                if (Physics.Linecast(origin, pos, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Bosses and champions get spec.bossStun instead of spec.stun, for the stun and
                // for the Weak buff duration.
                var boss = targetBody && (targetBody.isBoss || targetBody.isChampion);
                var setter = healthComponent.GetComponent<SetStateOnHurt>();
                if ((bool)setter && setter.canBeStunned) setter.SetStun(boss ? spec.bossStun : spec.stun);
                // Weak lasts through the stun plus spec.weakened seconds. For example, stun 2 and
                // weakened 3 give 5 s of Weak.
                if ((bool)targetBody && spec.weakened > 0f)
                    targetBody.AddTimedBuff(RoR2Content.Buffs.Weak, (boss ? spec.bossStun : spec.stun) + spec.weakened);
                // Resets each AI on the target's master that currently targets the caster, so it
                // must pick a new enemy.
                if (spec.dropAggro && targetBody && targetBody.master)
                    foreach (var ai in targetBody.master.GetComponents<RoR2.CharacterAI.BaseAI>())
                        if (ai.currentEnemy != null && ai.currentEnemy.gameObject == body.gameObject) ai.currentEnemy.Reset();
            }
            // The caster cloak and cloak speed buffs apply even when no enemy was caught.
            if (spec.casterCloak > 0f) {
                body.AddTimedBuff(RoR2Content.Buffs.Cloak, spec.casterCloak);
                body.AddTimedBuff(RoR2Content.Buffs.CloakSpeed, spec.casterCloak);
            }
        }

        // ============================================================================
        // Release finish: stun nearby, erase enemy projectiles, then the ki spend.
        // <paramref name="selfHealthCostFraction"/> > 0 drains that share of the caster's current health
        public static void ReleaseServer(CharacterBody body, float radius, float stunDuration,
                                         bool eraseProjectiles, float selfHealthCostFraction) {
            if (!NetworkServer.active || !(bool)body) return;
            var origin = body.corePosition;
            var myTeam = (bool)body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            // The stun pass runs only for a positive duration. It uses the same dedupe and team
            // check as BlindServer, but without line of sight or bosses.
            if (stunDuration > 0f) {
                if (!body.hasEffectiveAuthority) HitboxDebug.Sphere(origin, radius);
                var hit = new HashSet<HealthComponent>();
                foreach (var col in Physics.OverlapSphere(origin, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                    var hurtBox = col.GetComponent<HurtBox>();
                    var healthComponent = hurtBox ? hurtBox.healthComponent : null;
                    if (!healthComponent || !healthComponent.alive || healthComponent.body == body) continue;
                    if (!hit.Add(healthComponent)) continue;
                    if (!FriendlyFireManager.ShouldSplashHitProceed(healthComponent, myTeam)) continue;
                    var setter = healthComponent.GetComponent<SetStateOnHurt>();
                    if ((bool)setter && setter.canBeStunned) setter.SetStun(stunDuration);
                }
            }
            if (eraseProjectiles) {
                HitboxDebug.Sphere(origin, radius, HitboxDebug.ProjectileColor, HitboxDebug.Life);
                var seen = new HashSet<ProjectileController>();
                // Projectile layers are queried separately from entities. GetComponentInParent
                // reaches the controller from any child collider of the projectile.
                foreach (var col in Physics.OverlapSphere(origin, radius, LayerIndex.projectile.mask | LayerIndex.projectileWorldOnly.mask, QueryTriggerInteraction.Collide)) {
                    var projectile = col.GetComponentInParent<ProjectileController>();
                    // The caster's own projectiles and any whose TeamFilter matches the caster's
                    // team are kept.
                    if (!projectile || projectile.owner == body.gameObject) continue;
                    var team = projectile.GetComponent<TeamFilter>();
                    if (team && team.teamIndex == myTeam) continue;
                    // Collecting into a set first removes duplicates when one projectile has
                    // several colliders, so each one is destroyed once.
                    seen.Add(projectile);
                }
                foreach (var p in seen)
                    if ((bool)p) {
                        GohanEffects.Spawn(GohanEffects.PunchImpact, p.transform.position, Quaternion.identity, 1f, true);
                        Object.Destroy(p.gameObject);
                    }
            }
            if (selfHealthCostFraction > 0f && (bool)body.healthComponent && body.healthComponent.alive) {
                // The cost is a share of current health, not maximum health. With 800 health and
                // fraction 0.25, it takes 200.
                var cost = body.healthComponent.health * Mathf.Clamp01(selfHealthCostFraction);
                // NonLethal keeps the drain from killing the caster, BypassArmor and BypassBlock
                // keep the full amount, and procCoefficient 0 keeps it from triggering on-hit
                // items.
                if (cost > 0f)
                    body.healthComponent.TakeDamage(new DamageInfo {
                        damage = cost, position = origin, force = Vector3.zero, procCoefficient = 0f, crit = false,
                        damageColorIndex = DamageColorIndex.Default,
                        damageType = new DamageTypeCombo(DamageType.BypassArmor | DamageType.NonLethal | DamageType.BypassBlock, DamageTypeExtended.Generic, DamageSource.NoneSpecified)
                    });
            }
        }
    }

    // Tints a cloned effect prefab once at spawn, from its own EffectData.color:
    // every ParticleSystem keeps its shape/size/timing and just sheds its authored hue (max-channel
    // brightness preserved), materials with a _TintColor property get it retinted through a
    // MaterialPropertyBlock, and every Light child takes the tint directly.
    public class EffectTint : MonoBehaviour {
        /// <summary>
        /// Set again in OnEnable, so a re-enabled instance is retinted from its new effect data.
        /// </summary>
        bool pending = true;                        // first pass has to wait a frame (effectData not yet copied)
        /// <summary>
        /// The arrays below all line up by index with the child components gathered in Awake.
        /// </summary>
        ParticleSystem[] systems;
        ParticleSystem.MinMaxGradient[] startColors;
        ParticleSystem.MinMaxGradient[] lifeColors;
        Renderer[] renderers;
        Color?[] rendererTints;
        Light[] lights;
        MaterialPropertyBlock block;

        void Awake() {
            systems = GetComponentsInChildren<ParticleSystem>(true);
            startColors = new ParticleSystem.MinMaxGradient[systems.Length];
            lifeColors = new ParticleSystem.MinMaxGradient[systems.Length];
            // Capturing authored colours once means each Apply maps from the originals, so
            // repeated spawns do not compound earlier tints.
            for (int i = 0; i < systems.Length; i++) {               // snapshot the authored base colours once
                startColors[i] = systems[i].main.startColor;
                lifeColors[i] = systems[i].colorOverLifetime.color;
            }
            renderers = GetComponentsInChildren<Renderer>(true);
            rendererTints = new Color?[renderers.Length];
            for (int i = 0; i < renderers.Length; i++) {
                var m = renderers[i].sharedMaterial;
                // Only materials with a _TintColor property get an entry. Null entries are skipped
                // in Apply.
                if ((bool)m && m.HasProperty("_TintColor")) rendererTints[i] = m.GetColor("_TintColor");
            }
            lights = GetComponentsInChildren<Light>(true);
            // One shared property block is reused for every renderer to recolour per instance
            // without touching the shared materials.
            block = new MaterialPropertyBlock();
        }

        void OnEnable() => pending = true;
        void Update() {  // one frame later the effect data is in place
            if (!pending) return;
            pending = false;
            var ec = GetComponent<EffectComponent>();
            if ((bool)ec && ec.effectData != null) Apply(ec.effectData.color);
        }

        void Apply(Color tint) {                     // EffectData.color is the colour the call site passed
            // Only the tint's RGB is used. Alpha stays as authored through Map, which keeps c.a.
            tint.a = 1f;
            for (int i = 0; i < systems.Length; i++) {   // shape/timing preserved, only the hue moves
                if (!systems[i]) continue;
                var main = systems[i].main;
                main.startColor = Recolor(startColors[i], tint);
                var col = systems[i].colorOverLifetime;
                // Colour over lifetime is mapped toward white, keeping only brightness. The start
                // colour then carries the hue alone, because the two colours multiply.
                if (col.enabled) col.color = Recolor(lifeColors[i], Color.white);
            }
            for (int i = 0; i < renderers.Length; i++) {     // Tinted materials must keep their glow
                if (!renderers[i] || rendererTints[i] == null) continue;
                renderers[i].GetPropertyBlock(block);
                // Writing through the block keeps the shared material unchanged for other
                // instances and for the untinted original.
                block.SetColor("_TintColor", Map(rendererTints[i].Value, tint));
                renderers[i].SetPropertyBlock(block);
            }
            foreach (var l in lights) if ((bool)l) l.color = tint;
        }

        static Color Map(Color c, Color tint) {
            // Example: c = (0.2, 0.8, 0.4) with tint (1, 0.5, 0) gives maxC 0.8 and a result of
            // (0.8, 0.4, 0), keeping c's alpha.
            var maxC = Mathf.Max(c.r, Mathf.Max(c.g, c.b));  // brightness kept, saturation pushed to the full hue
            return new Color(tint.r * maxC, tint.g * maxC, tint.b * maxC, c.a);
        }

        static Gradient Map(Gradient g, Color tint) {
            if (g == null) return null;
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Map(keys[i].color, tint);
            // Builds a new Gradient rather than editing the authored one, leaving the snapshot
            // intact. Alpha keys and blend mode are carried over.
            var n = new Gradient { mode = g.mode };
            n.SetKeys(keys, g.alphaKeys);
            return n;
        }

        /// <summary>
        /// Remaps each gradient mode the particle system can use. Any other mode is returned
        /// unchanged.
        /// </summary>
        static ParticleSystem.MinMaxGradient Recolor(ParticleSystem.MinMaxGradient g, Color tint) {
            switch (g.mode) {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Map(g.color, tint));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Map(g.colorMin, tint), Map(g.colorMax, tint));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Map(g.gradient, tint));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Map(g.gradientMin, tint), Map(g.gradientMax, tint));
                case ParticleSystemGradientMode.RandomColor:
                    // RandomColor samples from a gradient, so the gradient is mapped and the mode
                    // set back, because the gradient constructor produces Gradient mode.
                    return new ParticleSystem.MinMaxGradient(Map(g.gradient, tint)) {
                        mode = ParticleSystemGradientMode.RandomColor
                    };
                default:
                    return g;
            }
        }
    }

    // Client-only white screen flash for the burst blind: a full-screen Image on its own overlay canvas,
    // its alpha driven by its own Update
    public class ScreenWhiteout : MonoBehaviour {
        public static void Play(float alpha, float duration) {
            // Non-positive alpha is ignored, so a zero-strength hit neither creates the canvas nor
            // resets a running fade.
            if (Application.isBatchMode || alpha <= 0f) return;   // headless servers have no canvas/screen
            if (!current) {
                var go = new GameObject("DBZScreenWhiteout", typeof(RectTransform));
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The high sorting order puts the white layer above other overlay canvases.
                canvas.sortingOrder = 30000;
                var child = new GameObject("White", typeof(RectTransform));
                var rt = (RectTransform)child.transform;
                rt.SetParent(go.transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // Zero-offset anchors stretch the image over the whole screen, and raycastTarget
                // false lets clicks pass through it.
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                current = go.AddComponent<ScreenWhiteout>();
                current.image = child.AddComponent<UnityEngine.UI.Image>();
                current.image.raycastTarget = false;
            }
            // Compared against the current faded alpha, not the starting peak. A flash of 0.5 can
            // restart one that began at 0.9 once it has faded below 0.5.
            if (alpha >= current.Alpha) {                        // a stronger new hit takes over; a weaker one cannot cut it short
                current.peak = alpha;
                // The duration has a floor of 0.1 s, so the fade never divides by zero.
                current.life = Mathf.Max(0.1f, duration);
                current.age = 0f;
            }
        }

        /// <summary>
        /// The single live whiteout, shared by every Play call. It is cleared in OnDestroy so the
        /// next Play builds a new canvas.
        /// </summary>
        static ScreenWhiteout current;
        UnityEngine.UI.Image image;
        float peak, life, age;

        /// <summary>
        /// Fades linearly: peak 0.8 over a life of 1 s is 0.4 at 0.5 s and 0 at 1 s.
        /// </summary>
        float Alpha => life > 0f ? peak * (1f - Mathf.Clamp01(age / life)) : 0f;

        void Update() {
            age += Time.unscaledDeltaTime;               // keep fading even if something else pauses the game
            var a = Alpha;
            if (image) image.color = new Color(1f, 1f, 1f, a);
            // The whole canvas object is destroyed when the fade ends.
            if (age >= life) Destroy(gameObject);
        }

        void OnDestroy() { if (current == this) current = null; }
    }
}
