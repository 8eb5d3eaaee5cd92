using RoR2;
using UnityEngine;
using LaneClash.Teams;

namespace LaneClash.Objectives
{
    // Datos de una estructura (nexo o torreta) de un equipo y carril.
    internal class LaneClashStructure : MonoBehaviour
    {
        public StructureKind Kind;
        public LaneTeam Team;
        public int Lane;
        /// <summary>
        /// 0 for the nexus; compared to BaseTurretRadius to tell base turrets from lane turrets.
        /// </summary>
        public float DistFromBase;   // distancia al nexo de su equipo (solo torretas)

        private HealthComponent _hc;

        internal HealthComponent Health
        {
            // Cached after the first lookup that finds a component.
            get { if (!_hc) _hc = GetComponent<HealthComponent>(); return _hc; }
        }

        internal bool Alive { get { return Health && Health.alive; } }
    }
}
