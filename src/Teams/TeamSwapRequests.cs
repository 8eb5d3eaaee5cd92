/*
 * Server-run console commands that show the teams, pick a team, set the bot team size and handle
 * swap requests between players on opposite teams. A swap request is stored under the target's id,
 * so each target holds at most one and a newer request replaces the older. Expiry is checked only
 * when the target accepts. Accepting consumes the request and, if teams are still open and the
 * pair still differ, calls TeamAssignment.Swap, which also updates their live bodies.
 */
using System;
using System.Collections.Generic;
using LaneClash.Match;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LaneClash.Teams
{
    /// <summary>
    /// Player-driven swap requests: a player on one team asks one on the
    /// other team to swap, and as soon as the target agrees the two players
    /// trade teams. Players can also pick a team before the match starts.
    /// </summary>
    internal static class TeamSwapRequests
    {
        /// <summary>
        /// Seconds a request stays acceptable, measured in unscaled time so the game's time scale
        /// does not affect it.
        /// </summary>
        const float RequestLifetime = 30f;
        static readonly Dictionary<NetworkInstanceId, Request> Pending = new();

        internal static void Init() { }

        [ConCommand(commandName = "lc_team", flags = ConVarFlags.ExecuteOnServer, helpText = "Muestra los equipos de LaneClash.")]
        static void CCTeam(ConCommandArgs args)
        {
            LaneClashMatch.Say(TeamAssignment.Describe());
        }

        [ConCommand(commandName = "lc_equipo", flags = ConVarFlags.ExecuteOnServer,
            helpText = "lc_equipo azul|rojo: elige equipo (en el lobby o antes de que empiece la partida).")]
        static void CCPick(ConCommandArgs args)
        {
            var user = args.sender;
            if (!user || args.Count < 1) return;
            var arg = args.GetArgString(0).ToLowerInvariant();
            // Only the first letter matters after lowercasing: "Azul", "blue" or "b" give Blue,
            // "Rojo" or "red" give Red, and anything else is ignored without a message.
            var team = arg.StartsWith("a") || arg.StartsWith("b") ? LaneTeam.Blue
                : arg.StartsWith("r") ? LaneTeam.Red : LaneTeam.None;
            if (team == LaneTeam.None) return;
            // Outside an active match any pick goes through; during one, picks go through only
            // while LaneClashMatch still allows team changes.
            if (LaneClashMatch.Active && !LaneClashMatch.CanChangeTeams)
            {
                LaneClashMatch.Say("Los equipos ya estan cerrados: usa lc_swap para pedir un cambio.");
                return;
            }
            TeamAssignment.SetTeam(user, team);
            LaneClashMatch.Say($"{user.userName} -> equipo {(team == LaneTeam.Blue ? "azul" : "rojo")}. {TeamAssignment.Describe()}");
        }

        [ConCommand(commandName = "lc_bots", flags = ConVarFlags.ExecuteOnServer,
            helpText = "lc_bots <n>: tamano de cada equipo contando bots (0 = sin bots).")]
        static void CCBots(ConCommandArgs args)
        {
            if (args.Count < 1 || !int.TryParse(args.GetArgString(0), out int n)) return;
            // Values are clamped to 0..5, so "9" becomes 5 and "-2" becomes 0, and 0 also switches
            // bot filling off. Non-numeric input is ignored silently.
            n = Mathf.Clamp(n, 0, 5);
            Config.LaneClashConfig.BotTeamSize.Value = n;
            Config.LaneClashConfig.FillWithBots.Value = n > 0;
            LaneClashMatch.Say(n > 0
                ? $"Bots: equipos de {n} (se rellenan al empezar la partida)."
                : "Bots desactivados.");
        }

        [ConCommand(commandName = "lc_swap", flags = ConVarFlags.ExecuteOnServer,
            helpText = "lc_swap <nombre>: pide cambiar de equipo con un jugador del equipo contrario.")]
        static void CCSwap(ConCommandArgs args)
        {
            var user = args.sender;
            if (!user || args.Count < 1) return;
            // Unlike lc_equipo, this requires CanChangeTeams even when no match is active.
            if (!LaneClashMatch.CanChangeTeams)
            {
                LaneClashMatch.Say("Los equipos ya estan cerrados: la partida empezo.");
                return;
            }
            // Uses a partial, case-insensitive name match; a sender who matches their own name is
            // treated as not found.
            var target = FindUser(args.GetArgString(0));
            if (!target || target == user)
            {
                LaneClashMatch.Say("No encontre a ese jugador.");
                return;
            }
            if (TeamAssignment.GetTeam(target) == TeamAssignment.GetTeam(user))
            {
                LaneClashMatch.Say("Ese jugador ya esta en tu equipo.");
                return;
            }
            // Keyed by the target, so a second request to the same player overwrites the first,
            // while one sender can have requests open with several targets.
            Pending[target.netId] = new Request
            {
                From = user,
                To = target,
                ExpiresAt = Time.unscaledTime + RequestLifetime,
            };
            LaneClashMatch.Say(
                $"{user.userName} quiere cambiar de equipo con {target.userName}. " +
                $"{target.userName}: escribe lc_swap_accept o lc_swap_decline ({RequestLifetime:0}s)."
            );
        }

        [ConCommand(commandName = "lc_swap_accept", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Acepta la solicitud de cambio de equipo.")]
        static void CCAccept(ConCommandArgs args)
        {
            var user = args.sender;
            if (!user || !Pending.TryGetValue(user.netId, out var req)) return;
            // The request is removed before validation, so an expired or invalid one is used up by
            // this attempt.
            Pending.Remove(user.netId);
            // !req.From is Unity's destroyed-object check, which catches a requester who has left
            // since asking.
            if (Time.unscaledTime > req.ExpiresAt || !req.From || !LaneClashMatch.CanChangeTeams)
            {
                LaneClashMatch.Say("La solicitud ya no es valida.");
                return;
            }
            // Either player may have changed team with lc_equipo since the request. If they now
            // share a team, the request is dropped without a message.
            if (TeamAssignment.GetTeam(req.From) == TeamAssignment.GetTeam(req.To)) return;
            TeamAssignment.Swap(req.From, req.To);
            LaneClashMatch.Say($"{req.From.userName} y {req.To.userName} intercambiaron de equipo. {TeamAssignment.Describe()}");
        }

        [ConCommand(commandName = "lc_swap_decline", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Rechaza la solicitud de cambio de equipo.")]
        static void CCDecline(ConCommandArgs args)
        {
            var user = args.sender;
            if (!user || !Pending.TryGetValue(user.netId, out var req)) return;
            Pending.Remove(user.netId);
            LaneClashMatch.Say($"{user.userName} rechazo el cambio con {req.From.userName}.");
        }

        /// <summary>
        /// Returns the first user in instance-list order whose name contains the text, ignoring
        /// case. With "an", whichever matching player comes first is picked, and empty text matches
        /// the first user listed.
        /// </summary>
        static NetworkUser FindUser(string name)
        {
            foreach (var u in NetworkUser.readOnlyInstancesList)
                if (u.userName.ToLowerInvariant().Contains(name.ToLowerInvariant())) return u;
            return null;
        }

        class Request
        {
            public NetworkUser From;
            public NetworkUser To;
            /// <summary>
            /// Deadline in Time.unscaledTime seconds.
            /// </summary>
            public float ExpiresAt;
        }
    }
}
