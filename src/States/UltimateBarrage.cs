/*
 * Runs a special that teleports into up to 20 enemies in turn and ends with a large blast back at
 * the starting point. OnEnter spends ki, grants hidden invincibility and antigravity, and on the
 * authority collects the targets nearest first. FixedUpdate, on the authority, strikes one target
 * per interval after a 0.4 s wind-up, then roars once when the list runs out or 8 s pass, then
 * returns to the main state. OnExit removes the antigravity and the invincibility.
 */
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    public class UltimateBarrage : BaseSkillState
    {
        /// <summary>
        /// Both values are multipliers of damageStat, for each strike and for the final blast.
        /// </summary>
        public const float StrikeDamage = 6f;
        public const float RoarDamage = 10f;
        const float Range = 50f;
        const float MaxDuration = 8f;

        /// <summary>
        /// The list is filled only on the authority. Other machines leave it empty, and their
        /// FixedUpdate returns before reading it.
        /// </summary>
        readonly List<HurtBox> targets = new List<HurtBox>();
        Vector3 startPosition;
        float strikeTimer;
        int strikeIndex;
        bool roared;
        CharacterModel model;

        public override void OnEnter()
        {
            base.OnEnter();
            KiCost.SpendServer(characterBody, GohanConfig.CostUltBarrage);
            startPosition = characterBody.footPosition;

            // The buff lasts 8.5 s, past the longest run, and OnExit clears it anyway if the move
            // ends sooner.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, MaxDuration + 0.5f);

            GohanStateUtil.AntiGravity(characterMotor, true);
            Util.PlaySound("Play_loader_R_activate", gameObject);
            KiHudBar.PopupIfLocal(characterBody, "Ultimate Barrage!", new Color(0.92f, 0.95f, 1f));

            var t = GetModelTransform();
            if (t) model = t.GetComponent<CharacterModel>();

            if (isAuthority)
            {
                var bs = new BullseyeSearch
                {
                    searchOrigin = characterBody.corePosition,
                    maxDistanceFilter = Range,
                    teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                    filterByLoS = false,
                    sortMode = BullseyeSearch.SortMode.Distance
                };
                bs.RefreshCandidates();
                bs.FilterOutGameObject(gameObject);
                // Results are sorted by distance, so grouping by health component keeps the
                // nearest hurtbox of each enemy. Each body is struck once, and Take caps the list
                // at 20.
                targets.AddRange(bs.GetResults()
                    .Where(h => h && h.healthComponent)
                    .GroupBy(h => h.healthComponent)
                    .Select(g => g.First())
                    .Take(20));
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Velocity is zeroed on every machine each tick, so the body hangs in place between
            // teleports.
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            if (!isAuthority) return;

            // For example, attack speed 1.5 gives 0.2 s. Values below 1 are clamped to 1, so the
            // gap is never longer than 0.3 s.
            float interval = 0.3f / Mathf.Max(1f, attackSpeedStat);
            strikeTimer -= GetDeltaTime();

            // strikeTimer starts at 0, so the first strike lands on the first tick past 0.4 s, and
            // at most one strike happens per tick.
            if (fixedAge > 0.4f && strikeIndex < targets.Count && fixedAge < MaxDuration && strikeTimer <= 0f)
            {
                strikeTimer = interval;
                Strike(targets[strikeIndex++]);
            }
            else if (!roared && (strikeIndex >= targets.Count || fixedAge >= MaxDuration) && fixedAge > 0.4f)
            {
                roared = true;
                Roar();
            }

            if (roared && fixedAge > 0.6f)
                outer.SetNextStateToMain();
        }

        void Strike(HurtBox target)
        {
            // A dead or missing target is skipped, but the timer was already reset, so its slot in
            // the rhythm is still spent.
            if (!target || !target.healthComponent || !target.healthComponent.alive) return;

            // The body lands 2 m short of the target, on the line from its current core, so it
            // appears on the side it came from.
            Vector3 pos = target.transform.position - ((target.transform.position - characterBody.corePosition).normalized * 2f);

            GohanEffects.Spawn(GohanEffects.DashEffect, characterBody.corePosition, Quaternion.identity, 1f, transmit: true);
            TeleportHelper.TeleportBody(characterBody, pos);
            GohanEffects.Spawn(GohanEffects.HeavyImpact, target.transform.position, Quaternion.identity, 2f, transmit: true);
            Util.PlaySound("Play_loader_m1_impact", gameObject);
            GohanStateUtil.Shake(pos, 0.4f, 0.2f, 25f);

            HitboxDebug.Sphere(target.transform.position, 3.5f);
            // Each strike is a 3.5 m stun blast centred on the target, with its own crit roll.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * StrikeDamage,
                baseForce = 800f,
                position = target.transform.position,
                radius = 3.5f,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        void Roar()
        {
            // The body returns to where it began before the final blast, which uses the same 50 m
            // radius as the target search.
            TeleportHelper.TeleportBody(characterBody, startPosition);
            GohanEffects.Spawn(GohanEffects.TransformBurst, startPosition, Quaternion.identity, 20f, transmit: true);
            GohanEffects.Spawn(GohanEffects.BigExplosion, characterBody.corePosition, Quaternion.identity, 12f, transmit: true);
            Util.PlaySound("Play_loader_R_shock", gameObject);
            GohanStateUtil.Shake(startPosition, 1.5f, 0.6f, 25f);

            HitboxDebug.Sphere(characterBody.corePosition, Range);
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * RoarDamage,
                baseForce = 2500f,
                position = characterBody.corePosition,
                radius = Range,
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Special),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        public override void OnExit()
        {
            GohanStateUtil.AntiGravity(characterMotor, false);
            // Clearing here keeps the invincibility from outlasting the move when it ends early.
            if (NetworkServer.active)
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
