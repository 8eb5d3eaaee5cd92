/*
 * Sends a scoreboard snapshot as one network message. It holds the match time, the phase, team
 * kill and turret counts, nexus and boss values with boss names, the next wave timer and a list of
 * PlayerRow entries. Serialize and Deserialize walk the fields in the same fixed order. The player
 * list travels as a one-byte count followed by that many rows. OnReceived hands the rebuilt
 * message to LaneClashHud.OnScore.
 */
using LaneClash.UI;
using R2API.Networking.Interfaces;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace LaneClash.Net
{
    /// <summary>Scoreboard with match state and every player row, shown on the HUD when received.</summary>
    internal class ScoreMessage : INetMessage
    {
        public float Elapsed;
        public byte Phase;
        public ushort BlueKills;
        public ushort RedKills;
        public byte BlueTurrets;
        public byte BlueTurretsTotal;
        public byte RedTurrets;
        public byte RedTurretsTotal;
        /// <summary>
        /// These four floats default to -1 rather than 0. Serialize sends whatever value they hold,
        /// so a field the sender never set arrives as -1.
        /// </summary>
        public float BlueNexus = -1f;
        public float RedNexus = -1f;
        public float BlueBoss = -1f;
        public float RedBoss = -1f;
        public string BlueBossName = "";
        public string RedBossName = "";
        public float NextWaveIn;
        public List<PlayerRow> Players = new();

        public void Serialize(NetworkWriter w)
        {
            w.Write(Elapsed);
            w.Write(Phase);
            w.Write(BlueKills);
            w.Write(RedKills);
            w.Write(BlueTurrets);
            w.Write(BlueTurretsTotal);
            w.Write(RedTurrets);
            w.Write(RedTurretsTotal);
            w.Write(BlueNexus);
            w.Write(RedNexus);
            w.Write(BlueBoss);
            w.Write(RedBoss);
            w.Write(BlueBossName ?? "");
            w.Write(RedBossName ?? "");
            w.Write(NextWaveIn);
            // The count goes out as a single byte, so at most 255 rows are sent. With 300 players
            // the header says 255 and the loop stops at the same index, so the header and the rows
            // stay in agreement.
            w.Write((byte)System.Math.Min(Players.Count, 255));
            for (int i = 0; i < Players.Count && i < 255; i++)
            {
                PlayerRow p = Players[i];
                // The per-row order must match the initializer in Deserialize: a uint, two
                // strings, a byte, four ushorts and a float.
                w.Write(p.Id);
                w.Write(p.Name ?? "");
                w.Write(p.Survivor ?? "");
                w.Write(p.Team);
                w.Write(p.Kills);
                w.Write(p.Deaths);
                w.Write(p.Assists);
                w.Write(p.Minions);
                w.Write(p.RespawnIn);
            }
        }

        public void Deserialize(NetworkReader r)
        {
            Elapsed = r.ReadSingle();
            Phase = r.ReadByte();
            BlueKills = r.ReadUInt16();
            RedKills = r.ReadUInt16();
            BlueTurrets = r.ReadByte();
            BlueTurretsTotal = r.ReadByte();
            RedTurrets = r.ReadByte();
            RedTurretsTotal = r.ReadByte();
            BlueNexus = r.ReadSingle();
            RedNexus = r.ReadSingle();
            BlueBoss = r.ReadSingle();
            RedBoss = r.ReadSingle();
            BlueBossName = r.ReadString();
            RedBossName = r.ReadString();
            NextWaveIn = r.ReadSingle();
            // Reading a byte limits the count to 255, which matches the writer, and the list is
            // presized to it.
            int count = r.ReadByte();
            Players = new List<PlayerRow>(count);
            for (int i = 0; i < count; i++)
            {
                // Object initializer assignments run in the order they are written, so these reads
                // consume the stream in the same sequence Serialize wrote it.
                PlayerRow p = new()
                {
                    Id = r.ReadUInt32(),
                    Name = r.ReadString(),
                    Survivor = r.ReadString(),
                    Team = r.ReadByte(),
                    Kills = r.ReadUInt16(),
                    Deaths = r.ReadUInt16(),
                    Assists = r.ReadUInt16(),
                    Minions = r.ReadUInt16(),
                    RespawnIn = r.ReadSingle()
                };
                Players.Add(p);
            }
        }

        public void OnReceived() => LaneClashHud.OnScore(this);
    }

    /// <summary>
    /// Plain data for one player's scoreboard line. Null strings in it are replaced by empty ones
    /// when written.
    /// </summary>
    internal class PlayerRow
    {
        public uint Id;
        public string Name = "";
        public string Survivor = "";
        public byte Team;
        public ushort Kills;
        public ushort Deaths;
        public ushort Assists;
        public ushort Minions;
        public float RespawnIn;
    }
}
