using LaneClash.Teams;
using UnityEngine;

namespace LaneClash.Systems
{
    /// <summary>
    /// Identity of a lane bot: its team, lane, survivor and display name.
    /// </summary>
    internal class LaneBot : MonoBehaviour
    {
        public LaneTeam Team;
        public int Lane;
        public string Survivor;
        public string DisplayName;

        /// <summary>
        /// Per-bot item schedule: when the next item is due and how many were handed out.
        /// </summary>
        public float NextItemAt;
        public int ItemsGiven;
    }
}
