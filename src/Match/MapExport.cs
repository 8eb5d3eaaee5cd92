using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace LaneClash.Match
{
    /// <summary>
    /// Exporta la malla de navegación del mapa actual a un JSON que el panel de
    /// edición ya sabe leer.
    ///
    /// Por defecto el panel sólo trabaja bien sobre mapas que traen incluido su .nodes.json;
    /// en cualquier otro se queda en "sin forma caminable" y, como marca a ras de suelo,
    /// todo quedaba enterrado o fuera del mapa. Al dejar aquí el archivo en la carpeta
    /// de diseños, el panel lo encuentra y marca sólo sobre lo que se anda.
    ///
    /// Formato (el mismo que los mapas traídos de serie):
    ///   {"scene":"skymeadow","nodes":[[x,y,z],...],"spawns":[[x,y,z],...]}
    /// </summary>
    internal static class MapExport
    {
        /// <summary>Exporta el mapa actual si aún no hay archivo para él.</summary>
        internal static void WriteIfMissing()
        {
            // The automatic export never overwrites an existing file. lc_exportar_mapa always
            // rewrites it.
            if (!File.Exists(PathFor(MapLayout.CurrentScene))) Write();
        }
        internal static string PathFor(string scene) => Path.Combine(MapLayout.FolderPath, scene + ".nodes.json");

        internal static bool Write()
        {
            try
            {
                string scene = MapLayout.CurrentScene;
                var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                if (!graph)
                {
                    LaneClashPlugin.Log.LogWarning($"[mapa] '{scene}' no tiene grafo de suelo; no se exporta.");
                    return false;
                }

                var nodes = new List<NodeGraph.NodeIndex>();
                graph.GetActiveNodesForHullMask(HullMask.Human, nodes);

                // Invariant culture keeps a dot as decimal separator, so the JSON stays valid on
                // locales that write commas.
                var inv = CultureInfo.InvariantCulture;
                // Capacity assumes about 24 characters per node plus fixed overhead.
                var b = new System.Text.StringBuilder(nodes.Count * 24 + 256);
                b.Append("{\"scene\":\"").Append(scene).Append("\",\"nodes\":[");
                bool first = true;
                foreach (var n in nodes)
                {
                    // Nodes whose position cannot be read are left out of the file.
                    if (!graph.GetNodePosition(n, out var p)) continue;
                    if (!first) b.Append(',');
                    first = false;
                    b.Append('[').Append(p.x.ToString("0.0", inv)).Append(',')
                     .Append(p.y.ToString("0.0", inv)).Append(',')
                     .Append(p.z.ToString("0.0", inv)).Append(']');
                }
                b.Append("],\"spawns\":[");
                first = true;
                foreach (var s in RoR2.SpawnPoint.readOnlyInstancesList)
                {
                    // Destroyed spawn points are skipped by the Unity null check.
                    if (!s) continue;
                    var p = s.transform.position;
                    if (!first) b.Append(',');
                    first = false;
                    b.Append('[').Append(p.x.ToString("0.0", inv)).Append(',')
                     .Append(p.y.ToString("0.0", inv)).Append(',')
                     .Append(p.z.ToString("0.0", inv)).Append(']');
                }
                b.Append("]}");

                // The folder may not exist yet on a fresh install.
                Directory.CreateDirectory(MapLayout.FolderPath);
                File.WriteAllText(PathFor(scene), b.ToString());
                LaneClashPlugin.Log.LogInfo(
                    $"[mapa] exportado '{scene}': {nodes.Count} nodos de suelo -> {PathFor(scene)}");
                return true;
            }
            catch (System.Exception ex)
            {
                // Errors are logged and reported as false, so Rescan continues without the file.
                LaneClashPlugin.Log.LogError($"[mapa] no se pudo exportar el mapa: {ex.Message}");
                return false;
            }
        }

        [RoR2.ConCommand(commandName = "lc_exportar_mapa", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Exporta la forma caminable de este mapa para el panel de edicion.")]
        private static void CCExport(RoR2.ConCommandArgs args)
        {
            LaneClashMatch.Say(Write()
                ? $"Mapa '{MapLayout.CurrentScene}' exportado para el panel."
                : "No se pudo exportar este mapa (mira el registro).");
        }

    }
}
