/*
 * Carries one announcement over the network: Serialize writes two bytes, two strings, two uints
 * and an int in a fixed order, Deserialize reads them back in the same order, and OnReceived hands
 * the filled message to LaneClashHud.OnAnnounce.
 */
using LaneClash.UI;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace LaneClash.Net
{
    /// <summary>One announcement, shown on the HUD when received.</summary>
    internal class AnnounceMessage : INetMessage
    {
        public byte Kind;
        public byte ActorTeam;
        public string Actor = "";
        public string Target = "";
        public uint ActorId;
        public uint TargetId;
        public int Count;

        public void Serialize(NetworkWriter w)
        {
            w.Write(Kind);
            w.Write(ActorTeam);
            // A null string is sent as empty, so the reader always gets a string. The write order
            // must match the read order in Deserialize, field for field.
            w.Write(Actor ?? "");
            w.Write(Target ?? "");
            w.Write(ActorId);
            w.Write(TargetId);
            w.Write(Count);
        }

        public void Deserialize(NetworkReader r)
        {
            Kind = r.ReadByte();
            ActorTeam = r.ReadByte();
            Actor = r.ReadString();
            Target = r.ReadString();
            ActorId = r.ReadUInt32();
            TargetId = r.ReadUInt32();
            Count = r.ReadInt32();
        }

        public void OnReceived() => LaneClashHud.OnAnnounce(this);
    }
}
