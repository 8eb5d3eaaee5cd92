/*
 * Server console commands let a player edit the current scene's map layout. They can mark a spot
 * at their feet, undo the last mark, print a summary, wipe the layout, or have a running match
 * reload it. Each editing command loads the saved layout for the scene, changes its point list and
 * saves it straight away, so the file always matches the last command. Points are kept in the
 * order they were added, and undo relies on that order.
 */
using System.Globalization;

namespace LaneClash.Match
{
    /// <summary>
    /// DISEÑO DE MAPAS: marcar dónde van las cosas de Storm Survivors en cada mapa.
    ///
    /// Es para el administrador del servidor. Entra al mapa, se pone encima del sitio
    /// y escribe lc_marcar nexo_azul. La marca se toma a la altura de los pies.
    ///
    /// Las marcas se guardan por mapa en la carpeta de configuración y se leen cada vez
    /// (ver MapLayout).
    /// </summary>
    internal static class MapEditor
    {
        /// <summary>
        /// Reads from disk on every call instead of keeping an in-memory copy. When nothing is
        /// saved yet it returns an empty layout tagged with the current scene, and that layout is
        /// only written if the command then calls Save.
        /// </summary>
        private static MapLayout Editing()
        {
            var scene = MapLayout.CurrentScene;
            return MapLayout.Load(scene) ?? new MapLayout { scene = scene };
        }

        /// <summary>
        /// Uses invariant culture with one decimal, so (12.345, -3, 7.06) prints as "(12.3, -3.0,
        /// 7.1)" whatever the server locale.
        /// </summary>
        private static string Fmt(UnityEngine.Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        [RoR2.ConCommand(commandName = "lc_marcar", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "lc_marcar <tipo> [carril]: marca tu posicion. Tipos: nexo_azul, nexo_rojo, " +
                       "spawn_azul, spawn_rojo, jefe_azul, jefe_rojo, torreta_azul, torreta_roja, carril.")]
        private static void CCMark(RoR2.ConCommandArgs args)
        {
            var body = args.senderBody;
            // A sender without a live body gets a message, and nothing is loaded or written.
            if (!body)
            {
                LaneClashMatch.Say("Para marcar tienes que estar en la partida, con tu personaje vivo.");
                return;
            }
            if (args.Count < 1)
            {
                LaneClashMatch.Say("Uso: lc_marcar <tipo> [carril]. Tipos: nexo_azul, nexo_rojo, spawn_azul, " +
                                   "spawn_rojo, jefe_azul, jefe_rojo, torreta_azul, torreta_roja, carril.");
                return;
            }

            // The type is trimmed and lowercased before validation, so "Nexo_Azul " is accepted as
            // nexo_azul.
            string kind = args.GetArgString(0).Trim().ToLowerInvariant();
            if (!MapLayout.IsValidKind(kind))
            {
                LaneClashMatch.Say($"Tipo desconocido: '{kind}'.");
                return;
            }

            int lane = 0;
            // A missing or non-numeric lane leaves lane at 0, because TryParse writes 0 on
            // failure. The clamp keeps lanes in 0..9, so 15 is stored as 9 and -2 as 0.
            if (args.Count > 1) int.TryParse(args.GetArgString(1), out lane);
            lane = UnityEngine.Mathf.Clamp(lane, 0, 9);

            var layout = Editing();
            // For single kinds, earlier marks of the same kind are removed first, so marking again
            // moves the mark instead of duplicating it. Turrets and lane points accumulate.
            if (MapLayout.IsSingle(kind))
                layout.points.RemoveAll(p => p.kind == kind); // un solo nexo / spawn / jefe por mapa

            // La posición de los pies del jugador.
            var pos = body.footPosition;
            layout.points.Add(new MarkPoint { kind = kind, lane = lane, pos = pos });
            layout.Save();

            string extra = MapLayout.IsSingle(kind) ? "" : $" (carril {lane})";
            LaneClashMatch.Say($"Marcado {kind}{extra} en {Fmt(pos)}. {Summary(layout)}");
        }

        [RoR2.ConCommand(commandName = "lc_deshacer", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Borra la ultima marca del mapa.")]
        private static void CCUndo(RoR2.ConCommandArgs args)
        {
            var layout = Editing();
            if (layout.points.Count == 0)
            {
                LaneClashMatch.Say("No hay marcas en este mapa.");
                return;
            }
            // Removes the last point in the list. Re-marking a single kind deletes the old entry
            // and appends a new one, so undoing that re-mark removes the mark entirely rather than
            // restoring its previous position.
            var last = layout.points[layout.points.Count - 1];
            layout.points.RemoveAt(layout.points.Count - 1);
            layout.Save();
            LaneClashMatch.Say($"Borrada la marca {last.kind} en {Fmt(last.pos)}. {Summary(layout)}");
        }

        [RoR2.ConCommand(commandName = "lc_mapa", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Resumen del diseno de este mapa.")]
        private static void CCInfo(RoR2.ConCommandArgs args)
        {
            var layout = Editing();
            LaneClashMatch.Say($"Mapa '{layout.scene}': {Summary(layout)}");
        }

        [RoR2.ConCommand(commandName = "lc_recargar", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "Vuelve a colocar nexos, torretas y minions con el diseno actual del mapa.")]
        private static void CCReload(RoR2.ConCommandArgs args)
        {
            // Outside a running match the command only replies.
            if (!LaneClashMatch.Active)
            {
                LaneClashMatch.Say("Solo funciona durante una partida de Storm Survivors.");
                return;
            }
            LaneClashMatch.ReloadLayout();
        }

        [RoR2.ConCommand(commandName = "lc_borrar_mapa", flags = RoR2.ConVarFlags.ExecuteOnServer,
            helpText = "lc_borrar_mapa si: borra todo el diseno de este mapa.")]
        private static void CCClear(RoR2.ConCommandArgs args)
        {
            // Needs the confirmation "si" as its first argument, in any letter case. Anything else
            // only prints the instructions.
            if (args.Count < 1 || args.GetArgString(0).ToLowerInvariant() != "si")
            {
                LaneClashMatch.Say("Para borrar todo el diseno de este mapa escribe: lc_borrar_mapa si");
                return;
            }
            // Saves an empty layout over the existing one, so the file is overwritten rather than
            // deleted.
            var layout = new MapLayout { scene = MapLayout.CurrentScene };
            layout.Save();
            LaneClashMatch.Say($"Diseno de '{layout.scene}' borrado.");
        }

        /// <summary>
        /// The ready flag comes from IsUsable. When it is false, the message blames the two
        /// nexuses.
        /// </summary>
        private static string Summary(MapLayout l) =>
            $"Nexos: azul {Y(l, MapLayout.NexusBlue)}, rojo {Y(l, MapLayout.NexusRed)} | " +
            $"Torretas: azul {l.Count(MapLayout.TurretBlue)}, roja {l.Count(MapLayout.TurretRed)} | " +
            $"Puntos de carril: {l.Count(MapLayout.LanePoint)}" +
            (l.IsUsable ? " | Listo (usa lc_recargar)" : " | Faltan los dos nexos");

        /// <summary>
        /// A count above zero prints "sí", otherwise "no".
        /// </summary>
        private static string Y(MapLayout l, string k) => l.Count(k) > 0 ? "sí" : "no";
    }
}
