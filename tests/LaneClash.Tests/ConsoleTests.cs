/*
 * Types console commands as the local player or joined players would, then checks the last chat
 * line, config entries, team assignments, the saved map layout and the exported files. Each test
 * starts a lobby or a match through Host, which the static constructor boots once. Team commands
 * are tried in the lobby and again after a match starts; layout commands are tried in a match and
 * then refused in a lobby. The layout test leans on the order of marks: undo removes the newest,
 * and the saved points keep the order they were made in.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Objectives;
using LaneClash.Teams;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace LaneClash.Tests
{
    /// <summary>J18, J20, J21: the team, map design and map export commands, typed as a player types them.</summary>
    public class ConsoleTests
    {
        /// <summary>
        /// Runs once, before the first test of this class, so the tests share one booted host.
        /// </summary>
        static ConsoleTests() => Host.Boot();

        /// <summary>
        /// The newest line of the chat log, which most asserts here compare word for word.
        /// </summary>
        private static string LastChat() => Chat.readOnlyLog.Last();

        [Fact]
        public void JoinersFillTheSmallerTeamAndPickSwapOrSetBotsInTheLobby()
        {
            // Joiners go to the smaller team: the host is blue, so Ana goes red at 1 to 0, and
            // Beto goes blue at 1 to 1.
            NetworkUser local = Host.Lobby();
            NetworkUser ana = Game.Join("Ana"), beto = Game.Join("Beto");
            Assert.Equal(new[] { LaneTeam.Blue, LaneTeam.Red, LaneTeam.Blue }, new[] { local, ana, beto }.Select(TeamAssignment.GetTeam));

            Game.Submit(local, "lc_equipo rojo");
            Assert.Equal(LaneTeam.Red, TeamAssignment.GetTeam(local));
            Game.Submit(local, "lc_team");
            // The roster puts two spaces after each name; after the change, blue has only Beto and
            // red has Jugador and Ana.
            Assert.Equal("AZUL: Beto  | ROJO: Jugador  Ana  ", LastChat());

            // Names match without regard to case. A swap with a teammate is refused, a declined
            // one is reported, and an accepted one trades both players' teams.
            Game.Submit(local, "lc_swap ana");
            Assert.Equal("Ese jugador ya esta en tu equipo.", LastChat());
            Game.Submit(local, "lc_swap beto");
            Game.Submit(beto, "lc_swap_decline");
            Assert.Equal("Beto rechazo el cambio con Jugador.", LastChat());
            Game.Submit(local, "lc_swap beto");
            Game.Submit(beto, "lc_swap_accept");
            Assert.Equal(LaneTeam.Blue, TeamAssignment.GetTeam(local));
            Assert.Equal(LaneTeam.Red, TeamAssignment.GetTeam(beto));

            // Ana's request to Jugador is no longer valid after 31 s, so a request lasts less than
            // that.
            Game.Submit(ana, "lc_swap jugador");
            Host.Wait(31f);
            Game.Submit(local, "lc_swap_accept");
            Assert.Equal("La solicitud ya no es valida.", LastChat());

            Host.Set(LaneClashConfig.BotTeamSize, 2);
            Host.Set(LaneClashConfig.FillWithBots, true);
            // Asking for 9 bots caps the team size at 5 and leaves filling on; asking for 0
            // switches filling off.
            Game.Submit(local, "lc_bots 9");
            Assert.Equal(5, LaneClashConfig.BotTeamSize.Value);
            Assert.True(LaneClashConfig.FillWithBots.Value);
            Game.Submit(local, "lc_bots 0");
            Assert.False(LaneClashConfig.FillWithBots.Value);
            Assert.Equal("Bots desactivados.", LastChat());
        }

        [Fact]
        public void TeamsCloseOnceTheMatchStarts()
        {
            // Once the match runs, picking a team and asking for a swap are both refused, each
            // with its own message, and the player stays blue.
            NetworkUser local = Host.Run(rivals: "Rival");
            Game.Submit(local, "lc_equipo rojo");
            Assert.Equal("Los equipos ya estan cerrados: usa lc_swap para pedir un cambio.", LastChat());
            Game.Submit(local, "lc_swap rival");
            Assert.Equal("Los equipos ya estan cerrados: la partida empezo.", LastChat());
            Assert.Equal(LaneTeam.Blue, TeamAssignment.GetTeam(local));
        }

        [Fact]
        public void MarksAreSavedPerSceneAsJsonAndTheLayoutReloadsLive()
        {
            NetworkUser local = Host.Run();
            // An unknown type and a missing type are each refused with their own message.
            Game.Submit(local, "lc_marcar nexo_del_medio");
            Assert.Equal("Tipo desconocido: 'nexo_del_medio'.", LastChat());
            Game.Submit(local, "lc_marcar");
            Assert.StartsWith("Uso: lc_marcar <tipo> [carril].", LastChat());

            // Five marks are placed at set spots, in this order; a mark without a lane, such as
            // torreta_roja, is stored in lane 0.
            foreach ((string mark, Vector3 at) in new[]
            {
                ("nexo_azul", new Vector3(0, 0, 0)), ("nexo_rojo", new Vector3(120, 0, 0)), ("torreta_azul 0", new Vector3(30, 0, 8)),
                ("carril 1", new Vector3(60, 0, 24)), ("torreta_roja", new Vector3(90, 0, 8))
            })
            {
                Game.Goto(local, at);
                Game.Submit(local, "lc_marcar " + mark);
            }
            Assert.StartsWith("Marcado torreta_roja (carril 0) en (90.0, 0.0, 8.0). Nexos: azul sí, rojo sí", LastChat());
            // Undo removes the newest mark, torreta_roja, leaving two nexuses, one blue turret and
            // one lane point.
            Game.Submit(local, "lc_deshacer");
            Assert.StartsWith("Borrada la marca torreta_roja en (90.0, 0.0, 8.0).", LastChat());
            Game.Submit(local, "lc_mapa");
            Assert.Equal("Mapa 'village': Nexos: azul sí, rojo sí | Torretas: azul 1, roja 0 | Puntos de carril: 1 | Listo (usa lc_recargar)", LastChat());

            // The layout is one JSON file per scene; after the undo, points[2] is the blue turret
            // and points[3] is the lane 1 point.
            Assert.Contains("\"kind\": \"carril\"", File.ReadAllText(MapLayout.PathFor("village")));
            MapLayout saved = MapLayout.Load("village");
            Assert.Equal(new Vector3(30, 0, 8), saved.points[2].pos);
            Assert.Equal(1, saved.points[3].lane);

            // Reloading in the match counts lanes 0 and 1 as two, and rebuilds the red nexus at
            // its mark raised by 0.5 in y.
            Game.Submit(local, "lc_recargar");
            Assert.Equal("Mapa recargado: 1 torretas azules, 0 rojas, 2 carril(es).", LastChat());
            Assert.Equal(new Vector3(120, 0.5f, 0), Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single().transform.position);

            // Clearing the map needs the word si after the command; the bare command only asks for
            // it.
            Game.Submit(local, "lc_borrar_mapa");
            Assert.Equal("Para borrar todo el diseno de este mapa escribe: lc_borrar_mapa si", LastChat());
            Game.Submit(local, "lc_borrar_mapa si");
            Assert.Empty(MapLayout.Load("village").points);

            Host.Lobby();
            Game.Submit(Host.Local, "lc_recargar");
            Assert.Equal("Solo funciona durante una partida de Storm Survivors.", LastChat());
        }

        [Fact]
        public void ExportWritesTheGroundNodesAndPhotosCarryEachCamerasMatrix()
        {
            NetworkUser local = Host.Run();
            // Exporting writes a JSON file of the scene's ground nodes and spawns; this test scene
            // gives 135 nodes and 2 spawns.
            Game.Submit(local, "lc_exportar_mapa");
            Assert.Equal("Mapa 'village' exportado para el panel.", LastChat());
            using (JsonDocument nodes = JsonDocument.Parse(File.ReadAllText(MapExport.PathFor("village"))))
            {
                Assert.Equal(135, nodes.RootElement.GetProperty("nodes").GetArrayLength());
                Assert.Equal(2, nodes.RootElement.GetProperty("spawns").GetArrayLength());
            }

            int mark = Host.Mark();
            // The photo command reports through Unity's log and writes a JSON list of five shots
            // in a fixed order, each naming its own picture file.
            Game.Submit(local, "lc_foto_mapa");
            Assert.Contains("[Info   : Unity Log] Fotos del mapa guardadas.", Host.Since(mark));
            using (JsonDocument photos = JsonDocument.Parse(File.ReadAllText(MapPhoto.JsonPath("village"))))
            {
                JsonElement[] shots = photos.RootElement.GetProperty("shots").EnumerateArray().ToArray();
                Assert.Equal(new[] { "iso45", "iso135", "iso225", "iso315", "planta" }, shots.Select(s => s.GetProperty("name").GetString()));
                foreach (JsonElement shot in shots)
                {
                    byte[] jpg = File.ReadAllBytes(Path.Combine(Host.Maps, shot.GetProperty("file").GetString()));
                    // Each picture file starts with FF D8 FF, the JPEG start-of-image marker.
                    Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, jpg.Take(3));
                    // The centre of the framed box lands in the middle of every picture.
                    float[] m = shot.GetProperty("m").EnumerateArray().Select(v => v.GetSingle()).ToArray();
                    // m holds 16 floats read row by row. Rows 0 and 1, applied to the point (60,
                    // 7.5, 0), give the picture's x and y, which must be 0 to three places. The
                    // last row must be 0, 0, 0, 1, so the mapping has no perspective divide.
                    var centre = new Vector3(60f, 7.5f, 0f);
                    Assert.Equal(0f, m[0] * centre.x + m[1] * centre.y + m[2] * centre.z + m[3], 3);
                    Assert.Equal(0f, m[4] * centre.x + m[5] * centre.y + m[6] * centre.z + m[7], 3);
                    Assert.Equal(new[] { 0f, 0f, 0f, 1f }, m.Skip(12));
                }
            }
        }
    }
}
