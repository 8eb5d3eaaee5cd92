using System.Collections.Generic;
using LaneClash.Teams;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace LaneClash.Match
{
    /// <summary>
    /// POSICIONES Y RUTAS DEL MAPA.
    ///
    /// Hay tres formas de conseguirlas, por este orden:
    ///   1. El diseño manual que cada mapa tenga (MapLayout). Es la buena: tú marcas
    ///      dónde va cada cosa con lc_marcar.
    ///   2. Las anclas con nombre que un mapa traiga de serie.
    ///   3. Un diseño de prueba calculado, para que sea jugable antes de que nadie
    ///      marque nada.
    ///
    /// La ruta va SOBRE la malla caminable del mapa (grafo de suelo). Si se lanzan los
    /// minions por segmentos rectos se quedan atascados en esquinas y paredes y la
    /// partida se calla.
    /// </summary>
    internal static class MapAnchors
    {
        /// <summary>
        /// Rescan tries these sources in this order and keeps the first that applies: a usable
        /// saved layout, then named scene objects, then a computed test layout.
        /// </summary>
        private enum Source { Layout, SceneObjects, Test }
        private static Source _source = Source.Test;

        /// <summary>Número de carriles que ha encontrado en este mapa.</summary>
        internal static int LaneCount { get; private set; } = 1;
        /// <summary>Altura por debajo de la cual un jugador ya no está en el mapa.</summary>
        internal static float KillY { get; private set; } = float.NegativeInfinity;
        /// <summary>¿Estamos usando el diseño de prueba? (para no andar repitiéndolo).</summary>
        internal static bool UsingTestLayout { get => _source == Source.Test; }

        private const float TestBaseDistance = 100f;
        private const float KillMarginBelow = 60f;

        private static MapLayout _layout;
        private static UnityEngine.Vector3 _blueBase, _redBase;
        private static string _scannedScene;

        /// <summary>
        /// Rescans only when the scene name changes, so edits to a layout in the same scene need an
        /// explicit Rescan.
        /// </summary>
        internal static void EnsureScanned()
        {
            if (_scannedScene != MapLayout.CurrentScene) Rescan();
        }

        internal static void Rescan()
        {
            _scannedScene = MapLayout.CurrentScene;

            // Dejar su forma caminable en la carpeta: con ella el panel marca sólo
            // sobre lo que se anda.
            MapExport.WriteIfMissing();
            // Cached paths belong to the previous layout and ground graph, so they are dropped
            // before anything is recomputed.
            DensePaths.Clear();
            DenseJumps.Clear();

            _layout = MapLayout.Load(MapLayout.CurrentScene);
            // A layout that exists but is not usable falls through to scene objects or the test
            // layout.
            if (_layout != null && _layout.IsUsable)
            {
                _source = Source.Layout;
                _layout.TryGet(MapLayout.NexusBlue, out _blueBase);
                _layout.TryGet(MapLayout.NexusRed, out _redBase);

                // LaneCount is the highest marked lane index plus one, so lanes 0 and 2 give three
                // lanes with lane 1 empty. With no lane points it is 1.
                int maxLane = 0;
                foreach (var p in _layout.points)
                    if (p.kind == MapLayout.LanePoint) maxLane = Mathf.Max(maxLane, p.lane);
                LaneCount = maxLane + 1;
                // For example, a lowest marked point at y = 10 gives KillY = 10 - 60 = -50.
                KillY = _layout.LowestY() - KillMarginBelow;

                LaneClashPlugin.Log.LogInfo(
                    $"[mapa] usando el diseno marcado de '{_layout.scene}': {_layout.points.Count} puntos, {LaneCount} carril(es).");
                return;
            }
            var blueGo = GameObject.Find("LC_BlueNexus");
            if (blueGo != null)
            {
                _source = Source.SceneObjects;
                _blueBase = blueGo.transform.position;
                var redGo = GameObject.Find("LC_RedNexus");
                // Without a red nexus object, both bases sit at the same position.
                _redBase = redGo ? redGo.transform.position : _blueBase;
                LaneCount = 0;
                while (GameObject.Find($"LC_Lane{LaneCount}_0") != null) LaneCount++;
                if (LaneCount == 0) LaneCount = 1;
                KillY = Mathf.Min(_blueBase.y, _redBase.y) - KillMarginBelow;
                return;
            }

            _source = Source.Test;
            LaneCount = 1;
            _blueBase = SnapToGround(SpawnPointPosition());
            // The red base is the ground node whose horizontal distance from blue is closest to
            // 100 m, in any direction.
            _redBase = FindGroundPointAround(_blueBase, TestBaseDistance);
            // The test layout leaves a wider margin below the bases (120 m) than the other sources
            // (60 m).
            KillY = Mathf.Min(_blueBase.y, _redBase.y) - 120f;

            LaneClashPlugin.Log.LogWarning(
                $"[mapa] '{MapLayout.CurrentScene}' no tiene diseno: layout de PRUEBA. " +
                $"Base azul {_blueBase}, base roja {_redBase} " +
                $"(distancia {Vector3.Distance(_blueBase, _redBase):0} m). Usa lc_marcar para disenarlo.");
        }

        internal static Vector3 SpawnPos(LaneTeam t)
        {
            if (_source == Source.Layout)
                return _layout.TryGet(t == LaneTeam.Red ? MapLayout.SpawnRed : MapLayout.SpawnBlue, out var p)
                    ? p : TowardEnemy(t, 8f, false);
            // With 0 m forward, the fallback is the base position snapped to the nearest ground
            // node.
            return Get(t, "Spawn", 0f);
        }

        internal static Vector3 NexusPos(LaneTeam t)
        {
            if (_source == Source.Layout) return BasePos(t);
            return Get(t, "Nexus", 8f);
        }

        /// <summary>Punto donde salen los jefes.</summary>
        internal static Vector3 BossPos(LaneTeam t)
        {
            if (_source == Source.Layout)
                return _layout.TryGet(t == LaneTeam.Red ? MapLayout.BossRed : MapLayout.BossBlue, out var p) ? p : BasePos(t);
            return Get(t, "Boss", 18f);
        }

        /// <summary>Objetos de decoración que el diseño tenga para este mapa.</summary>
        internal static List<MarkPoint> Decor()
        {
            var r = new List<MarkPoint>();
            // Only a saved layout can carry decoration, so other sources always yield an empty
            // list.
            if (_source != Source.Layout) return r;
            foreach (var p in _layout.points)
                if (p.kind != null && p.kind.StartsWith("deco_")) r.Add(p);
            return r;
        }

        /// <summary>Torretas del lado de `t`.</summary>
        internal static List<(int lane, Vector3 pos)> TurretPositions(LaneTeam t)
        {
            var r = new List<(int, Vector3)>();
            if (_source == Source.Layout)
            {
                string kind = t == LaneTeam.Red ? MapLayout.TurretRed : MapLayout.TurretBlue;
                foreach (var p in _layout.points)
                    if (p.kind == kind) r.Add((p.lane, p.pos));
                return r;
            }
            if (_source == Source.SceneObjects)
            {
                string side = t == LaneTeam.Blue ? "Blue" : "Red";
                for (int lane = 0; lane < LaneCount; lane++)
                    for (int i = 0; i < 4; i++)
                    {
                        var go = GameObject.Find($"LC_{side}Turret_{lane}_{i}");
                        if (go == null) break;
                        r.Add((lane, go.transform.position));
                    }
                return r;
            }
            var b = BasePos(t);
            var e = BasePos(TeamAssignment.Other(t));
            // Test turrets sit at 22% and 38% of the way to the enemy base, e.g. 22 m and 38 m
            // when the bases are 100 m apart.
            r.Add((0, SnapToGround(Vector3.Lerp(b, e, 0.22f))));
            r.Add((0, SnapToGround(Vector3.Lerp(b, e, 0.38f))));
            return r;
        }

        /// <summary>Para cada punto de la ruta de un carril, si el tramo que llega a
        /// él hay que saltarlo.</summary>
        internal static List<bool> LaneJumps(LaneTeam from, int lane)
        {
            // Called only to build and cache the path, which fills DenseJumps for this key as a
            // side effect.
            LanePath(from, lane);
            // Entry i says whether the step into point i of LanePath is a jump, so the two lists
            // share indices.
            return DenseJumps.TryGetValue((from, lane), out var j) ? j : new List<bool>();
        }

        internal static List<Vector3> LanePath(LaneTeam from, int lane)
        {
            // The cache holds the same list instance, so a caller that changes the returned list
            // changes the cached path until the next Rescan.
            if (DensePaths.TryGetValue((from, lane), out var cached)) return cached;

            var raw = RawLanePath(from, lane);
            var jumps = new List<bool>();
            List<Vector3> dense;
            // If graph routing throws, the marked points are used as straight segments with no
            // jumps.
            try { dense = Densify(raw, jumps); }
            catch (System.Exception ex)
            {
                LaneClashPlugin.Log.LogWarning(
                    $"[mapa] no se pudo calcular la ruta del carril {lane}: {ex.Message}");
                dense = raw;
                jumps.Clear();
            }
            while (jumps.Count < dense.Count) jumps.Add(false);

            // La ruta empieza en la propia puerta del nexo de salida: los puntos que
            // marca el diseño están algo más lejos y había minions que daban media
            // vuelta allí. Se recorta lo que queda dentro del aro del nexo.
            Vector3 fromBase = BasePos(from);
            int start = 0;
            while (start < dense.Count - 2 && FlatDist(dense[start], fromBase) < 14f) start++;
            if (start > 0)
            {
                dense = dense.GetRange(start, dense.Count - start);
                // Jump flags are trimmed by the same amount so they stay aligned with the path.
                jumps = jumps.GetRange(start, jumps.Count - start);
            }

            DensePaths[(from, lane)] = dense;
            DenseJumps[(from, lane)] = jumps;
            // Logged for blue only, so each lane is reported once and not twice.
            if (from == LaneTeam.Blue)
                LaneClashPlugin.Log.LogInfo(
                    $"[mapa] carril {lane}: {raw.Count} puntos marcados -> {dense.Count} puntos de ruta.");
            return dense;
        }

        private static readonly Dictionary<(LaneTeam, int), List<Vector3>> DensePaths
            = new Dictionary<(LaneTeam, int), List<Vector3>>();
        private static readonly Dictionary<(LaneTeam, int), List<bool>> DenseJumps
            = new Dictionary<(LaneTeam, int), List<bool>>();

        /// <summary>
        /// Horizontal distance only; height differences are ignored.
        /// </summary>
        private static float FlatDist(Vector3 a, Vector3 b)
        {
            a.y = 0; b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>Parte la ruta marcada en puntos por los que de verdad se puede
        /// andar, siguiendo el mapa.
        ///
        ///    La ruta marcada es un trazo aproximado y va en línea recta de punto a
        ///    punto. Sobre una malla caminable hay rincones, rocas y salientes por los
        ///    que esa línea no pasa, y los minions se quedaban enganchados en las
        ///    paredes.
        ///
        ///    Aquí entre cada dos puntos de la ruta se intercala el camino por el que
        ///    el juego recorre el suelo entre ellos, usando el grafo de suelo del
        ///    propio mapa.</summary>
        private static List<Vector3> Densify(List<Vector3> raw, List<bool> jumps)
        {
            // Jumps is rebuilt to match the returned path one to one. On the early return it stays
            // empty.
            jumps.Clear();
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph || raw.Count < 2) return raw;

            int count = graph.GetNodeCount();
            var nodePos = new Vector3[count];
            var usable = new bool[count];
            // Nodes whose position cannot be read are marked unusable and GraphPath never routes
            // through them.
            for (int i = 0; i < count; i++)
                usable[i] = graph.GetNodePosition(new NodeGraph.NodeIndex(i), out nodePos[i]);

            var path = new List<Vector3> { raw[0] };
            jumps.Add(false);
            for (int i = 0; i < raw.Count - 1; i++)
            {
                var tramoJumps = new List<bool>();
                var tramo = GraphPath(graph, nodePos, usable, raw[i], raw[i + 1], tramoJumps);
                // With no graph route, this leg stays a straight line between the two marks.
                if (tramo != null)
                {
                    // Entre los dos puntos marcados se intercalan los del mapa.
                    path.AddRange(tramo);
                    jumps.AddRange(tramoJumps);
                }
                path.Add(raw[i + 1]);
                // The marked points themselves are never flagged as jumps.
                jumps.Add(false);
            }
            return path;
        }

        /// <summary>Si el juego marca el enlace entre estos dos nodos como "requiere
        /// salto". Es a ese enlace al que miran los minions: si no lo lleva, no saltan
        /// aunque estén marcados como tramo de salto.
        ///    El método es interno de NodeGraph; se busca una sola vez y se reutiliza.</summary>
        private static bool NeedsJump(NodeGraph graph, NodeGraph.LinkIndex link)
        {
            // The reflection lookup runs once. A missing method is also remembered, so the warning
            // is logged only once.
            if (!_needsJumpLooked)
            {
                _needsJumpLooked = true;
                _needsJump = typeof(NodeGraph).GetMethod("GetLinkNeedsJump",
                    new System.Type[] { typeof(NodeGraph.LinkIndex), typeof(HullMask) });
                if (_needsJump == null)
                    LaneClashPlugin.Log.LogWarning("[mapa] el juego no informa de enlaces de salto; los minions saltan solo por altura.");
            }
            return _needsJump != null
                && (bool)_needsJump.Invoke(graph, new object[] { link, HullMask.Human });
        }
        private static System.Reflection.MethodInfo _needsJump;
        private static bool _needsJumpLooked;

        /// <summary>Camino más corto por el grafo de suelo entre dos posiciones,
        /// sin los dos puntos extremos (ya están en la ruta). Lista vacía si ya
        /// están junto al mismo nodo, y null si no hay camino.</summary>
        private static List<Vector3> GraphPath(NodeGraph graph, Vector3[] pos, bool[] ok,
            Vector3 a, Vector3 b, List<bool> jumps)
        {
            // No distance limit, so a mark far from the walkable mesh still snaps to some node.
            var na = graph.FindClosestNode(a, HullClassification.Human, float.PositiveInfinity);
            var nb = graph.FindClosestNode(b, HullClassification.Human, float.PositiveInfinity);
            if (na == NodeGraph.NodeIndex.invalid || nb == NodeGraph.NodeIndex.invalid) return null;

            int start = na.nodeIndex, goal = nb.nodeIndex, n = pos.Length;
            // Both marks resolve to the same node, so there are no intermediate points but this is
            // not a failure.
            if (start == goal) return new List<Vector3>();

            var dist = new float[n];
            var prev = new int[n];
            var via = new NodeGraph.LinkIndex[n];
            var done = new bool[n];
            for (int i = 0; i < n; i++) { dist[i] = float.PositiveInfinity; prev[i] = -1; }
            dist[start] = 0f;

            // A* with straight-line distance as the heuristic. The node index in the tuple keeps
            // entries with equal cost from being merged by the SortedSet.
            var open = new SortedSet<(float d, int node)>
                { (Vector3.Distance(pos[start], pos[goal]), start) };
            var links = new List<NodeGraph.LinkIndex>();
            int guard = 0;

            // Caps the search at 200000 pops so a huge or disconnected graph cannot stall the
            // scan.
            while (open.Count > 0 && guard++ < 200000)
            {
                var (_, node) = open.Min; open.Remove(open.Min);
                // Superseded entries are not removed when a shorter cost is found. They are
                // skipped here when popped.
                if (done[node]) continue;
                done[node] = true; // a partir de aquí ya no hay camino mejor hasta él
                if (node == goal) break;

                links.Clear();
                graph.GetActiveNodeLinks(new NodeGraph.NodeIndex(node), links);
                foreach (var link in links)
                {
                    if (!graph.IsLinkSuitableForHull(link, HullClassification.Human)) continue;
                    int to = graph.GetLinkEndNode(link).nodeIndex;
                    // Skips link ends outside the position table, nodes with no readable position
                    // and nodes already settled.
                    if (to < 0 || to >= n || !ok[to] || done[to]) continue;

                    float d = dist[node] + Vector3.Distance(pos[node], pos[to]);
                    if (d >= dist[to]) continue;
                    dist[to] = d; prev[to] = node; via[to] = link;
                    open.Add((d + Vector3.Distance(pos[to], pos[goal]), to));
                }
            }

            // The goal was never reached from the start node.
            if (prev[goal] < 0) return null;

            var result = new List<Vector3>();
            // Walks back from the goal's predecessor and stops before the start, so neither
            // endpoint is included. via[i] is the link that entered node i.
            for (int i = prev[goal]; i >= 0 && i != start; i = prev[i])
            {
                result.Add(pos[i]);
                bool saltar = false;
                // Any reflection failure counts as no jump and does not abort the path.
                try { saltar = NeedsJump(graph, via[i]); } catch { }
                jumps.Add(saltar);
            }
            // The walk ran goal to start, so both lists are reversed together to run from a to b.
            result.Reverse();
            jumps.Reverse();
            return result;
        }

        private static List<Vector3> RawLanePath(LaneTeam from, int lane)
        {
            var raw = new List<Vector3>();
            var to = TeamAssignment.Other(from);

            if (_source == Source.Layout)
            {
                foreach (var p in _layout.points)
                    if (p.kind == MapLayout.LanePoint && p.lane == lane) raw.Add(p.pos);

                // Lane points keep their marking order. If the first is farther from blue than the
                // last, they were marked from the red side and are flipped to run blue to red
                // first.
                bool markedFromRed = raw.Count >= 2
                    && FlatDist(raw[0], _blueBase) > FlatDist(raw[raw.Count - 1], _blueBase);
                if (markedFromRed) raw.Reverse();
                if (from == LaneTeam.Red) raw.Reverse();

                // The route starts 6 m from the own base toward the enemy and ends exactly on the
                // enemy base.
                raw.Insert(0, TowardEnemy(from, 6f, false));
                raw.Add(BasePos(to));
                return raw;
            }

            if (_source == Source.SceneObjects)
            {
                // Scene lane points must be numbered consecutively from 0. The first gap ends the
                // lane.
                for (int i = 0; ; i++)
                {
                    var go = GameObject.Find($"LC_Lane{lane}_{i}");
                    if (go == null) break;
                    raw.Add(go.transform.position);
                }
                if (from == LaneTeam.Red) raw.Reverse();
                return raw;
            }

            // The test lane has just two points: 4 m past the own spawn toward the enemy, then the
            // enemy base.
            raw.Add(SpawnPos(from) + (BasePos(to) - BasePos(from)).normalized * 4f);
            raw.Add(BasePos(to));
            return raw;
        }

        internal static Vector3 BasePos(LaneTeam t) => t == LaneTeam.Blue ? _blueBase : _redBase;

        private static Vector3 TowardEnemy(LaneTeam t, float meters, bool snap)
        {
            var start = BasePos(t);
            var dir = BasePos(TeamAssignment.Other(t)) - start;
            dir.y = 0;
            // Bases less than 0.1 m apart horizontally have no usable direction, so world forward
            // is used.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            var p = start + dir * meters;
            return snap ? SnapToGround(p) : p;
        }

        private static Vector3 Get(LaneTeam t, string what, float forwardMeters)
        {
            string side = t == LaneTeam.Blue ? "Blue" : "Red";
            var go = GameObject.Find("LC_" + side + what);
            if (go != null) return go.transform.position;
            return TowardEnemy(t, forwardMeters, true);
        }

        private static Vector3 SpawnPointPosition()
        {
            // Without spawn points the test layout is built around the world origin.
            return SpawnPoint.readOnlyInstancesList.Count > 0
                ? SpawnPoint.readOnlyInstancesList[0].transform.position
                : Vector3.zero;
        }

        internal static Vector3 SnapToGround(Vector3 p)
        {
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) return p;
            var node = graph.FindClosestNode(p, HullClassification.Human, float.PositiveInfinity);
            if (node == NodeGraph.NodeIndex.invalid) return p;
            // Returns the input unchanged when there is no graph, no node or no readable position.
            return graph.GetNodePosition(node, out var nodePos) ? nodePos : p;
        }

        private static Vector3 FindGroundPointAround(Vector3 origin, float meters)
        {
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            // Without a graph the point is simply placed along +x.
            if (!graph) return origin + Vector3.right * meters;

            var list = new List<NodeGraph.NodeIndex>();
            graph.GetActiveNodesForHullMask(HullMask.Human, list);

            Vector3 best = origin + Vector3.right * meters;
            float bestErr = float.MaxValue;
            foreach (var idx in list)
            {
                if (!graph.GetNodePosition(idx, out var pos)) continue;
                var d = pos - origin; d.y = 0;
                float err = Mathf.Abs(d.magnitude - meters);
                if (err < bestErr) { bestErr = err; best = pos; }
            }
            return best;
        }
    }
}
