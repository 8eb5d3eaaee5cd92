/*
 * Registers the two network message types with R2API networking and sends announcements from the
 * server to every client. Init registers the types that Announce and the score broadcast send.
 */
using LaneClash.Teams;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace LaneClash.Net
{
    internal static class LaneNet
    {
        internal static void Init()
        {
            NetworkingAPI.RegisterMessageType<AnnounceMessage>();
            NetworkingAPI.RegisterMessageType<ScoreMessage>();
        }

        internal static void Announce(AnnounceKind kind, LaneTeam actorTeam, string actor = "",
            string target = "", uint actorId = 0, uint targetId = 0, int count = 0)
        {
            // On a client the call does nothing. Null names are sent as empty strings, and both
            // enums are narrowed to bytes for the message.
            if (!NetworkServer.active) return;
            var message = new AnnounceMessage
            {
                Kind = (byte)kind,
                ActorTeam = (byte)actorTeam,
                Actor = actor ?? "",
                Target = target ?? "",
                ActorId = actorId,
                TargetId = targetId,
                Count = count,
            };
            message.Send(NetworkDestination.Clients);
        }
    }
}
