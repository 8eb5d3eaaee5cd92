/*
 * Builds one networked prefab per decoration kind at load time, and on the server places copies of
 * them at the map's decoration anchors for each match. Init runs once per entry in Defs: it clones
 * an empty host that carries a NetworkIdentity, attaches the first model that
 * StructureVisuals.AddProp accepts, adds a capsule collider when Solid is positive, and stores the
 * result in Prefabs under its Kind. SpawnAll first removes the previous match's pieces, then
 * instantiates and network-spawns one copy per anchor whose kind has a prefab, recording each copy
 * in Spawned so that Clear can destroy it later. Init must run before SpawnAll, and kinds that
 * failed to build are skipped without a message.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using LaneClash.Match;

namespace LaneClash.Objectives
{
    // Piezas de decoracion: modelos de RoR2 sin vida, con choque opcional,
    // colocadas segun las marcas del mapa. Para añadir una pieza basta con
    // otra entrada en Defs: kind, modelos (en orden de preferencia), alto,
    // ancho y radio del choque.
    internal static class Decor
    {
        // Lo que pide cada pieza: rutas de RoR2 en orden de preferencia.
        struct DecorDef
        {
            /// <summary>
            /// Kind is the key that SpawnAll matches against each anchor's kind, so an anchor with
            /// a kind that has no working entry here places nothing.
            /// </summary>
            public string Kind;
            public string[] Keys;     // los que haya, en orden de preferencia
            public float Height;      // alto de la pieza
            public float Width;
            /// <summary>
            /// Solid also decides whether any collider exists: Init adds the capsule only when this
            /// is above zero.
            /// </summary>
            public float Solid;       // radio del choque, 0 si se atraviesa
        }

        static readonly DecorDef[] Defs = {
            new DecorDef {
                Kind = "deco_arbol",
                // ciprés
                Keys = new string[] {
                    "RoR2/DLC2/meridian/Assets/PMCypressBushStraight.prefab",
                    "RoR2/Base/Common/Props/spmTreeCollision.prefab"
                },
                Height = 16f, Width = 100f, Solid = 1.0f },
            new DecorDef {
                Kind = "deco_roca",
                // roca
                Keys = new string[] {
                    "RoR2/DLC2/village/Assets/LVRockMedium.prefab",
                    "RoR2/Base/Common/Props/RockModular2.prefab"
                },
                Height = 3.5f, Width = 100f, Solid = 2.0f },
            new DecorDef {
                Kind = "deco_pilar",
                Keys = new string[] {
                    "RoR2/DLC2/village/Assets/LVPillarA.prefab"
                },
                Height = 14f, Width = 100f, Solid = 1.4f },
            new DecorDef {
                Kind = "deco_ruina",
                Keys = new string[] {
                    "RoR2/DLC2/village/Assets/LVBrokenPillar.prefab",
                    "RoR2/DLC2/village/Assets/LVPillarRubbleA.prefab"
                },
                Height = 6f, Width = 100f, Solid = 1.6f },
            // unica pieza que se deja atravesar
            new DecorDef {
                Kind = "deco_helecho",
                Keys = new string[] {
                    "RoR2/DLC2/village/Assets/spmLVFernA.prefab"
                },
                Height = 1.6f, Width = 100f, Solid = 0f },
            new DecorDef {
                Kind = "deco_brasero",
                Keys = new string[] {
                    "RoR2/DLC2/villagenight/Assets/LVNBrazierNoChain.prefab",
                    "RoR2/DLC2/villagenight/Assets/LVNBrazier.prefab"
                },
                Height = 2.6f, Width = 100f, Solid = 0.6f }
        };

        /// <summary>
        /// A failure in one entry is caught and logged, and the loop moves on to the next entry, so
        /// the remaining kinds still get built.
        /// </summary>
        internal static void Init()
        {
            foreach (var def in Defs)
            {
                try
                {
                    // Plantilla vacia con NetworkIdentity, clonada como prefab de red
                    var host = new GameObject("LC_DecoTemplate");
                    // NetworkServer.Spawn needs a NetworkIdentity on the object, so the template
                    // carries one before it is cloned.
                    host.AddComponent<NetworkIdentity>();
                    var proto = PrefabAPI.InstantiateClone(host, "LC_" + def.Kind);
                    // Only the clone is kept as the prefab, so the temporary scene host is
                    // destroyed.
                    UnityEngine.Object.Destroy(host);

                    bool got = false;
                    // Keys are tried in order and the loop stops at the first success. A key that
                    // throws is logged and leaves got false, so the next key is still tried.
                    foreach (var key in def.Keys) {
                        try {
                            got = StructureVisuals.AddProp(proto.transform,
                                                           key, def.Height,
                                                           def.Width, out _);
                        } catch (Exception e) {
                            LaneClashPlugin.Log.LogWarning($"[decoracion] '{key}': {e.Message}");
                        }
                        if (got) break;
                    }
                    // A kind with no usable model is never added to Prefabs, so SpawnAll skips its
                    // anchors.
                    if (!got) {
                        LaneClashPlugin.Log.LogWarning($"[decoracion] {def.Kind}: ningun modelo disponible.");
                        continue;
                    }
                    if (def.Solid > 0f) {
                        var colGO = new GameObject("LC_Solid");
                        colGO.layer = LayerIndex.world.intVal;
                        // Passing false keeps the local transform, so the collider sits at the
                        // prefab's origin rather than at the world position of the temporary
                        // object.
                        colGO.transform.SetParent(proto.transform, false);
                        var col = colGO.AddComponent<CapsuleCollider>();
                        col.radius = def.Solid;
                        col.height = def.Height;
                        // The centre is raised by half the height so the capsule stands on the
                        // pivot instead of being split around it. For example, the tree has Height
                        // 16, so the centre is at y 8 and the capsule covers y 0 to 16.
                        col.center = new Vector3(0f, def.Height * 0.5f, 0f);
                    }
                    // The kind is stored only after its model, and its collider if it needs one,
                    // are in place. A repeated Kind would overwrite the earlier prefab.
                    Prefabs[def.Kind] = proto;
                }
                catch (Exception e) { LaneClashPlugin.Log.LogWarning($"[decoracion] no se pudo preparar {def.Kind}: {e.Message}"); }
            }
            LaneClashPlugin.Log.LogInfo($"[decoracion] {Prefabs.Count} tipos listos.");
        }

        /// <summary>
        /// Prefabs lasts as long as the plugin and is filled once by Init. Spawned holds only the
        /// current match's instances.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, GameObject> Prefabs
            = new System.Collections.Generic.Dictionary<string, GameObject>();
        static readonly System.Collections.Generic.List<GameObject> Spawned = new System.Collections.Generic.List<GameObject>();

        // Quita las piezas colocadas en la partida anterior.
        internal static void Clear()
        {
            // The check skips entries whose objects Unity has already destroyed.
            foreach (var g in Spawned) if (g) NetworkServer.Destroy(g);
            Spawned.Clear();
        }

        internal static void SpawnAll()
        {
            // Only the server places pieces, because NetworkServer.Spawn copies them to the
            // clients.
            if (!NetworkServer.active) return;
            // Clearing first means a second call replaces the pieces instead of doubling them.
            Clear();
            int n = 0;
            // Una pieza por cada marca de decoracion del mapa
            foreach (var d in MapAnchors.Decor()) {
                GameObject proto;
                if (!Prefabs.TryGetValue(d.kind, out proto)) continue;
                // Only yaw is applied, taken as d.rot degrees around the vertical axis.
                var o = UnityEngine.Object.Instantiate(proto, d.pos, Quaternion.Euler(0f, d.rot, 0f));
                NetworkServer.Spawn(o);
                Spawned.Add(o);
                ++n;
            }
            if (n > 0) LaneClashPlugin.Log.LogInfo($"[decoracion] {n} elementos colocados.");
        }
    }
}
