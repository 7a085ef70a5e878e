/*
 * Runs a delayed strike on a set of marked enemies from its own GameObject, which destroys itself
 * when done. FindTargets picks the enemies, and Launch builds one Mark per body and calls Begin,
 * which sets the end time and spawns the outlines and per-target effects. FixedUpdate then
 * advances age and, once past the delay, fires Erupt or Erase; for Telekinesis it lifts each
 * target and pops them in list order. Update only moves effects, shrinks dissolving models and
 * fades columns. Damage goes through Hit only when server is true, and OnDestroy removes any
 * effects still alive.
 */
using System.Collections.Generic;
using System.Linq;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // A Mark strikes the marked enemies after a wind-up: columns rising from the ground under them (Mark), an
    // erasing burst on each (Hakai), or lifting them and popping them one after another (Telekinesis).
    public class MarkBlast : MonoBehaviour
    {
        /// <summary>
        /// Window in seconds after the delay in which a dead or missing Hakai target starts
        /// dissolving; for example, with delay 1, deaths up to age 1.9 dissolve. It is also used as
        /// a keyframe time in the outline alpha curve.
        /// </summary>
        private const float EraseWatch = 0.9f;

        /// <summary>
        /// Holds one entry per target. done stops the effect from following the target once it has
        /// fired, and dissolving keeps Dissolve from running twice for the same mark.
        /// </summary>
        private class Mark
        {
            public HurtBox hurtBox;
            public HealthComponent hc;
            public Vector3 last; // latest known core position, so the burst happens even if the body dies first
            public Vector3 liftFrom; // Telekinesis: lifted from the bottom of the body, not its core
            public bool done;
            public bool dissolving;
            public float dissolveAge;
            /// <summary>
            /// Update shrinks the model from the scale captured here while the target dissolves.
            /// </summary>
            public Transform model;
            public Vector3 modelScale;
            public GameObject fx; // per-target effect
        }

        /// <summary>
        /// Launch adds at most one Mark per HealthComponent. In Telekinesis, a target's index in
        /// this list sets when it pops.
        /// </summary>
        private readonly List<Mark> marks = new List<Mark>();
        /// <summary>
        /// Column adds each beam here so it can be faded after the burst, or when this object is
        /// destroyed.
        /// </summary>
        private readonly List<DBZBeamVisual> columns = new List<DBZBeamVisual>();
        private CharacterBody owner;
        private MarkProfile p;
        /// <summary>
        /// Read once from NetworkServer.active in Launch. It gates the stun pass, lifting and all
        /// damage.
        /// </summary>
        private bool server;
        private bool useFallback;
        /// <summary>
        /// These flags make one-shot steps run once: the detonation, the Telekinesis stun pass, the
        /// Ki refund and the column fade.
        /// </summary>
        private bool detonated;
        private bool stunned;
        private bool refunded;
        private bool columnsFaded;
        private Vector3 fallback;
        private GameObject fallbackFx;
        private float radius;
        private float coefficient;
        /// <summary>
        /// This is the minimum column height, already multiplied by the launch height scale.
        /// </summary>
        private float height;
        /// <summary>
        /// age counts fixed-step seconds since spawn. end is the age at which the object destroys
        /// itself, and Begin sets it.
        /// </summary>
        private float age;
        private float end;

        // A single-target profile takes the one target Moves.FindTarget picks; otherwise the enemies along the aim ray
        // within range and angle, in line of sight, sorted by distance and angle, up to maxTargets.
        public static List<HurtBox> FindTargets(CharacterBody body, Ray aim, MarkProfile p)
        {
            // A missing body or profile returns an empty list, never null.
            List<HurtBox> found = new List<HurtBox>();
            if (!body || p == null) return found;
            // A maxTargets of 0 or 1 both take the single-target path, which ignores the aim ray.
            if (p.maxTargets <= 1)
            {
                HurtBox single = Moves.FindTarget(null, body, p.range, p.angle);
                if (single) found.Add(single);
                return found;
            }
            BullseyeSearch search = new BullseyeSearch();
            search.searchOrigin = aim.origin;
            search.searchDirection = aim.direction;
            search.maxDistanceFilter = p.range;
            search.maxAngleFilter = p.angle;
            // A body without a team component is treated as a player-team attacker.
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player);
            search.filterByLoS = true;
            search.sortMode = BullseyeSearch.SortMode.DistanceAndAngle;
            // GroupBy keeps groups in the order it first sees them, so the distance-and-angle
            // order survives the per-body dedupe. Take therefore keeps the best-ranked bodies.
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);
            // At most one hurtbox per body: multibody enemies expose more than one.
            found.AddRange(search.GetResults()
                .Where(h => h && h.healthComponent && h.healthComponent.alive)
                .GroupBy(h => h.healthComponent)
                .Select(g => g.First())
                .Take(p.maxTargets));
            return found;
        }

        // `targets` marked, plus (when allowFallback, in Mark mode, and nothing is marked) one column at the fallback
        // position.
        public static MarkBlast Launch(CharacterBody owner, IList<HurtBox> targets, Vector3 fallback, MarkProfile p,
            float radius, float coefficient, float heightScale, bool allowFallback)
        {
            // Returns null both for a missing profile and when there is nothing to strike, so
            // callers must check the result.
            if (p == null) return null;
            GameObject go = new GameObject("DBZMark");
            MarkBlast zone = go.AddComponent<MarkBlast>();
            zone.owner = owner;
            zone.p = p;
            // Server status is read only here and never checked again for this instance.
            zone.server = NetworkServer.active;
            zone.radius = radius;
            zone.coefficient = coefficient;
            // heightScale is floored at 0.1. For example, columnHeight 20 with heightScale 0 gives
            // a height of 2.
            zone.height = p.columnHeight * Mathf.Max(0.1f, heightScale);

            if (targets != null)
                foreach (HurtBox h in targets)
                {
                    // Skips dead references and any second hurtbox of a body already marked, so
                    // each body is struck once.
                    if (!h || !h.healthComponent || zone.marks.Any(m => m.hc == h.healthComponent)) continue;
                    Mark m = new Mark { hurtBox = h, hc = h.healthComponent };
                    zone.marks.Add(m);
                    // The foot position is taken at launch, so Telekinesis lifts from where the
                    // target stood then, not from where it is being carried.
                    m.liftFrom = Foot(m);
                }

            // The fallback applies only in Mark mode and only when nothing was marked, so a launch
            // with targets never adds a ground column.
            zone.useFallback = allowFallback && p.mode == MarkMode.TargetDetonation && zone.marks.Count == 0;
            zone.fallback = fallback;
            if (zone.marks.Count == 0 && !zone.useFallback)
            {
                // Destroying the object before Begin means no effects or ticks ever run for an
                // empty launch.
                Destroy(go);
                return null;
            }
            zone.Begin();
            return zone;
        }

        private float PopStart => p.delay + p.holdTime; // Telekinesis holds before popping

        private void Begin()
        {
            // In Telekinesis, popDuration is when the last target pops; in other modes it is just
            // the delay. For example, delay 0.5, holdTime 0.5 and three marks at popInterval 0.2
            // give 0.5 + 0.5 + 3 × 0.2 = 1.6 s. It also sets how long the outline lasts.
            float popDuration = p.mode == MarkMode.Telekinesis ? PopStart + marks.Count * p.popInterval : p.delay;
            // The extra seconds keep the object alive for effects after the last strike: 0.6 after
            // the last pop, 1.7 after a Hakai burst (which covers EraseWatch) and 1.2 after
            // columns.
            end = p.mode == MarkMode.Telekinesis ? popDuration + 0.6f : p.delay + (p.mode == MarkMode.HakaiErase ? 1.7f : 1.2f);
            foreach (Mark m in marks)
            {
                CharacterBody body = m.hc ? m.hc.body : null;
                // The model is looked up once here. Erase flashes it and Dissolve shrinks it.
                m.model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
                if (p.outline) Outline(m.model, popDuration, p.color);
                // In batch mode the outline is still tried, but no per-target particle effect is
                // made.
                if (Application.isBatchMode) continue;
                if (p.mode == MarkMode.Telekinesis)
                    m.fx = Grip(body ? body.bestFitRadius : 1f);
                else if (p.mode == MarkMode.TargetDetonation)
                    m.fx = Telegraph();
                // Mark telegraphs sit on the ground under the target, and grips sit at its core.
                // Hakai creates no per-target effect, so its fx stays null.
                if (m.fx) m.fx.transform.position = p.mode == MarkMode.TargetDetonation ? Base(Foot(m)) : Core(m);
            }
            if (useFallback && !Application.isBatchMode)
            {
                fallbackFx = Telegraph();
                if (fallbackFx) fallbackFx.transform.position = Base(fallback);
            }
        }

        /// <summary>
        /// Prefers the body's core, then the hurtbox position. If both are gone, it returns the
        /// stored last value unchanged.
        /// </summary>
        private static Vector3 Core(Mark m)
        {
            if (m.hc && m.hc.body) m.last = m.hc.body.corePosition;
            else if (m.hurtBox) m.last = m.hurtBox.transform.position;
            return m.last;
        }

        private static Vector3 Foot(Mark m)
        {
            // Without a body, the foot position falls back to the core position.
            return m.hc && m.hc.body ? m.hc.body.footPosition : Core(m);
        }

        private static float Radius(Mark m)
        {
            // The radius is at least 0.5 while the body exists, and 1 once it is gone.
            return m.hc && m.hc.body ? Mathf.Max(0.5f, m.hc.body.bestFitRadius) : 1f;
        }

        /// <summary>Ground directly under a position, when the profile grounds its columns.</summary>
        private Vector3 Base(Vector3 pos)
        {
            // Profiles that don't ground their columns place columns and telegraphs at the given
            // position itself.
            if (!p.ground) return pos;
            // The ray starts one unit above the point, so a position resting on the floor still
            // hits it. Ground more than about 30 units below is not found.
            if (Physics.Raycast(pos + Vector3.up, Vector3.down, out RaycastHit hit, 31f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) return hit.point;
            return pos; // nothing below: leave it where it is
        }

        // ---- lifecycle ----

        private void FixedUpdate()
        {
            // age advances only in the fixed step, so the delay, the pops and end all follow
            // physics time.
            age += Time.fixedDeltaTime;

            // Telekinesis never sets detonated, so the Hakai watch and the column fade never apply
            // to it.
            if (p.mode == MarkMode.Telekinesis) TickTelekinesis();
            else if (!detonated && age >= p.delay)
            {
                detonated = true;
                // The burst runs once, on the first fixed step at or past the delay.
                if (p.mode == MarkMode.HakaiErase) Erase();
                else Erupt();
            }

            // Hakai: a target that dies shortly after the burst dissolves.
            if (p.mode == MarkMode.HakaiErase && detonated && age <= p.delay + EraseWatch)
                foreach (Mark m in marks)
                    if (!m.dissolving && (!m.hc || !m.hc.alive)) Dissolve(m);

            // Destroying the GameObject triggers OnDestroy, which removes any leftover effects.
            if (age >= end) Destroy(gameObject);
        }

        // Visual-only, independent of the fixed tick: the per-target effects follow their targets and dissolving
        // enemy models shrink.
        private void Update()
        {
            // This uses frame time, so the shrink follows real frames rather than the fixed-step
            // age.
            float dt = Time.deltaTime;
            foreach (Mark m in marks)
            {
                // Effects stop following once a mark is done. Mark telegraphs track the ground
                // under the target's feet.
                if (m.fx && !m.done) m.fx.transform.position = p.mode == MarkMode.TargetDetonation ? Base(Foot(m)) : Core(m);
                if (m.dissolving && m.model)
                {
                    m.dissolveAge += dt;
                    // The model hits its floor of 0.01 scale after 0.6 s; for example, at 0.3 s it
                    // is at half scale. The floor avoids a zero scale.
                    m.model.localScale = m.modelScale * Mathf.Max(0.01f, 1f - m.dissolveAge / 0.6f);
                }
            }
            // Columns start fading 0.3 s after detonation and fade over 0.4 s, so they are gone by
            // delay + 0.7, before end at delay + 1.2.
            if (!columnsFaded && detonated && age >= p.delay + 0.3f)
            {
                columnsFaded = true;
                foreach (DBZBeamVisual column in columns) if (column) column.FadeOut(0.4f);
            }
        }

        private void OnDestroy()
        {
            // Removes telegraphs and grips that never fired, for example when end arrives first.
            foreach (Mark m in marks) if (m.fx) Destroy(m.fx);
            if (fallbackFx) Destroy(fallbackFx);
            // Whatever is still up winks out rather than lingering.
            if (!columnsFaded)
                foreach (DBZBeamVisual column in columns) if (column) column.FadeOut(0.2f);
        }

        // ---- Mark, after the telegraph ----

        private void Erupt()
        {
            // Each marked target gets its own column, from the ground under its feet up to at
            // least its core. Setting done stops Update from moving its telegraph.
            foreach (Mark m in marks)
            {
                if (m.fx) Destroy(m.fx);
                m.done = true;
                Column(Base(Foot(m)), Core(m));
            }
            if (useFallback)
            {
                if (fallbackFx) Destroy(fallbackFx);
                // The fallback column only has to reach the fallback point itself.
                Column(Base(fallback), fallback);
            }
        }

        // The column is at least tall enough to reach the target's core, so a target above the base is hit. Spawns the
        // beam, a ground shockwave and an explosion near the base.
        private void Column(Vector3 foot, Vector3 mustReach)
        {
            // For example, height 10, radius 4 and a core 15 above the base give max(10, 15 + 2) =
            // 17.
            float height = Mathf.Max(this.height, mustReach.y - foot.y + radius * 0.5f);
            Vector3 top = foot + Vector3.up * height;
            // In batch mode only the visuals are skipped; the shake, sound, debug capsule and
            // damage still run.
            if (!Application.isBatchMode)
            {
                // Width scales with the hit radius.
                DBZBeamVisual beam = DBZBeamVisual.Create(p.color,
                    DBZBeamVisual.WidthForHitRadius(radius), false);
                beam.SetPoints(foot, top, false);
                columns.Add(beam);
                Shockwave.Ground(foot, radius, p.color);
                GohanEffects.Spawn(GohanEffects.BigExplosion, foot + Vector3.up * Mathf.Min(height * 0.3f, radius), Quaternion.identity, radius * 0.6f);
            }
            GohanStateUtil.Shake(foot, Mathf.Clamp(radius * 0.15f, 0.6f, 2.5f), 0.5f);
            if (owner) Util.PlaySound("Play_loader_R_shock", owner.gameObject);
            // The hit sphere is a vertical capsule spanning the column — it covers every target, standing or flying.
            HitboxDebug.Capsule(foot, top, radius, HitboxDebug.BlastColor, HitboxDebug.Life);

            // Damage needs the server and a live owner, while everything above runs on every
            // instance.
            if (!server || !owner) return;
            // A single crit roll is shared by every enemy this column hits.
            bool crit = owner.RollCrit();
            DamageType type = p.stun ? DamageType.Stun1s : DamageType.Generic;
            // Any enemy inside the capsule is hit, marked or not, and the knockback pushes
            // straight up.
            foreach (HealthComponent hc in Enemies(Physics.OverlapCapsule(foot, top, radius, LayerIndex.entityPrecise.mask)))
                Hit(hc, owner.damage * coefficient, hc.body ? hc.body.corePosition : foot, Vector3.up * p.force, type, 1f, crit);
        }

        private IEnumerable<HealthComponent> Enemies(Collider[] hits)
        {
            // Keeps only live enemy-team hurtboxes that don't belong to the owner. Distinct leaves
            // one HealthComponent per body, even when several of its colliders overlap.
            TeamMask enemies = TeamMask.GetEnemyTeams(owner.teamComponent ? owner.teamComponent.teamIndex : TeamIndex.Player);
            return hits.Select(c => c.GetComponent<HurtBox>())
                .Where(h => h && h.healthComponent && h.healthComponent.alive &&
                            h.healthComponent.gameObject != owner.gameObject && enemies.HasTeam(h.teamIndex))
                .Select(h => h.healthComponent).Distinct().ToList();
        }

        // ---- Hakai (Erase) ----

        private void Erase()
        {
            // One crit roll covers every Hakai target; off the server it is false and goes unused.
            bool crit = server && owner && owner.RollCrit();
            foreach (Mark m in marks)
            {
                m.done = true;
                // A target whose HealthComponent is gone gets no burst, though it is still flagged
                // done.
                if (!m.hc) continue;
                Vector3 core = Core(m);
                float r = Radius(m);
                HitboxDebug.Sphere(core, r);

                if (!Application.isBatchMode)
                {
                    // Hakai colour over a kiblast impact, plus a flash over the model.
                    KiOrbPuff.Spawn(core, p.color, Mathf.Clamp(r, 0.5f, 4f), r);
                    GohanEffects.FlashOverlay(m.model, 0.3f);
                }

                // The extra hits below each recheck alive, because the first hit may already have
                // killed the target.
                if (server && owner && m.hc.alive)
                {
                    CharacterBody body = m.hc.body;
                    bool boss = body && (body.isChampion || body.isBoss);
                    Hit(m.hc, owner.damage * coefficient, core, Vector3.zero,
                        p.stun ? DamageType.Stun1s : DamageType.Generic, 1f, crit);

                    // Bosses and champions are never executed. If still alive, they instead take a
                    // share of full health as armor-bypassing damage with proc 0; for example, 0.1
                    // of 5000 deals 500. Other targets below executeThreshold take twice their
                    // full health plus one, for example 2001 at 1000 health.
                    if (boss && p.bossMaxHealth > 0f && m.hc.alive)
                        Hit(m.hc, m.hc.fullCombinedHealth * p.bossMaxHealth, core, Vector3.zero, DamageType.BypassArmor, 0f, false);
                    else if (!boss && p.executeThreshold > 0f && m.hc.alive && m.hc.combinedHealthFraction < p.executeThreshold)
                        Hit(m.hc, m.hc.fullCombinedHealth * 2f + 1f, core, Vector3.zero, (DamageType)262210, 0f, false);

                    // The refund is paid at most once per launch, on the first kill in list order.
                    // It is scaled from the Ki cost this owner pays for the profile.
                    if (!m.hc.alive && !refunded && p.kiRefundOnKill > 0f)
                    {
                        refunded = true;
                        GohanController ctrl = owner.GetComponent<GohanController>();
                        if (ctrl) ctrl.AddKiServer(KiCost.For(owner, p.cost()) * p.kiRefundOnKill);
                    }
                }
            }
            if (owner) Util.PlaySound("Play_loader_R_shock", owner.gameObject);
        }

        private void Dissolve(Mark m)
        {
            // Called from FixedUpdate. The scale is captured before Update starts shrinking the
            // model.
            m.dissolving = true;
            if (m.model) m.modelScale = m.model.localScale;
            if (Application.isBatchMode) return;
            float r = Radius(m);
            // Loose motes only: the KiOrbPuff that already bloomed over the kill is the one impact burst.
            GameObject burst = new GameObject("DBZHakaiMotes");
            // The motes are placed at the last known core, since the body may already be gone.
            burst.transform.position = m.last;
            GohanEffects.CreateParticles(burst.transform, "Motes", GohanEffects.GlowMaterial,
                Color.Lerp(p.color, Color.white, 0.35f), 0f, Mathf.Clamp(r * 0.16f, 0.1f, 0.6f), 1.5f, 1.4f, r, true,
                ParticleSystemShapeType.Sphere, -0.12f).Emit(Mathf.Clamp((int)(r * 45f), 30, 180));
            GohanEffects.CreateParticles(burst.transform, "Ash", GohanEffects.GlowMaterial,
                new Color(p.color.r * 0.35f, p.color.g * 0.3f, p.color.b * 0.45f, 0.8f), 0f, Mathf.Clamp(r * 0.22f, 0.12f, 0.8f), 1.8f, 0.8f, r * 0.8f, true,
                ParticleSystemShapeType.Sphere, -0.06f).Emit(Mathf.Clamp((int)(r * 25f), 15, 100));
            GohanEffects.CreateLight(burst.transform, p.color, r * 3f + 4f, 3f);
            // The motes object is not owned by this MarkBlast and removes itself after 2.6 s.
            Destroy(burst, 2.6f);
        }

        // ---- Telekinesis ----

        private void TickTelekinesis()
        {
            // The stun pass runs once, on the first fixed step, and only on the server.
            if (server && !stunned)
            {
                stunned = true;
                foreach (Mark m in marks)
                {
                    CharacterBody body = m.hc ? m.hc.body : null;
                    if (!body) continue;
                    SetStateOnHurt sos = body.GetComponent<SetStateOnHurt>();
                    // The stun lasts until the last pop plus 0.4 s, for example 1.6 + 0.4 = 2 s.
                    // Bodies that can't be stunned are still lifted.
                    if (sos && sos.canBeStunned) sos.SetStun(PopStart + marks.Count * p.popInterval + 0.4f);
                }
            }

            // Target i pops at PopStart + i × popInterval. Until its turn, the server keeps
            // lifting it.
            for (int i = 0; i < marks.Count; i++)
            {
                Mark m = marks[i];
                if (m.done) continue;
                if (age >= PopStart + i * p.popInterval) Pop(m);
                else if (server) Lift(m);
            }
        }

        /// <summary>Ease a non-champion target up toward its lift height.</summary>
        private void Lift(Mark m)
        {
            CharacterBody body = m.hc ? m.hc.body : null;
            // Champions and dead bodies are left alone, and a body is moved only where this
            // instance has effective authority over it.
            if (!body || !m.hc.alive || body.isChampion || !Util.HasEffectiveAuthority(body.gameObject)) return;
            // The lift eases in over the delay alone and then holds at full height through
            // holdTime. For example, with delay 0.5, age 0.25 gives t = 0.5.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Mathf.Max(0.05f, p.delay)));
            Vector3 target = m.liftFrom + Vector3.up * (p.liftHeight * t);
            // Velocity is proportional to the remaining gap and capped at 30; for example, 2 units
            // short of the target gives 16 upward.
            Vector3 velocity = Vector3.ClampMagnitude((target - body.footPosition) * 8f, 30f);
            if (body.characterMotor)
            {
                // Ungrounding lets the motor leave the floor instead of staying grounded.
                body.characterMotor.Motor.ForceUnground();
                body.characterMotor.velocity = velocity;
            }
            else if (body.rigidbody && !body.rigidbody.isKinematic)
                body.rigidbody.velocity = velocity;
        }

        private void Pop(Mark m)
        {
            m.done = true;
            if (m.fx) Destroy(m.fx);
            // A target that has vanished still uses its turn, but gets no burst.
            if (!m.hc) return;
            Vector3 core = Core(m);
            float r = Radius(m);
            HitboxDebug.Sphere(core, r);
            if (!Application.isBatchMode)
            {
                GohanEffects.Spawn(GohanEffects.BigExplosion, core, Quaternion.identity, r * 1.5f);
                // Same kiblast-colour flash and smoke as the Hakai burst.
                KiOrbPuff.Spawn(core, p.color, Mathf.Clamp(r, 0.5f, 4f), r);
            }
            GohanStateUtil.Shake(core, 0.7f, 0.25f);
            if (owner) Util.PlaySound("Play_loader_R_shock", owner.gameObject);
            // The knockback drives the popped target downward, and each pop rolls its own crit.
            if (server && owner && m.hc.alive)
                Hit(m.hc, owner.damage * coefficient, core, Vector3.down * p.force,
                    p.stun ? DamageType.Stun1s : DamageType.Generic, 1f, owner.RollCrit());
        }

        // ---- shared ----

        private void Hit(HealthComponent hc, float amount, Vector3 pos, Vector3 force, DamageType type, float proc, bool crit)
        {
            // Dead targets are skipped, so a Hit after a killing blow does nothing.
            if (!hc || !hc.alive || !owner) return;
            GameObject go = owner.gameObject;
            DamageInfo info = new DamageInfo
            {
                attacker = go,
                inflictor = go,
                damage = amount,
                crit = crit,
                position = pos,
                force = force,
                procCoefficient = proc,
                damageColorIndex = DamageColorIndex.Default,
                damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, p.source)
            };
            hc.TakeDamage(info);
            // Raising the global hit events after TakeDamage lets on-hit effects react as they
            // would to a normal attack.
            GlobalEventManager.instance.OnHitEnemy(info, hc.gameObject);
            GlobalEventManager.instance.OnHitAll(info, hc.gameObject);
        }

        /// <summary>
        /// Shared by all instances and keyed by exact colour. An entry whose material was destroyed
        /// is rebuilt.
        /// </summary>
        private static readonly Dictionary<Color, Material> outlineMats = new Dictionary<Color, Material>();

        /// <summary>A pulsing overlay on the target's model through the whole wind-up, fading to a pale edge at the
        /// end.</summary>
        private static void Outline(Transform modelTransform, float duration, Color color)
        {
            // No overlay is added when the duration is zero or the model has no CharacterModel.
            if (!modelTransform || duration <= 0f) return;
            CharacterModel model = modelTransform.GetComponent<CharacterModel>();
            if (!model) return;
            // Cached per mark colour (base Huntress flash material, tinted).
            if (!outlineMats.TryGetValue(color, out Material matOverlay) || !matOverlay)
            {
                matOverlay = GohanAssets.TintedMaterial("RoR2/Base/Huntress/matHuntressFlashBright.mat", color, 2f);
                outlineMats[color] = matOverlay;
            }
            // If the tinted material fails to load, no overlay is added.
            if (!matOverlay) return;
            TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(modelTransform.gameObject);
            overlay.duration = duration;
            overlay.animateShaderAlpha = true;
            // Key times are fractions of duration: the overlay fades in to full, pulses twice,
            // then drops to 0.2 at the end.
            overlay.alphaCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.12f, 1f),
                new Keyframe(0.30f, 0.55f), new Keyframe(0.50f, 1f), new Keyframe(0.70f, 0.55f), new Keyframe(EraseWatch, 1f), new Keyframe(1f, 0.2f));
            overlay.destroyComponentOnEnd = true;
            overlay.originalMaterial = matOverlay;
            overlay.AddToCharacterModel(model);
        }

        // Energy gathering at the mark-point while the column charges.
        private GameObject Telegraph()
        {
            // The caller positions the returned object, and Erupt or OnDestroy destroys it.
            GameObject t = new GameObject("DBZMarkTelegraph");
            // Flat ring of particles on the ground, plus a smaller scatter of brighter sparks.
            ParticleSystem ring = GohanEffects.CreateParticles(t.transform, "Ring", GohanEffects.GlowMaterial,
                new Color(p.color.r, p.color.g, p.color.b, 0.7f), 90f, Mathf.Clamp(radius * 0.12f, 0.2f, 1.2f), 0.45f, 0.4f, radius,
                true, ParticleSystemShapeType.Circle, -0.6f);
            // Both emitters are turned from facing up to lying flat, so the circle spreads across
            // the ground.
            ring.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem sparks = GohanEffects.CreateParticles(t.transform, "Sparks", GohanEffects.GlowMaterial,
                Color.Lerp(p.color, Color.white, 0.5f), 50f, Mathf.Clamp(radius * 0.06f, 0.1f, 0.5f), 0.5f, 3f, radius * 0.5f, true, ParticleSystemShapeType.Circle, -1.5f);
            sparks.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            GohanEffects.CreateLight(t.transform, p.color, radius * 2f + 3f, 2.5f);
            return t;
        }

        // Energy gripping the target; sized to the body.
        private GameObject Grip(float bodyRadius)
        {
            // The returned object follows the target's core and is destroyed by Pop or OnDestroy.
            GameObject t = new GameObject("DBZTelekinesisGrip");
            GohanEffects.CreateParticles(t.transform, "Grip", GohanEffects.GlowMaterial,
                new Color(p.color.r, p.color.g, p.color.b, 0.8f), 70f, Mathf.Clamp(bodyRadius * 0.25f, 0.15f, 1f), 0.35f, 0.6f, bodyRadius * 1.1f,
                true, ParticleSystemShapeType.Sphere, 0f);
            GohanEffects.CreateLight(t.transform, p.color, bodyRadius * 3f + 3f, 2f);
            return t;
        }
    }
}
