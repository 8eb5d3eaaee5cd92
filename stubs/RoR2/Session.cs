// Stand-in for the game's session: game modes, the lobby, network users, the run (start scene from
// the private cvRunSceneOverride, stopwatch, difficulty-scaled costs, game over), the stage and its
// spawns, the vanilla directors and interactables, the ground node graph, chat, language and the
// console that runs [ConCommand] methods found in loaded assemblies.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using RoR2.ConVar;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Imitates the game's session flow: the lobby starts a run, the run makes masters for the
    /// network users and loads its first stage, the stage respawns the player masters at random
    /// spawn points, and the scene and combat directors spawn through DirectorCore. Each of those
    /// steps goes through its On.RoR2 Call method, so plugin hooks can change it. Most singletons
    /// and instance lists are filled in Awake and emptied in OnDestroy.
    /// </summary>
    public static class RoR2Application
    {
        public static event Action onFixedUpdate;
        internal static void FixedTick() => onFixedUpdate?.Invoke();
    }

    public static class Language
    {
        private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        internal static void Set(string token, string value) => Strings[token] = value;
        public static string GetString(string token) => token != null && Strings.TryGetValue(token, out string s) ? s : token;
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;
            public override string ConstructChatString() => string.Format(Language.GetString(baseToken), paramTokens ?? new string[0]);
        }

        private static readonly List<string> Log = new List<string>();
        public static ReadOnlyCollection<string> readOnlyLog => Log.AsReadOnly();

        /// <summary>
        /// Only logs and prints the text, where the game's broadcast sends the message to every
        /// client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            string text = message.ConstructChatString();
            Log.Add(text);
            Output.Print("Chat", text);
        }
    }

    [Flags] public enum ConVarFlags { None = 0, ExecuteOnServer = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;
        public CharacterMaster senderMaster => sender ? sender.master : null;
        public CharacterBody senderBody => senderMaster ? senderMaster.GetBody() : null;
        public int Count => userArgs.Count;
        public string GetArgString(int index) => userArgs[index];
    }

    /// <summary>The game console: runs [ConCommand] methods of every loaded assembly.</summary>
    public class Console
    {
        public static Console instance { get; } = new Console();
        private Dictionary<string, MethodInfo> _commands;
        private int _scannedAssemblies;

        private Dictionary<string, MethodInfo> Commands()
        {
            Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
            if (_commands != null && _scannedAssemblies == all.Length) return _commands;
            _scannedAssemblies = all.Length;
            _commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            string game = typeof(ConCommandAttribute).Assembly.GetName().Name;
            // Only the game and the assemblies built against it can hold its commands.
            foreach (Assembly a in all.Where(x => x.GetName().Name == game || x.GetReferencedAssemblies().Any(r => r.Name == game)))
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<ConCommandAttribute>() is ConCommandAttribute cc) _commands[cc.commandName] = m;
            }
            return _commands;
        }

        /// <summary>
        /// Splits on spaces alone and looks up only [ConCommand] methods, ignoring their flags.
        /// Quoting, several commands in one line and setting a console variable such as
        /// run_scene_override by name all work in the game's console but not here.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            List<string> words = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;
            if (!Commands().TryGetValue(words[0], out MethodInfo method))
            {
                Output.Print("consola", $"Comando desconocido: \"{words[0]}\"");
                return;
            }
            var args = new ConCommandArgs { sender = sender, commandName = words[0], userArgs = words.Skip(1).ToList() };
            try { method.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { Output.Print("consola", $"Error en \"{cmd}\": {e.InnerException}"); }
        }
    }

    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> Instances = new List<NetworkUser>();
        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => Instances.AsReadOnly();
        public static event Action<NetworkUser> onPostNetworkUserStart;
        public static event Action<NetworkUser> onNetworkUserLost;

        public string userName = "";
        public CharacterMaster master;

        private void Awake() => Instances.Add(this);
        private void Start() => onPostNetworkUserStart?.Invoke(this);
        private void OnDestroy()
        {
            Instances.Remove(this);
            onNetworkUserLost?.Invoke(this);
        }
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        internal static LocalUser First;
        public static LocalUser GetFirstLocalUser() => First;
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> Instances = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => Instances.AsReadOnly();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void Awake() => Instances.Add(this);
        private void OnDestroy() => Instances.Remove(this);
    }

    public enum GameModeIndex { Invalid = -1 }

    public static class GameModeCatalog
    {
        public static event Action<List<GameObject>> getAdditionalEntries;
        private static GameObject[] _prefabs = new GameObject[0];

        internal static void SetGameModes(IEnumerable<GameObject> vanilla)
        {
            var list = vanilla.ToList();
            getAdditionalEntries?.Invoke(list);
            _prefabs = list.ToArray();
        }

        public static GameModeIndex FindGameModeIndex(string name) => (GameModeIndex)Array.FindIndex(_prefabs, p => p.name == name);
        public static string GetGameModeName(GameModeIndex i) => i >= 0 && (int)i < _prefabs.Length ? _prefabs[(int)i].name : "";
        public static Run GetGameModePrefabComponent(GameModeIndex i) =>
            i >= 0 && (int)i < _prefabs.Length ? _prefabs[(int)i].GetComponent<Run>() : null;
    }

    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        public GameModeIndex gameModeIndex;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>The lobby ends and the run of the chosen mode begins.</summary>
        public void StartRun()
        {
            GameObject run = Instantiate(GameModeCatalog.GetGameModePrefabComponent(gameModeIndex).gameObject);
            DontDestroyOnLoad(run);
            Destroy(gameObject);
        }
    }

    public class SceneDef : Object
    {
        public string cachedName => name;
    }

    public static class SceneCatalog
    {
        private static readonly List<SceneDef> Defs = new List<SceneDef>();
        internal static void Add(string name) => Defs.Add(new SceneDef { name = name });
        public static SceneDef FindSceneDef(string name) => Defs.FirstOrDefault(d => d.name == name);
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        /// <summary>The first scene of the next run; empty lets the game choose.</summary>
        private static readonly StringConVar cvRunSceneOverride = new StringConVar("run_scene_override", ConVarFlags.None, "", "Escena inicial del siguiente run.");
        internal const string DefaultScene = "golemplains";

        public string nameToken = "";
        public bool userPickable = true;
        private float _stopwatch;
        private bool _gameOver;
        internal readonly List<GameObject> playerMasters = new List<GameObject>();

        private void Awake() => instance = this;
        private void Start() => On.RoR2.Run.CallStart(this, StartImpl);

        private static void StartImpl(Run self)
        {
            string scene = cvRunSceneOverride.GetString();
            if (string.IsNullOrEmpty(scene)) scene = DefaultScene;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) Game.CreatePlayerMaster(user);
            onRunStartGlobal?.Invoke(self);
            Game.LoadStage(scene);
        }

        private void FixedUpdate() { if (Stage.instance && !_gameOver) _stopwatch += Time.fixedDeltaTime; }
        private void OnDestroy()
        {
            foreach (GameObject m in playerMasters) Destroy(m);
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        public float GetRunStopwatch() => _stopwatch;
        /// <summary>Grows with run time: +10% of the base difficulty each minute.</summary>
        public float difficultyCoefficient => 1f + 0.1f * (_stopwatch / 60f);
        /// <summary>
        /// Unlike the game's, the coefficient ignores player count, difficulty and stages cleared;
        /// at 600 s it is 2, so a base cost of 25 gives (int)(25 × 2^1.25 ≈ 59.46) = 59.
        /// </summary>
        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Math.Pow(difficultyCoefficient, 1.25));

        public void BeginGameOver(GameEndingDef gameEndingDef) => On.RoR2.Run.CallBeginGameOver(this, gameEndingDef, BeginGameOverImpl);

        private static void BeginGameOverImpl(Run self, GameEndingDef ending)
        {
            if (self._gameOver) return;
            self._gameOver = true;
            Output.Print("partida", $"Fin de la partida ({(ending ? ending.cachedName : "sin final")}) a los {self._stopwatch:0} s.");
            // Destroys the run at once, where the game keeps it while the game-over report is
            // shown.
            Destroy(self.gameObject);
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        private void Start()
        {
            onServerStageBegin?.Invoke(this);
            foreach (PlayerCharacterMasterController pc in PlayerCharacterMasterController.instances.ToList())
                if (pc.master) RespawnCharacter(pc.master);
        }

        public void RespawnCharacter(CharacterMaster characterMaster) =>
            On.RoR2.Stage.CallRespawnCharacter(this, characterMaster, RespawnCharacterImpl);

        private static void RespawnCharacterImpl(Stage self, CharacterMaster master)
        {
            Transform t = self.GetPlayerSpawnTransform();
            master.Respawn(t ? t.position : Vector3.zero, t ? t.rotation : Quaternion.identity);
        }

        public Transform GetPlayerSpawnTransform() => On.RoR2.Stage.CallGetPlayerSpawnTransform(this, GetPlayerSpawnTransformImpl);

        private static Transform GetPlayerSpawnTransformImpl(Stage self)
        {
            ReadOnlyCollection<SpawnPoint> points = SpawnPoint.readOnlyInstancesList;
            return points.Count > 0 ? points[UnityEngine.Random.Range(0, points.Count)].transform : null;
        }
    }

    public class SpawnPoint : MonoBehaviour
    {
        private static readonly List<SpawnPoint> Instances = new List<SpawnPoint>();
        public static ReadOnlyCollection<SpawnPoint> readOnlyInstancesList => Instances.AsReadOnly();
        private void Awake() => Instances.Add(this);
        private void OnDestroy() => Instances.Remove(this);
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public Navigation.NodeGraph groundNodes;
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class DirectorSpawnRequest
    {
        public GameObject prefab;
        public Vector3 position;
        public TeamIndex? teamIndexOverride;
        /// <summary>
        /// Takes a prefab and a position, where the game's request takes a spawn card, a placement
        /// rule and a random generator.
        /// </summary>
        public DirectorSpawnRequest(GameObject prefab, Vector3 position) { this.prefab = prefab; this.position = position; }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private void Awake() => instance = this;

        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) =>
            On.RoR2.DirectorCore.CallTrySpawnObject(this, directorSpawnRequest, TrySpawnObjectImpl);

        /// <summary>
        /// Always instantiates at the exact position and returns the object, where the game's
        /// places it by the placement rule and returns null when that fails.
        /// </summary>
        private static GameObject TrySpawnObjectImpl(DirectorCore self, DirectorSpawnRequest request)
        {
            GameObject go = Instantiate(request.prefab, request.position, Quaternion.identity);
            CharacterMaster master = go.GetComponent<CharacterMaster>();
            if (master)
            {
                master.teamIndex = request.teamIndexOverride ?? TeamIndex.Monster;
                master.SpawnBody(request.position, Quaternion.identity);
            }
            return go;
        }
    }

    /// <summary>Places the stage's chests, barrels and first monsters when the scene starts.</summary>
    public class SceneDirector : MonoBehaviour
    {
        private void Start() { if (NetworkServer.active) PopulateScene(); }

        public void PopulateScene() => On.RoR2.SceneDirector.CallPopulateScene(this, PopulateSceneImpl);

        /// <summary>
        /// Spawns a fixed set, two chests, a barrel and a Lemurian on random ground nodes, where
        /// the game's director buys weighted cards with credits.
        /// </summary>
        private static void PopulateSceneImpl(SceneDirector self)
        {
            Navigation.NodeGraph g = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!g || !DirectorCore.instance) return;
            for (int i = 0; i < 4; i++)
            {
                g.GetNodePosition(new Navigation.NodeGraph.NodeIndex(UnityEngine.Random.Range(0, g.GetNodeCount())), out Vector3 p);
                GameObject prefab = i < 2 ? Content.Interactable("Chest1", typeof(PurchaseInteraction))
                    : i < 3 ? Content.Interactable("Barrel1", typeof(BarrelInteraction)) : Content.Master("LemurianMaster");
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(prefab, p));
            }
        }
    }

    /// <summary>Sends a monster every 20 s while enabled.</summary>
    public class CombatDirector : MonoBehaviour
    {
        private float _timer = 20f;

        /// <summary>
        /// Spends no credits and always picks a Lemurian, where the game's combat director buys
        /// monsters with credits that grow over time.
        /// </summary>
        private void FixedUpdate()
        {
            _timer -= Time.fixedDeltaTime;
            if (_timer > 0f || !DirectorCore.instance || !SceneInfo.instance) return;
            _timer = 20f;
            Navigation.NodeGraph g = SceneInfo.instance.groundNodes;
            g.GetNodePosition(new Navigation.NodeGraph.NodeIndex(UnityEngine.Random.Range(0, g.GetNodeCount())), out Vector3 p);
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(Content.Master("LemurianMaster"), p));
        }
    }

    public class TeleporterInteraction : MonoBehaviour { }
    public class PurchaseInteraction : MonoBehaviour { }
    public class BarrelInteraction : MonoBehaviour { }

    [Flags] public enum HullMask { None = 0, Human = 1, Golem = 2, BeastHull = 4 }
    public enum HullClassification { Human, Golem, BeastHull }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue, helpText;
        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name; this.flags = flags; this.defaultValue = defaultValue; this.helpText = helpText;
        }
        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public class StringConVar : BaseConVar
    {
        public string value { get; protected set; }
        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { value = defaultValue; }
        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
    }
}

