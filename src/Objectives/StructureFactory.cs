/*
 * Creates the nexus and turret body prefabs at load time by cloning the Engineer turret body, then
 * places one nexus and that team's turrets for each team at the map's anchors. Init loads the
 * source body synchronously and calls MakeBody twice. MakeBody zeroes movement, damage and level
 * growth, sets health and armour, scales the clone, builds its visual and registers it as a body.
 * SpawnAll and Spawn attach a LaneClashStructure to each instance and add it to StructureRegistry,
 * set its team and spawn it on the network. Each turret also records its distance to its own
 * nexus, which the registry uses to decide whether it counts as a base turret.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Teams;

namespace LaneClash.Objectives
{
    // Nexo y torretas, clonados del cuerpo de la torreta del Ingeniero, sin
    // movimiento ni dano propio; el equipo se fija al colocarlos.
    internal static class StructureFactory
    {
        const string SourceBodyPath = "RoR2/Base/Engi/EngiTurretBody.prefab";

        static GameObject _nexusBody, _turretBody;

        internal static void Init()
        {
            // WaitForCompletion blocks until the asset has loaded, so both prefabs are ready when
            // Init returns.
            var source = Addressables.LoadAssetAsync<GameObject>(SourceBodyPath).WaitForCompletion();
            if (source == null)
            {
                LaneClashPlugin.Log.LogError($"No se encontro '{SourceBodyPath}': nexo y torretas no apareceran.");
                // On failure both prefabs stay null, which makes SpawnAll do nothing.
                // TurretBehaviour.LoadEffects is not called in this case.
                return;
            }

            // The nexus gets a scale factor of 3.5 and the turret 1.8. Each factor multiplies the
            // source body's own scale.
            _nexusBody = MakeBody(source, "LC_NexusBody", "Nexo", LaneClashConfig.NexusMaxHealth.Value, 3.5f, true);

            _turretBody = MakeBody(source, "LC_TurretBody", "Torreta", LaneClashConfig.TurretMaxHealth.Value, 1.8f, false);

            TurretBehaviour.LoadEffects();
        }

        static GameObject MakeBody(GameObject src, string name, string displayName, float hp, float scale, bool nexus)
        {
            var proto = PrefabAPI.InstantiateClone(src, name);
            var body = proto.GetComponent<CharacterBody>();
            proto.name = name;
            body.baseNameToken = displayName;
            body.baseMaxHealth = hp;
            // The level values are set to zero so these stats do not grow with level. Health stays
            // at hp, and regeneration and damage stay at zero.
            body.levelMaxHealth = 0f;
            body.baseRegen = 0f;
            body.levelRegen = 0f;
            body.baseMoveSpeed = 0f;
            body.baseDamage = 0f;
            body.levelDamage = 0f;
            body.baseArmor = 20f;

            // Mecanicas e inmunes a ejecuciones
            body.bodyFlags |= CharacterBody.BodyFlags.Mechanical | CharacterBody.BodyFlags.ImmuneToExecutes;

            // The factor multiplies the existing scale, and the resulting x value is what
            // StructureVisuals.Build receives as the final size.
            proto.transform.localScale *= scale;

            // Modelo visual, a la escala final del cuerpo
            StructureVisuals.Build(proto, nexus, proto.transform.localScale.x);

            // The body is registered through ContentAddition so the game knows about the cloned
            // prefab.
            ContentAddition.AddBody(proto);
            return proto;
        }

        // Un nexo y sus torretas por equipo, en las marcas del mapa.
        internal static void SpawnAll()
        {
            // If either prefab is missing, no structures are placed for either team.
            if (_nexusBody == null || _turretBody == null) return;

            foreach (var team in new[] { LaneTeam.Blue, LaneTeam.Red })
            {
                Vector3 nexusPos = MapAnchors.NexusPos(team);
                // The nexus uses lane 0 and a distance of 0.
                Spawn(StructureKind.Nexus, team, 0, nexusPos, 0f);

                foreach (var (lane, pos) in MapAnchors.TurretPositions(team))
                    Spawn(StructureKind.Turret, team, lane, pos, Vector3.Distance(pos, nexusPos));
            }
        }

        static void Spawn(StructureKind kind, LaneTeam team, int lane, Vector3 pos, float distFromBase)
        {
            var src = kind == StructureKind.Nexus ? _nexusBody : _turretBody;
            // Each structure is raised 0.5 units above its anchor.
            var go = UnityEngine.Object.Instantiate(src, pos + Vector3.up * 0.5f, Quaternion.identity);
            LaneClashPlugin.Log.LogInfo($"[estructura] {kind} {team} carril {lane} en {pos}");
            var structure = go.AddComponent<LaneClashStructure>();
            structure.Kind = kind;
            structure.Team = team;
            structure.Lane = lane;
            structure.DistFromBase = distFromBase;
            // The structure is added to the registry before the network spawn, so vulnerability
            // checks include it from the start.
            StructureRegistry.All.Add(structure);

            var body = go.GetComponent<CharacterBody>();
            // The team is set before NetworkServer.Spawn, in the same way as for bosses.
            if (body && body.teamComponent) body.teamComponent.teamIndex = TeamAssignment.ToTeamIndex(team);

            // Only turrets get TurretBehaviour, so the nexus has no behaviour of its own.
            if (kind == StructureKind.Turret) go.AddComponent<TurretBehaviour>();

            NetworkServer.Spawn(go);
        }
    }
}
