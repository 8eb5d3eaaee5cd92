// Stand-in for the game itself: its content (Addressables keys resolve to plain placeholders: a
// master with its body, bodies with a health, team, input, model and hurtbox, the ClassicRun
// prefab, and blank art, shader, material, font and icons), its catalogs, and the session a player
// goes through: boot with the mod loader, the lobby and its character select screen, joining
// players, the run, and the stand-in scenes (a ground node graph, spawn points, a few vanilla
// objects, one stray monster and the run HUD).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Content
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>Shop stock and the stat items, by tier, as the game's item catalog holds them.</summary>
        private static readonly (ItemTier tier, string[] names)[] Items =
        {
            (ItemTier.Tier1, new[] { "Syringe", "Crowbar", "Bear", "Medkit", "Hoof", "Feather", "SprintBonus", "PersonalShield",
                "Tooth", "CritGlasses", "Mushroom", "StickyBomb", "BleedOnHit", "ArmorPlate", "FlatHealth", "SprintOutOfCombat",
                "AttackSpeedOnCrit", "Infusion" }),
            (ItemTier.Tier2, new[] { "Missile", "Bandolier", "UtilitySkillMagazine", "HealOnCrit", "ChainLightning", "IceRing",
                "FireRing", "ExplodeOnDeath", "Phasing", "IgniteOnKill", "TPHealingNova", "ArmorReductionOnHit", "Behemoth",
                "ShockNearby", "ExtraLife", "NovaOnHeal" }),
            (ItemTier.Tier3, new[] { "Clover", "BounceNearby", "HeadHunter", "KillEliteFrenzy", "AlienHead", "Icicle", "FallBoots", "Talisman" }),
            (ItemTier.NoTier, new[] { "BoostHp", "BoostDamage" })
        };

        /// <summary>The masters of the game's master catalog: monsters, survivors' AI masters, bosses.</summary>
        private static readonly string[] Masters =
        {
            "BeetleMaster", "LemurianMaster", "GolemMaster", "CommandoMonsterMaster", "HuntressMonsterMaster", "Bandit2MonsterMaster",
            "MageMonsterMaster", "MercMonsterMaster", "LoaderMonsterMaster", "CrocoMonsterMaster", "CaptainMonsterMaster",
            "ImpBossMaster", "BeetleQueenMaster", "TitanMaster", "GrandparentMaster", "VagrantMaster", "MagmaWormMaster"
        };

        /// <summary>
        /// Only these two stages exist in the scene catalog here, unlike the game's full list.
        /// </summary>
        internal static readonly string[] Scenes = { "village", "golemplains" };

        internal static void Init()
        {
            var defs = new List<ItemDef>();
            foreach ((ItemTier tier, string[] names) in Items)
                foreach (string n in names)
                {
                    defs.Add(new ItemDef { name = n, nameToken = "ITEM_" + n.ToUpperInvariant() + "_NAME", tier = tier, pickupIconSprite = new Sprite { name = n } });
                    Language.Set(defs.Last().nameToken, n);
                }
            ItemCatalog.SetItemDefs(defs);
            RoR2Content.Items.BoostHp = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("BoostHp"));
            RoR2Content.Items.BoostDamage = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("BoostDamage"));
            RoR2Content.GameEndings.MainEnding = new GameEndingDef { name = "MainEnding" };
            foreach (string m in Masters) MasterCatalog.Add(Master(m));
            foreach (string s in Scenes) SceneCatalog.Add(s);
            Language.Set("GAMEMODE_CLASSIC_RUN_NAME", "Clasica");
            Language.Set("TITLE_LOADOUT", "Pertrecho");
            Language.Set("TITLE_OVERVIEW", "Resumen");
        }

        /// <summary>What an Addressables key stands for, told by its file name.</summary>
        internal static Object Load(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (Assets.TryGetValue(key, out Object cached)) return cached;
            string file = Path.GetFileNameWithoutExtension(key);
            Object asset;
            switch (Path.GetExtension(key))
            {
                case ".shader": asset = new Shader { name = file }; break;
                case ".mat": asset = new Material((Shader)null) { name = file }; break;
                case ".asset": asset = new TMP_FontAsset { name = file }; break;
                case ".png": asset = new Sprite { name = file }; break;
                case ".prefab":
                    asset = file == "ClassicRun" ? RunPrefab(file)
                        : file.EndsWith("Master") ? Master(file)
                        : file.EndsWith("Body") ? Body(file) : Art(file);
                    break;
                default: asset = null; break;
            }
            return Assets[key] = asset;
        }

        private static GameObject Prefab(string name, Func<GameObject, GameObject> fill)
        {
            string key = "prefab:" + name;
            if (Assets.TryGetValue(key, out Object found)) return (GameObject)found;
            var go = new GameObject(name) { prefab = true };
            Assets[key] = go;
            return fill(go);
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        private static GameObject RunPrefab(string name) => Prefab(name, go =>
        {
            go.AddComponent<NetworkIdentity>();
            Run run = go.AddComponent<Run>();
            run.nameToken = "GAMEMODE_CLASSIC_RUN_NAME";
            return go;
        });

        /// <summary>A blank model: one 1 m mesh with a renderer.</summary>
        private static GameObject Art(string name) => Prefab(name, go =>
        {
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Cube);
            go.AddComponent<MeshRenderer>();
            return go;
        });

        public static GameObject Interactable(string name, Type marker) => Prefab(name, go =>
        {
            go.AddComponent<NetworkIdentity>();
            go.AddComponent(marker);
            return go;
        });

        public static GameObject Master(string name) => Prefab(name, go =>
        {
            go.AddComponent<NetworkIdentity>();
            CharacterMaster master = go.AddComponent<CharacterMaster>();
            go.AddComponent<Inventory>();
            go.AddComponent<BaseAI>();
            go.AddComponent<AISkillDriver>();
            go.AddComponent<AISkillDriver>();
            go.AddComponent<MinionOwnership>();
            // Every player master here gets CommandoBody; in the game a player's body comes from
            // the survivor picked in the lobby.
            string body = name == "PlayerMaster" ? "CommandoBody" : name.Replace("MonsterMaster", "Body").Replace("Master", "Body");
            master.bodyPrefab = Body(body);
            if (name != "PlayerMaster") return go;
            go.AddComponent<PlayerCharacterMasterController>();
            master.destroyOnBodyDeath = false;
            return go;
        });

        /// <summary>A body with placeholder stats, a blank model and one capsule hurtbox.</summary>
        public static GameObject Body(string name) => Prefab(name, go =>
        {
            go.AddComponent<NetworkIdentity>();
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.Replace("Body", "");
            // Every body gets the same placeholder stats here, while each of the game's bodies
            // carries its own.
            body.baseMaxHealth = 320f;
            body.baseRegen = 1.5f;
            body.baseDamage = 14f;
            body.baseMoveSpeed = 9f;
            HealthComponent health = go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<InputBankTest>();
            GameObject model = Child(Child(go, "ModelBase"), "mdl" + name);
            model.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Capsule);
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            model.AddComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer } };
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            GameObject hurt = Child(model, "HurtBox");
            hurt.layer = LayerIndex.entityPrecise.intVal;
            hurt.transform.localPosition = Vector3.up;
            hurt.AddComponent<CapsuleCollider>().radius = 0.8f;
            HurtBox box = hurt.AddComponent<HurtBox>();
            box.healthComponent = health;
            box.hurtBoxGroup = group;
            box.isBullseye = true;
            group.hurtBoxes = new[] { box };
            group.mainHurtBox = box;
            group.bullseyeCount = 1;
            return go;
        });
    }

    /// <summary>The game's part, played for the host: boot, lobby, players, the run and its scenes.</summary>
    public static class Game
    {
        public static List<BaseUnityPlugin> Boot(string gameRoot, params string[] pluginFiles)
        {
            Paths.GameRootPath = gameRoot;
            Content.Init();
            List<BaseUnityPlugin> plugins = Chainloader.LoadPlugins(pluginFiles);
            GameModeCatalog.SetGameModes(new[] { (GameObject)Content.Load("RoR2/Base/ClassicRun/ClassicRun.prefab") });
            return plugins;
        }

        /// <summary>The lobby with a game mode picked, its character select screen, and the local
        /// player. A screen without the shape the game normally has lacks its loadout header link.</summary>
        public static NetworkUser OpenLobby(string gameMode, string localPlayer, bool shapedScreen = true)
        {
            // Back in the lobby, a run still going is over.
            if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
            Engine.LoadScene("lobby");
            var pgc = new GameObject("PreGameController").AddComponent<PreGameController>();
            pgc.gameModeIndex = GameModeCatalog.FindGameModeIndex(gameMode);
            BuildCharacterSelect(shapedScreen);
            NetworkUser local = Join(localPlayer);
            LocalUserManager.First = new LocalUser { currentNetworkUser = local };
            return local;
        }

        public static NetworkUser Join(string userName)
        {
            // A joining player is a NetworkUser made directly in this process, with no network
            // connection as in the game.
            var go = new GameObject("NetworkUser " + userName);
            Object.DontDestroyOnLoad(go);
            NetworkUser user = go.AddComponent<NetworkUser>();
            user.userName = userName;
            Engine.Step();
            return user;
        }

        public static void Leave(NetworkUser user) => Object.DestroyImmediate(user.gameObject);

        public static NetworkUser User(string userName) =>
            NetworkUser.readOnlyInstancesList.FirstOrDefault(u => string.Equals(u.userName, userName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The lobby's ready button: the run of the picked mode begins on the next frame.</summary>
        public static void StartRun()
        {
            PreGameController.instance.StartRun();
            Engine.Step();
            Engine.Step();
        }

        public static void Submit(NetworkUser user, string command) => RoR2.Console.instance.SubmitCmd(user, command);
        public static void Press(KeyCode key) { Input.Press(key); Engine.Step(); }

        public static bool Goto(NetworkUser user, Vector3 footPosition)
        {
            CharacterBody body = user && user.master ? user.master.GetBody() : null;
            if (body) TeleportHelper.TeleportBody(body, footPosition);
            return body;
        }

        internal static void CreatePlayerMaster(NetworkUser user)
        {
            GameObject go = Object.Instantiate(Content.Master("PlayerMaster"));
            Object.DontDestroyOnLoad(go);
            go.GetComponent<PlayerCharacterMasterController>().networkUser = user;
            user.master = go.GetComponent<CharacterMaster>();
            user.master.teamIndex = TeamIndex.Player;
            Run.instance.playerMasters.Add(go);
        }

        /// <summary>A stage scene: 16 x 9 ground nodes 8 m apart with a rock in the middle, two spawn
        /// points, the directors, a teleporter, two chests, a barrel, a stray monster and the HUD.</summary>
        internal static void LoadStage(string scene)
        {
            Engine.LoadScene(scene);
            var graph = new NodeGraph { name = scene + "_GroundNodes" };
            var nodes = new List<Vector3>();
            // Unlike the game's baked stage graphs, the ground nodes here form a flat grid: x 0 to
            // 120 and z -32 to 32 in 8 m steps give 16 x 9 = 144 points, less the 3 x 3 block of
            // the rock, so 135 nodes.
            for (int x = 0; x <= 120; x += 8)
                for (int z = -32; z <= 32; z += 8)
                    if (!(x >= 48 && x <= 64 && z >= -8 && z <= 8)) nodes.Add(new Vector3(x, 0, z));
            var links = new List<NodeGraph.Link>();
            // Links join nodes under 12 m apart, in both directions: straight neighbours at 8 m
            // and diagonals at about 11.3 m, but not nodes 16 m apart across the rock.
            for (int a = 0; a < nodes.Count; a++)
                for (int b = 0; b < nodes.Count; b++)
                    if (a != b && Vector3.Distance(nodes[a], nodes[b]) < 12f)
                        links.Add(new NodeGraph.Link
                        {
                            nodeIndexA = new NodeGraph.NodeIndex(a), nodeIndexB = new NodeGraph.NodeIndex(b),
                            hullMask = HullMask.Human | HullMask.Golem | HullMask.BeastHull
                        });
            graph.nodes = nodes.ToArray();
            graph.links = links.ToArray();
            new GameObject("SceneInfo").AddComponent<SceneInfo>().groundNodes = graph;
            new GameObject("Director").AddComponent<DirectorCore>();
            new GameObject("SceneDirector").AddComponent<SceneDirector>();
            new GameObject("CombatDirector").AddComponent<CombatDirector>();
            foreach (Vector3 p in new[] { new Vector3(2, 0, 0), new Vector3(2, 0, 6) })
                new GameObject("SpawnPoint").AddComponent<SpawnPoint>().transform.position = p;
            Place("Teleporter1", typeof(TeleporterInteraction), new Vector3(64, 0, 24));
            Place("Chest1", typeof(PurchaseInteraction), new Vector3(30, 0, -24));
            Place("Chest1", typeof(PurchaseInteraction), new Vector3(80, 0, -24));
            Place("Barrel1", typeof(BarrelInteraction), new Vector3(40, 0, 24));
            // A single Lemurian always stands at this fixed spot here, while in the game monsters
            // come from its directors.
            CharacterMaster monster = Object.Instantiate(Content.Master("LemurianMaster")).GetComponent<CharacterMaster>();
            monster.teamIndex = TeamIndex.Monster;
            monster.SpawnBody(new Vector3(60, 0, -28), Quaternion.identity);
            GameObject hud = Canvas("HUDSimple", 0);
            Text(Child(hud, "AllyCards", typeof(AllyCardManager)), "Aliados: cartas de vida");
            new GameObject("Stage").AddComponent<Stage>();
        }

        private static void Place(string prefab, Type marker, Vector3 position) =>
            Object.Instantiate(Content.Interactable(prefab, marker), position, Quaternion.identity);

        private static GameObject Canvas(string name, int order)
        {
            var go = new GameObject(name);
            go.AddComponent<Canvas>().sortingOrder = order;
            go.AddComponent<CanvasScaler>().referenceResolution = new Vector2(1920, 1080);
            go.AddComponent<GraphicRaycaster>();
            return go;
        }

        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent.transform, false);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        private static TextMeshProUGUI Text(GameObject parent, string text, string token = null)
        {
            GameObject go = Child(parent, "Text");
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.text = text;
            if (token != null) go.AddComponent<LanguageTextMeshController>().token = token;
            return t;
        }

        /// <summary>The character select screen: an overview and a loadout header, each with its page.</summary>
        private static void BuildCharacterSelect(bool shaped)
        {
            GameObject screen = Canvas("CharacterSelectUI", 0);
            var csc = screen.AddComponent<CharacterSelectController>();
            var nav = screen.AddComponent<HGHeaderNavigationController>();
            GameObject bar = Child(screen, "HeaderBar");
            var headers = new List<HGHeaderNavigationController.Header>();
            foreach ((string header, string token, string page) in new[]
            {
                ("Overview", "TITLE_OVERVIEW", "Comando: superviviente elegido"),
                ("Loadout", "TITLE_LOADOUT", "Habilidades y aspecto")
            })
            {
                MPButton button = Child(bar, header + "Header", typeof(MPButton), typeof(LayoutElement)).GetComponent<MPButton>();
                TextMeshProUGUI label = Text(button.gameObject, "", token);
                GameObject root = Child(screen, header + "Root");
                Text(root, page);
                root.SetActive(header == "Overview");
                button.onClick.AddListener(() => nav.ChooseHeader(header));
                headers.Add(new HGHeaderNavigationController.Header { headerButton = button, headerName = header, tmpHeaderText = label, headerRoot = root });
            }
            nav.headers = headers.ToArray();
            if (shaped) csc.loadoutHeaderButton = headers[1].headerButton.gameObject;
            Child(screen, "ReadyButton", typeof(MPButton)).GetComponent<MPButton>().onClick.AddListener(StartRun);
        }
    }
}
