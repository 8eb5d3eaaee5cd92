namespace LaneClash.Match
{
    /// <summary>Contadores de un campeón durante la partida.</summary>
    internal class PlayerStats
    {
        public int Kills;
        public int Deaths;
        public int Assists;
        public int Minions;
        public int Spree;
        public int MultiCount;
        /// <summary>
        /// Starts far in the past so the first kill never falls within the multi-kill window.
        /// </summary>
        public float LastKillTime = -999f;
    }
}
