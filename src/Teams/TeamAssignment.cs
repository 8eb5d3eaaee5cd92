/*
 * Keeps a server-side map from each network user's id to a lane team and applies that team to the
 * game's team indices. Init hooks user join, user loss and master start. Joiners go to the smaller
 * team and leavers are dropped. Each player master that starts during a LaneClash run gets its
 * team's index. SetTeam and Swap rewrite the map and then update any master and body the player
 * already has, so the change takes effect without a respawn.
 */
using System.Collections.Generic;
using LaneClash.Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LaneClash.Teams
{
    /// <summary>
    /// Holds who is on which team (server side). Joining players are put on
    /// the smaller team; teams can later be picked or swapped.
    /// </summary>
    internal static class TeamAssignment
    {
        /// <summary>
        /// Only users with an entry have a team; GetTeam reports None for anyone missing, including
        /// a null user.
        /// </summary>
        static readonly Dictionary<NetworkInstanceId, LaneTeam> Teams = new();

        internal static void Init()
        {
            NetworkUser.onPostNetworkUserStart += OnUserJoin;
            NetworkUser.onNetworkUserLost += OnUserLost;
            CharacterMaster.onStartGlobal += OnMasterStart;
        }

        internal static LaneTeam GetTeam(NetworkUser user)
        {
            return user != null && Teams.TryGetValue(user.netId, out var t) ? t : LaneTeam.None;
        }

        internal static LaneTeam GetTeam(CharacterMaster master)
        {
            var pcmc = master ? master.playerCharacterMasterController : null;
            return pcmc ? GetTeam(pcmc.networkUser) : LaneTeam.None;
        }

        /// <summary>
        /// Only Blue maps to the configured blue index; every other value, None included, yields
        /// the red index.
        /// </summary>
        internal static TeamIndex ToTeamIndex(LaneTeam team)
        {
            return team == LaneTeam.Blue ? LaneClashConfig.BlueTeamIndex.Value : LaneClashConfig.RedTeamIndex.Value;
        }

        internal static LaneTeam Other(LaneTeam team) => team == LaneTeam.Blue ? LaneTeam.Red : LaneTeam.Blue;

        /// <summary>
        /// Counts by scanning every entry, so it reflects only players still in the map after
        /// OnUserLost removals.
        /// </summary>
        internal static int Count(LaneTeam team)
        {
            int n = 0;
            foreach (var kv in Teams) if (kv.Value == team) n++;
            return n;
        }

        internal static string Describe()
        {
            string blue = "", red = "";
            foreach (var u in NetworkUser.readOnlyInstancesList)
            {
                var t = GetTeam(u);
                if (t == LaneTeam.Blue) blue += u.userName + "  ";
                else if (t == LaneTeam.Red) red += u.userName + "  ";
            }
            return $"AZUL: {blue}| ROJO: {red}";
        }

        internal static void SetTeam(NetworkUser user, LaneTeam team)
        {
            // Null users and None are ignored, so this can move a player between teams but never
            // take them off one.
            if (user == null || team == LaneTeam.None) return;
            Teams[user.netId] = team;
            ApplyToLiveBody(user);
        }

        internal static void Swap(NetworkUser a, NetworkUser b)
        {
            var ta = GetTeam(a);
            var tb = GetTeam(b);
            Teams[a.netId] = tb;
            Teams[b.netId] = ta;
            ApplyToLiveBody(a);
            ApplyToLiveBody(b);
        }

        static void OnUserJoin(NetworkUser user)
        {
            // Runs only on the server, which owns the map. Ties go to Blue: with 2 and 2 the
            // joiner is Blue, and with 3 Blue and 2 Red the joiner is Red.
            if (!NetworkServer.active) return;
            // Joiners go to the smaller team.
            var team = Count(LaneTeam.Blue) <= Count(LaneTeam.Red) ? LaneTeam.Blue : LaneTeam.Red;
            Teams[user.netId] = team;
        }

        static void OnUserLost(NetworkUser user)
        {
            if (!NetworkServer.active) return;
            Teams.Remove(user.netId);
        }

        static void OnMasterStart(CharacterMaster master)
        {
            if (!NetworkServer.active || !LaneClash.Match.LaneClashMatch.IsLaneClashRun) return;
            var team = GetTeam(master);
            // Masters without a player controller, and players without a team, keep whatever team
            // index they started with.
            if (team == LaneTeam.None) return;
            master.teamIndex = ToTeamIndex(team);
        }

        /// <summary>
        /// Master and body carry separate team indices, so both are set. With no master yet,
        /// OnMasterStart applies the team when one starts during a LaneClash run.
        /// </summary>
        static void ApplyToLiveBody(NetworkUser user)
        {
            var master = user.master;
            if (!master) return;
            var ti = ToTeamIndex(GetTeam(user));
            master.teamIndex = ti;
            var body = master.GetBody();
            if (body && body.teamComponent) body.teamComponent.teamIndex = ti;
        }
    }
}
