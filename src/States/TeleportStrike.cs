/*
 * Gathers this move's targets once on the authority in OnEnter, then hops the body to one target
 * every 0.18 seconds in FixedUpdate. The first target is the nearest one along the aim. When chain
 * allows more, other enemies are added by distance, one entry per health component. The list is
 * cycled to reach minStrikes. Each hop lands the body on the far side of its target and hits it
 * with a blast. Whether anything was found is written to the state's network data. With no target,
 * the cast either makes a single hop forward along the aim ray or, with requireTarget, is refused.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;
using GohanMod.Effects;
using GohanMod.Modules;

namespace GohanMod.States
{
    /// What every teleporting strike needs: how many targets it chains to, how far it reaches and how long
    /// the body has i-frames.
    public class TeleportProfile : MoveProfile
    {
        /// <summary>
        /// Used as the search distance for both target lookups and as the farthest distance of the
        /// forward hop when there is no target.
        /// </summary>
        public float range = 40f;
        /// <summary>Damage dealt on each arrival at a target.</summary>
        public float damage;
        /// <summary>Radius of the arrival blast.</summary>
        public float radius = 5f;
        /// <summary>
        /// Seconds of HiddenInvincibility, added on the server when the cast goes through.
        /// </summary>
        public float iframes = 0.5f;
        /// <summary>Most enemies one cast chains to (1: the single nearest).</summary>
        public int chain = 1;
        /// <summary>Strikes at least this many times even with fewer targets, cycling through them.</summary>
        public int minStrikes;
        /// <summary>Refuse the cast outright with nothing in range (no cost) instead of teleporting ahead.</summary>
        public bool requireTarget;
    }

    /// A burst of close-range teleports from one enemy to the next: every hop drops the body behind its
    /// target and hits it with an arrival blast, until the chain is out.
    public abstract class TeleportStrike : BaseSkillState
    {
        /// <summary>
        /// Filled only on the authority; FixedUpdate reads entries by done modulo Count.
        /// </summary>
        private readonly List<HurtBox> targets = new List<HurtBox>();
        private readonly AfterimageHopTracker ghosts = new AfterimageHopTracker();
        /// <summary>
        /// Counts the hop slots used so far, including ones skipped because their target died.
        /// </summary>
        private int done;
        /// <summary>
        /// Starts at 0, so the first hop fires on the first authority FixedUpdate.
        /// </summary>
        private float timer;
        /// <summary>
        /// Set by the authority and read back in OnDeserialize, so the requireTarget refusal below
        /// is decided from the same value.
        /// </summary>
        private bool syncedFound;

        /// <summary>The teleport being performed.</summary>
        protected abstract TeleportProfile Profile { get; }

        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                HurtBox first = Moves.FindTarget(this, characterBody, Profile.range, 45f);
                if (first) targets.Add(first);
                if (Profile.chain > 1)
                {
                    BullseyeSearch search = new BullseyeSearch
                    {
                        searchOrigin = characterBody.corePosition,
                        maxDistanceFilter = Profile.range,
                        teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                        filterByLoS = false,
                        sortMode = BullseyeSearch.SortMode.Distance
                    };
                    search.RefreshCandidates();
                    search.FilterOutGameObject(gameObject);
                    // The nearest-aim target is excluded by health component, and GroupBy keeps
                    // one hurtbox per body. With chain 3 and a first target found, at most 2 more
                    // are taken; with none found, up to 3.
                    targets.AddRange(search.GetResults()
                                      .Where(h => h && h.healthComponent && !targets.Any(t => t.healthComponent == h.healthComponent))
                                      .GroupBy(h => h.healthComponent).Select(g => g.First())
                                      .Take(Profile.chain - targets.Count));
                }
                syncedFound = targets.Count > 0;
            }
            // Returning here skips the Ki cost, iframes and visuals. Targets stays empty, so
            // FixedUpdate gets 0 strikes and leaves after 0.2 seconds.
            if (Profile.requireTarget && !syncedFound)
            {
                if (isAuthority)
                {
                    RoR2.Util.PlaySound("Play_UI_insufficient_funds", gameObject);
                    GohanMod.Components.KiHudBar.PopupIfLocal(characterBody, "No target in range", Color.gray);
                }
                return;
            }
            KiCost.SpendServer(characterBody, Profile.cost());
            if (Profile.announce) Moves.Popup(characterBody, Profile.name + "!", Profile.color);
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2.RoR2Content.Buffs.HiddenInvincibility, Profile.iframes);
            RoR2.Util.PlaySound("Play_huntress_shift_mini_blink", gameObject);
            Anim.Pose(this, Profile.chargeAnim);
            GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity);
            ghosts.Begin(transform, GetModelTransform(), Profile.color, 0.45f);
            // No target in range: act out the strike forward instead of silently doing nothing.
            if (isAuthority && targets.Count == 0) Hop(null);
        }

        private void Hop(HurtBox target)
        {
            if (!string.IsNullOrEmpty(Profile.fireAnim)) Anim.Pose(this, Profile.fireAnim);
            Vector3 at;
            if (target)
            {
                Vector3 toward = target.transform.position - characterBody.corePosition;
                toward.y = 0f; // airborne targets: land behind them, not straight up at them
                CharacterBody body = target.healthComponent ? target.healthComponent.body : null;
                // Keeps at least 2.2 units. For example, a target radius of 2 plus a caster radius
                // of 0.8 plus 0.4 gives 3.2.
                float spacing = Mathf.Max(2.2f, (body ? body.bestFitRadius : 0f) + characterBody.bestFitRadius + 0.4f);
                // The offset points from the caster through the target, so the body lands behind
                // the target as seen from where it started.
                at = target.transform.position + (toward.sqrMagnitude > 0.01f ? toward.normalized : characterDirection.forward) * spacing;
            }
            else
            {
                Ray aim = GetAimRay();
                float range = Profile.range;
                // A wall within range pulls the landing point 1.5 units short of the hit, and
                // never below 0.
                if (Physics.Raycast(aim, out RaycastHit hit, range, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    range = Mathf.Max(0f, hit.distance - 1.5f);
                at = aim.GetPoint(range);
            }
            TeleportHelper.TeleportBody(characterBody, at, false);
            GohanEffects.Spawn(GohanEffects.DashEffect, at, Quaternion.identity);
            if (target && characterDirection)
            {
                Vector3 face = target.transform.position - at;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f) characterDirection.forward = face.normalized;
            }
            if (Profile.damage > 0f && target)
            {
                RoR2.Util.PlaySound(GohanConfig.SoundPunchHeavy.Value, gameObject);
                Moves.Blast(this, characterBody, target.transform.position, Profile.radius, Profile.damage,
                            1000f, Profile.source, bonus: Vector3.up * 400f, effect: GohanEffects.HeavyImpact, effectScale: 2f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            ghosts.Tick(fixedAge, 0.4f);
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            if (!isAuthority) return;

            timer -= GetDeltaTime();
            // With 2 targets and minStrikes 5, there are 5 hops that visit targets 0, 1, 0, 1, 0.
            // An empty list gives 0 hops whatever minStrikes is.
            int strikes = targets.Count == 0 ? 0 : Mathf.Max(targets.Count, Profile.minStrikes);
            if (done < strikes && timer <= 0f)
            {
                timer = 0.18f;
                HurtBox target = targets[done++ % targets.Count];
                // A dead target still uses up its slot and resets the timer, so that 0.18 seconds
                // passes with no hop.
                if (target && target.healthComponent && target.healthComponent.alive) Hop(target);
                else if (done >= targets.Count) done = strikes; // died mid-chain: finish with what landed
            }
            // The 0.2-second floor holds the state open even when there are no hops.
            if (done >= strikes && fixedAge >= 0.2f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (!string.IsNullOrEmpty(Profile.chargeAnim) || !string.IsNullOrEmpty(Profile.fireAnim)) Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }

        /// <summary>
        /// Only the found flag is written; the target list and hop count stay on the authority.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(syncedFound);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            syncedFound = reader.ReadBoolean();
        }
    }
}
