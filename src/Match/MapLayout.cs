using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LaneClash.Teams;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LaneClash.Match
{
    /// <summary>Layout de marcadores del mapa, en JSON.
    ///
    /// Cada escena tiene su propio archivo (el nombre de la escena es el del archivo), en
    /// BepInEx/config/LaneClash/maps/; si no existe, se busca en la carpeta maps junto al ensamblado.
    ///
    ///   spawn_azul / spawn_rojo  → centro del spawn del equipo               (uno por mapa)
    ///   nexo_azul / nexo_rojo    → donde aparecen los nexos principales       (uno por mapa)
    ///   jefe_azul / jefe_rojo    → donde aparece cada jefe                    (uno por mapa)
    ///   torreta_azul/_roja,carril→ puntos libres                              (muchos por mapa)</summary>
    [Serializable]
    internal class MapLayout
    {
        /// <summary>
        /// Name of the scene this layout belongs to; Save writes to the file named after it, so it
        /// must match the active scene when saving.
        /// </summary>
        public string scene = "";
        public List<MarkPoint> points = new List<MarkPoint>();

        internal const string SpawnBlue  = "spawn_azul";
        internal const string SpawnRed   = "spawn_rojo";
        internal const string NexusBlue  = "nexo_azul";
        internal const string NexusRed   = "nexo_rojo";
        internal const string BossBlue   = "jefe_azul";
        internal const string BossRed    = "jefe_rojo";
        internal const string TurretBlue = "torreta_azul";
        internal const string TurretRed  = "torreta_roja";
        internal const string LanePoint  = "carril";

        /// <summary>
        /// Single kinds are meant once per map; TryGet returns only the first match, so a duplicate
        /// single kind is ignored.
        /// </summary>
        internal static readonly string[] SingleKinds = { SpawnBlue, SpawnRed, NexusBlue, NexusRed, BossBlue, BossRed };
        internal static readonly string[] MultiKinds  = { TurretBlue, TurretRed, LanePoint };

        internal static bool IsValidKind(string k) => Array.IndexOf(SingleKinds, k) >= 0 || Array.IndexOf(MultiKinds, k) >= 0;
        internal static bool IsSingle(string k) => Array.IndexOf(SingleKinds, k) >= 0;

        /// <summary>
        /// Returns the first point of that kind in list order; on no match pos is Vector3.zero and
        /// the result is false.
        /// </summary>
        internal bool TryGet(string kind, out Vector3 pos)
        {
            foreach (MarkPoint p in points)
                if (p.kind == kind) { pos = p.pos; return true; }
            pos = Vector3.zero;
            return false;
        }

        /// <summary>
        /// A layout counts as usable only when both nexus points exist; spawns, bosses and turrets
        /// are not required here.
        /// </summary>
        internal bool IsUsable => TryGet(NexusBlue, out _) && TryGet(NexusRed, out _);

        internal int Count(string kind)
        {
            int n = 0;
            foreach (MarkPoint p in points) if (p.kind == kind) n++;
            return n;
        }

        /// <summary>
        /// With no points this returns positive infinity, so callers must check for an empty list
        /// before using the value.
        /// </summary>
        internal float LowestY()
        {
            float m = float.PositiveInfinity;
            foreach (MarkPoint p in points) m = Mathf.Min(m, p.pos.y);
            return m;
        }

        // ---------------------------------------------------------------- archivo

        internal static string CurrentScene => SceneManager.GetActiveScene().name;

        internal static string FolderPath => Path.Combine(Paths.ConfigPath, "LaneClash", "maps");

        internal static string PathFor(string scene) => Path.Combine(FolderPath, scene + ".json");

        // Los layouts que vienen con el complemento, en la carpeta maps junto al ensamblado.
        internal static string BundledPathFor(string scene)
        {
            // Location can be empty for assemblies loaded from memory; then the path becomes
            // relative to the working directory.
            string dir = Path.GetDirectoryName(typeof(MapLayout).Assembly.Location) ?? "";
            return Path.Combine(dir, "maps", scene + ".json");
        }

        internal static MapLayout Load(string scene)
        {
            try
            {
                string path = PathFor(scene);
                // The config folder wins over the bundled copy, so an edited layout overrides the
                // one shipped with the add-on.
                if (!File.Exists(path)) path = BundledPathFor(scene);
                if (!File.Exists(path)) return null;
                // JsonUtility leaves points null when the field is absent from the file; the next
                // line replaces it with an empty list so callers can iterate.
                MapLayout l = JsonUtility.FromJson<MapLayout>(File.ReadAllText(path));
                if (l != null && l.points == null) l.points = new List<MarkPoint>();
                return l;
            }
            catch (Exception e)
            {
                // Any read or parse error is logged and treated as "no layout", the same as a
                // missing file.
                LaneClashPlugin.Log.LogError($"[mapa] no se pudo leer el diseno de '{scene}': {e.Message}");
                return null;
            }
        }

        internal void Save()
        {
            try
            {
                // Always writes to the config folder, never to the bundled folder, so a save
                // shadows the bundled layout from then on.
                Directory.CreateDirectory(FolderPath);
                File.WriteAllText(PathFor(scene), JsonUtility.ToJson(this, true));
            }
            catch (Exception e) { LaneClashPlugin.Log.LogError($"[mapa] no se pudo guardar el diseno de '{scene}': {e.Message}"); }
        }
    }

    /// <summary>Fotografías del mapa para el panel de edición: cuatro vistas isométricas, una por
    /// cuadrante horizontal, y una en planta. Junto a cada imagen se guarda la matriz mundo → recorte
    /// de su cámara, para que el panel pueda situar cada punto sobre la foto.</summary>
    internal static class MapPhoto
    {
        private const int Width = 2400, Height = 1600;
        private static readonly float[] IsoYaws = { 45f, 135f, 225f, 315f };
        private const float IsoPitch = 35f;

        internal static string JsonPath(string scene) => Path.Combine(MapLayout.FolderPath, scene + ".foto.json");

        /// <summary>Saca las fotos solo si aún no existen; a mano, lc_foto_mapa.</summary>
        internal static void CaptureIfMissing()
        {
            // Checks only the photo index JSON, which is written last; if a capture failed midway,
            // the next call captures again.
            if (!File.Exists(JsonPath(MapLayout.CurrentScene))) Capture();
        }

        /// <summary>Cámara ortográfica encuadrada sobre la caja del navmesh de suelo, de modo que todo el
        /// mapa cabe en cada vista.</summary>
        internal static bool Capture()
        {
            string scene = MapLayout.CurrentScene;
            RoR2.Navigation.NodeGraph g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            // Without a ground node graph there is no box to frame, so nothing is captured.
            if (!g) return false;

            var nodes = new List<RoR2.Navigation.NodeGraph.NodeIndex>();
            g.GetActiveNodesForHullMask(HullMask.Human, nodes);
            Vector3 min = Vector3.one * float.PositiveInfinity, max = Vector3.one * float.NegativeInfinity;
            foreach (RoR2.Navigation.NodeGraph.NodeIndex n in nodes)
                if (g.GetNodePosition(n, out var p)) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            // If no node had a position, min stays infinite and the capture is abandoned.
            if (float.IsInfinity(min.x)) return false;
            min -= new Vector3(15f, 10f, 15f);   // algo de hueco por si hay puntos fuera del navmesh
            max += new Vector3(15f, 25f, 15f);   // cabezas de estatua, banderas y cosas por el estilo
            Vector3 center = (min + max) * .5f;

            GameObject go = null;
            RenderTexture rt = null;
            Texture2D tex = null;
            // ReadPixels reads from the active render texture, so rt is set active for each read
            // and the previous target is put back in finally.
            RenderTexture prev = RenderTexture.active;
            // Shadow distance is a global quality setting; it is raised for the shots and restored
            // in finally.
            float oldShadowDist = QualitySettings.shadowDistance;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var json = new System.Text.StringBuilder();
            // Scene names are added without escaping, so a name with quotes or backslashes would
            // break this JSON.
            json.Append("{\"scene\":\"").Append(scene).Append("\",\"shots\":[");
            try
            {
                Directory.CreateDirectory(MapLayout.FolderPath);
                go = new GameObject("LC_PhotoCam");
                var cam = go.AddComponent<Camera>();
                if (Camera.main) cam.CopyFrom(Camera.main);   // parte de los ajustes de la cámara del juego
                // Disabled so it renders only through the explicit Render calls and never on its
                // own each frame.
                cam.enabled = false;
                cam.orthographic = true;
                cam.allowHDR = false; cam.allowMSAA = false; cam.useOcclusionCulling = false;
                cam.nearClipPlane = 1f; cam.farClipPlane = 8000f;
                cam.aspect = (float)Width / Height;

                rt = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // Raised so shadows reach across the whole map at the camera distance of 3000 used
                // below.
                QualitySettings.shadowDistance = 4000f;

                var shots = new List<KeyValuePair<string, Quaternion>>();
                foreach (float yaw in IsoYaws)
                    shots.Add(new KeyValuePair<string, Quaternion>("iso" + (int)yaw, Quaternion.Euler(IsoPitch, yaw, 0f)));
                shots.Add(new KeyValuePair<string, Quaternion>("planta", Quaternion.Euler(90f, 0f, 0f)));
                bool first = true;
                foreach (var v in shots)
                {
                    Quaternion rot = v.Value;
                    Quaternion toView = Quaternion.Inverse(rot);
                    Vector3 vmin = Vector3.one * float.PositiveInfinity, vmax = Vector3.one * float.NegativeInfinity;
                    // The eight corners of the padded box, rotated into view space, give the
                    // extents the view must cover; bit 0 picks x, bit 1 picks y and bit 2 picks z.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 c = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                        Vector3 r = toView * (c - center);
                        vmin = Vector3.Min(vmin, r); vmax = Vector3.Max(vmax, r);
                    }
                    float rh = (vmax.x - vmin.x) * .5f, rv = (vmax.y - vmin.y) * .5f;
                    Vector3 shift = new Vector3((vmin.x + vmax.x) * .5f, (vmin.y + vmax.y) * .5f, 0f);
                    // Orthographic size is half the height, so a wide box is divided by the aspect
                    // ratio. Example: rh 300 and rv 100 at aspect 1.5 give max(100, 200) × 1.04 =
                    // 208.
                    cam.orthographicSize = Mathf.Max(rv, rh / cam.aspect) * 1.04f;   // 4 % de margen
                    cam.transform.rotation = rot;
                    // The camera is pushed 3000 back along its view axis, which stays inside the
                    // 8000 far plane while keeping the whole box in front of the near plane.
                    cam.transform.position = center + rot * (shift + new Vector3(0f, 0f, -3000f));

                    cam.Render();
                    RenderTexture.active = rt;
                    tex = new Texture2D(Width, Height, TextureFormat.RGB24, false);
                    tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0);
                    tex.Apply();
                    RenderTexture.active = prev;
                    string file = scene + ".foto_" + v.Key + ".jpg";
                    File.WriteAllBytes(Path.Combine(MapLayout.FolderPath, file), tex.EncodeToJPG(88));
                    UnityEngine.Object.Destroy(tex);

                    // matriz mundo → recorte de esta vista, fila por fila
                    Matrix4x4 m = cam.projectionMatrix * cam.worldToCameraMatrix;
                    if (!first) json.Append(',');
                    first = false;
                    json.Append("{\"name\":\"").Append(v.Key).Append("\",\"file\":\"").Append(file).Append("\",")
                        .Append("\"w\":").Append(Width).Append(",\"h\":").Append(Height).Append(",\"m\":[");
                    for (int row = 0; row < 4; row++)
                        for (int col = 0; col < 4; col++)
                        {
                            // A comma goes before every element except [0,0], giving 16 values in
                            // row-major order.
                            if (row + col > 0) json.Append(',');
                            // "R" with the invariant culture writes a round-trippable value with a
                            // dot decimal separator, whatever the machine locale.
                            json.Append(m[row, col].ToString("R", inv));
                        }
                    json.Append("]}");
                }
                json.Append("]}");
                File.WriteAllText(JsonPath(scene), json.ToString());
                LaneClashPlugin.Log.LogInfo($"[mapa] fotos de '{scene}' guardadas ({shots.Count}) para el panel.");
                return true;
            }
            catch (Exception e)
            {
                LaneClashPlugin.Log.LogError($"[mapa] no se pudieron sacar las fotos del mapa: {e}");
                return false;
            }
            finally
            {
                QualitySettings.shadowDistance = oldShadowDist;
                // The render target is put back and the texture, render texture and camera object
                // are freed even when a shot throws, so failed captures leave nothing behind.
                RenderTexture.active = prev;
                if (tex) UnityEngine.Object.Destroy(tex);
                if (rt) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (go) UnityEngine.Object.Destroy(go);
            }
        }

        [ConCommand(commandName = "lc_foto_mapa", flags = ConVarFlags.None, helpText = "Saca de nuevo las fotos del mapa para el panel de edicion.")]
        private static void CCPhoto(ConCommandArgs args)
        {
            Debug.Log(Capture() ? "Fotos del mapa guardadas." : "No se pudieron sacar las fotos (mira el registro).");
        }
    }
}
