// Stand-in for the game's teams: team indices, the team component with its member lists, team masks and the friendly-fire rule.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = MakeLists();
        private static readonly ReadOnlyCollection<TeamComponent> empty = new List<TeamComponent>().AsReadOnly();

        [SerializeField]
        private TeamIndex _teamIndex = TeamIndex.None;
        private TeamIndex listedIn = TeamIndex.None;

        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (_teamIndex == value) return;
                _teamIndex = value;
                if (listedIn != TeamIndex.None || isActiveAndEnabled) Relist();
            }
        }

        private static List<TeamComponent>[] MakeLists()
        {
            var lists = new List<TeamComponent>[(int)TeamIndex.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<TeamComponent>();
            return lists;
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : empty;
        }

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            if (!gameObject) return TeamIndex.None;
            TeamComponent tc = gameObject.GetComponent<TeamComponent>();
            return tc ? tc.teamIndex : TeamIndex.None;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            Relist();
        }

        private void OnDisable()
        {
            Unlist();
        }

        private void Relist()
        {
            Unlist();
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count)
            {
                members[(int)_teamIndex].Add(this);
                listedIn = _teamIndex;
                TeamManager.StandInTakeLevel(this);
            }
        }

        private void Unlist()
        {
            if (listedIn != TeamIndex.None) members[(int)listedIn].Remove(this);
            listedIn = TeamIndex.None;
        }
    }

    public class TeamManager : MonoBehaviour
    {
        private static TeamManager _instance;

        public static TeamManager instance
        {
            get
            {
                if (!_instance)
                {
                    var go = new GameObject("TeamManager");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<TeamManager>();
                }
                return _instance;
            }
        }

        private readonly uint[] teamLevels = { 1, 1, 1, 1, 1 };

        // Sets the team's level and moves every body of the team to it.
        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            if (teamIndex < 0 || teamIndex >= TeamIndex.Count) return;
            teamLevels[(int)teamIndex] = newLevel;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(teamIndex)) StandInTakeLevel(member);
        }

        // A body takes its team's level, as when it joins the team.
        internal static void StandInTakeLevel(TeamComponent member)
        {
            if (!_instance || !member.body) return;
            member.body.level = _instance.teamLevels[(int)member.teamIndex];
            member.body.MarkAllStatsDirty();
        }
    }

    public struct TeamMask
    {
        public byte a;

        public static readonly TeamMask all = new TeamMask { a = (byte)((1 << (int)TeamIndex.Count) - 1) };
        public static readonly TeamMask allButNeutral = MakeAllButNeutral();

        private static TeamMask MakeAllButNeutral()
        {
            TeamMask mask = all;
            mask.RemoveTeam(TeamIndex.Neutral);
            return mask;
        }

        public bool HasTeam(TeamIndex teamIndex)
        {
            return teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & (1 << (int)teamIndex)) != 0;
        }

        public void RemoveTeam(TeamIndex teamIndex)
        {
            if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= (byte)~(1 << (int)teamIndex);
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = allButNeutral;
            mask.RemoveTeam(teamIndex);
            return mask;
        }
    }

    public enum FriendlyFireMode
    {
        Off,
        /// <summary>
        /// The game's FriendlyFireMode also has a FriendlyFire value between these two, under which
        /// direct hits land on teammates but splash hits do not. This stub lacks it, so the direct
        /// and splash checks below always give the same answer.
        /// </summary>
        FreeForAll
    }

    public static class FriendlyFireManager
    {
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;

        // A hit goes through between different teams; within a team only in free-for-all. Team None hits everyone.
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            TeamIndex victimTeam = victim && victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return attackerTeamIndex == TeamIndex.None || victimTeam != attackerTeamIndex || friendlyFireMode != FriendlyFireMode.Off;
        }

        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            TeamIndex victimTeam = victim && victim.body && victim.body.teamComponent ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return attackerTeamIndex == TeamIndex.None || victimTeam != attackerTeamIndex || friendlyFireMode == FriendlyFireMode.FreeForAll;
        }
    }
}
