using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LaneClash.Match;
using LaneClash.Systems;
using LaneClash.Teams;

namespace LaneClash.Objectives
{
    // Correa del boss de equipo: si se aleja mas de Radius de su ancla,
    // vuelve a ella.
    internal class LaneClashBoss : MonoBehaviour
    {
        /// <summary>
        /// Set by the spawner right after AddComponent; a new leash has Radius 0 until then.
        /// </summary>
        public LaneTeam Owner;
        public Vector3 Anchor;
        public float Radius;

        private CharacterBody _body;

        private void Start()
        {
            // Server only; clients do not move the boss.
            if (!NetworkServer.active) { enabled = false; return; }
            _body = GetComponent<CharacterBody>();
        }

        private void FixedUpdate()
        {
            // A dead boss is left where it fell.
            if (!_body || !_body.healthComponent || !_body.healthComponent.alive) return;
            // Snaps straight back to the anchor with no pathing; Radius 0 would pin the boss in
            // place.
            if (Vector3.Distance(transform.position, Anchor) > Radius)
                TeleportUtil.Body(_body, Anchor);
        }
    }
}
