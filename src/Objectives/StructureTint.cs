using LaneClash.Config;
using LaneClash.Teams;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace LaneClash.Objectives
{
    /// <summary>
    /// Paints the structure parts with the owning team's color whenever the team changes.
    /// The loaded prop keeps its textures and only gets a lighter tint.
    /// </summary>
    internal class StructureTint : MonoBehaviour
    {
        internal enum Role { Stone, Accent, Glow, Prop }

        private static readonly Color Blue = new Color(0.22f, 0.55f, 1f);
        private static readonly Color Red = new Color(1f, 0.28f, 0.26f);
        private static readonly Color Neutral = new Color(0.6f, 0.6f, 0.6f);

        // Serialized so that the structures instantiated from the prototype keep the parts it
        // registered, pointed at their own copies.
        [SerializeField] private List<Entry> _parts = new();
        [SerializeField] private List<Light> _lights = new();
        private TeamComponent _team;
        /// <summary>
        /// The sentinel matches no real team, so the first Update always paints.
        /// </summary>
        private TeamIndex _applied = (TeamIndex)(-99);

        internal void Register(Renderer r, Role role, float shade) => _parts.Add(new Entry { Renderer = r, Role = role, Shade = shade });
        internal void Register(Light l) => _lights.Add(l);

        private void Update()
        {
            // Polled every frame. Repainting happens only when the team index changes, so a team
            // switch recolors the structure on the next frame.
            if (!_team) _team = GetComponent<TeamComponent>();
            if (!_team) return;
            TeamIndex index = _team.teamIndex;
            if (index == _applied) return;
            _applied = index;
            // Any team that is neither configured red nor configured blue gets grey.
            Color color = index == LaneClashConfig.RedTeamIndex.Value ? Red
                : index == LaneClashConfig.BlueTeamIndex.Value ? Blue : Neutral;

            foreach (Entry e in _parts)
            {
                if (!e.Renderer) continue;
                if (e.Role == Role.Prop)
                {
                    // Loaded prop: every material is tinted toward the team color.
                    Material[] materials = e.Renderer.materials;
                    foreach (Material m in materials)
                        if (m && m.HasProperty("_Color")) m.color = Color.Lerp(Color.white, color, 0.6f);
                    continue;
                }
                // Stone keeps most of its grey; accents and glow take most of the team color.
                Color c = e.Role == Role.Stone ? Color.Lerp(new Color(e.Shade, e.Shade, e.Shade), color, 0.22f)
                    : Color.Lerp(Color.white * e.Shade, color, 0.85f);
                Material mat = e.Renderer.material; // instantiates a copy per structure
                mat.color = c;
                if (e.Role == Role.Glow)
                {
                    if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", color);
                    if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 3f);
                }
            }
            foreach (Light l in _lights) if (l) l.color = color;
        }

        [System.Serializable]
        private struct Entry { public Renderer Renderer; public Role Role; public float Shade; }
    }
}