namespace RoR2.Navigation
{
    /// <summary>The walkable ground of a scene: nodes, and one-way links between them.</summary>
    public class NodeGraph : Object
    {
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && n.nodeIndex == nodeIndex;
            public override int GetHashCode() => nodeIndex;
        }

        public struct LinkIndex
        {
            public int linkIndex;
        }

        public struct Link
        {
            public NodeIndex nodeIndexA, nodeIndexB;
            public HullMask hullMask;
            public bool jumpNeeded;
        }

        public Vector3[] nodes = new Vector3[0];
        public Link[] links = new Link[0];

        public int GetNodeCount() => nodes.Length;

        public bool GetNodePosition(NodeIndex i, out Vector3 position)
        {
            bool ok = i.nodeIndex >= 0 && i.nodeIndex < nodes.Length;
            position = ok ? nodes[i.nodeIndex] : Vector3.zero;
            return ok;
        }

        /// <summary>
        /// Ignores the hull, unlike the game's, which only finds nodes open to it.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hull, float maxDistance)
        {
            int best = -1;
            float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                float d = (nodes[i] - position).sqrMagnitude;
                if (d <= bestSqr) { bestSqr = d; best = i; }
            }
            return new NodeIndex(best);
        }

        /// <summary>
        /// Adds every node whatever the mask, where the game's adds only nodes open to that hull.
        /// </summary>
        public void GetActiveNodesForHullMask(HullMask mask, List<NodeIndex> dest)
        {
            for (int i = 0; i < nodes.Length; i++) dest.Add(new NodeIndex(i));
        }

        public void GetActiveNodeLinks(NodeIndex node, List<LinkIndex> dest)
        {
            for (int i = 0; i < links.Length; i++)
                if (links[i].nodeIndexA == node) dest.Add(new LinkIndex { linkIndex = i });
        }

        public bool IsLinkSuitableForHull(LinkIndex link, HullClassification hull) =>
            (links[link.linkIndex].hullMask & (HullMask)(1 << (int)hull)) != 0;

        public NodeIndex GetLinkEndNode(LinkIndex link) => links[link.linkIndex].nodeIndexB;

        public bool GetLinkNeedsJump(LinkIndex link, HullMask mask) => links[link.linkIndex].jumpNeeded;
    }
}
