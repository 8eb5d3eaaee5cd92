/*
 * Shows a floating team panel in the LaneClash lobby only when the built-in "Equipo" tab cannot be
 * added to the lobby console. The static Tick is polled from outside: it drives LobbyTab's own
 * retries and decides whether this panel should exist. Both the panel and the tab send the same
 * lc_equipo and lc_bots console commands, and both keep the bot count in LaneClashConfig. The
 * panel lives on its own overlay canvas, built once in Create and Build, and is destroyed as soon
 * as the tab integrates or the lobby is left.
 */
using System;
using HG;
using LaneClash.Config;
using LaneClash.Match;
using RoR2;
using RoR2.UI;
using R2API.Networking.Interfaces;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LaneClash.UI
{
    /// <summary>
    /// The MonoBehaviour is only used to own the fallback canvas object. All state that outlives it
    /// sits in the static fields.
    /// </summary>
    internal class LobbyTeamUi : MonoBehaviour
    {
        /// <summary>
        /// At most one fallback panel exists. Tick creates it and destroys it, and clears this
        /// field whenever it destroys it.
        /// </summary>
        private static LobbyTeamUi _instance;
        /// <summary>
        /// Latched on the first exception in Tick. After that, Tick does nothing for the rest of
        /// the process, which also stops LobbyTab.Tick from being called.
        /// </summary>
        private static bool _failed;

        private TextMeshProUGUI _status;
        private TextMeshProUGUI _botsLabel;
        private GameObject _panel;
        private TextMeshProUGUI _tabLabel;
        /// <summary>
        /// The panel's own copy of the choice. A new panel starts at this default and does not read
        /// LobbyTab.Picked.
        /// </summary>
        private string _picked = "automatico";

        internal static void Tick()
        {
            if (_failed) return;

            try
            {
                bool want = InLaneClashLobby();

                // Leaving the lobby resets LobbyTab so a later lobby starts a fresh search with
                // its 4 second grace period.
                if (want) LobbyTab.Tick();
                else LobbyTab.Reset();

                // Nos podemos quedar SIN la pestaña "Equipo" (Pertrecho cambia de sitio, el orden de
                // las pestañas la deja sin hueco...): un segundo panel portatil por encima de las
                // flechitas de teclado y del mando, que pisa los controles de verdad. Asi que el
                // respaldo solo se monta cuando de verdad no se va a integrar (no cuando va a tardar
                // un momento) y se quita en cuanto ella aparece.
                bool needFallback = want && !LobbyTab.Integrated && LobbyTab.GaveUp;

                // The panel appears only after LobbyTab has searched for more than 4 seconds
                // without a tab. That delay is skipped when LobbyTab's integration threw, because
                // it pins its search start to an early time.
                if (needFallback && !_instance) Create();
                else if (!needFallback && _instance)
                {
                    Destroy(_instance.gameObject);
                    _instance = null;
                }
            }
            catch (Exception ex)
            {
                // Any failure here turns the fallback off for good rather than retrying and
                // logging every frame.
                _failed = true;
                LaneClashPlugin.Log.LogWarning($"[lobby] panel de equipos desactivado: {ex.Message}");
                if (_instance) Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        private static bool InLaneClashLobby()
        {
            PreGameController pgc = PreGameController.instance;
            if (!pgc) return false;
            // The lobby is recognized only by the game mode's catalog name matching the mode name
            // exactly.
            return GameModeCatalog.GetGameModeName(pgc.gameModeIndex) == GameModeRegistration.ModeName;
        }

        private static void Create()
        {
            LaneClashHud.EnsureFont();

            var go = new GameObject("LaneClashLobby");
            // The panel must survive scene loads within the lobby. Tick, not the scene, decides
            // its lifetime.
            UnityEngine.Object.DontDestroyOnLoad(go);

            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 20 draws the panel above canvases with a lower order. That is why it can
            // cover the game's own controls.
            canvas.sortingOrder = 20;

            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales against 1920x1080, blending width and height equally, so the pixel offsets in
            // Build keep their proportions at other resolutions.
            scaler.matchWidthOrHeight = 0.5f;

            // Without a raycaster on this canvas, the Buttons added in Build would never receive
            // clicks.
            go.AddComponent<GraphicRaycaster>();

            _instance = go.AddComponent<LobbyTeamUi>();
            _instance.Build();
        }

        private void Build()
        {
            var anchorLeftMid = new Vector2(0f, 0.5f);

            // Pestaña que asoma por el borde izquierdo.
            Image tab = LaneClashHud.MakePanel(transform, "Tab", anchorLeftMid, anchorLeftMid,
                                               new Vector2(0, 160), new Vector2(46, 190), new Color(0.067f, 0.082f, 0.102f, 0.92f), true);
            tab.raycastTarget = true;

            var tabButton = tab.gameObject.AddComponent<Button>();
            tabButton.targetGraphic = tab;
            tabButton.onClick.AddListener(() =>
            {
                // The tab toggles the panel, then refreshes its label so the arrow matches the new
                // state.
                _panel.SetActive(!_panel.activeSelf);
                RefreshTab();
            });

            _tabLabel = LaneClashHud.MakeText(tab.transform, "Label", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                              Vector2.zero, new Vector2(180, 40), 22, TextAlignmentOptions.Center);
            // Rotated 90 degrees so the 180-wide label runs along the tall, narrow 46x190 tab.
            _tabLabel.rectTransform.localEulerAngles = new Vector3(0, 0, 90);

            // Panel detrás de la pestaña (se despliega hacia la derecha). Con su propio fondo
            // opaco para leerse aunque la pantalla de personajes lo pinte casi todo negro.
            Image panel = LaneClashHud.MakePanel(transform, "Panel", anchorLeftMid, anchorLeftMid,
                                                 new Vector2(52, 160), new Vector2(560, 150), new Color(0.067f, 0.082f, 0.102f, 0.95f), true);
            // Placed at x=52, just right of the 46-wide tab at x=0, sharing its vertical offset of
            // 160.
            _panel = panel.gameObject;

            var title = LaneClashHud.MakeText(panel.transform, "Title", new Vector2(0, 1), new Vector2(0, 1),
                                              new Vector2(16, -8), new Vector2(300, 32), 26, TextAlignmentOptions.Left);
            title.text = "Storm Survivors · Equipo";
            MakeButton(panel.transform, "Azul", new Vector2(16, -48), new Color(0.216f, 0.541f, 0.867f), () => Pick("azul"));
            MakeButton(panel.transform, "Rojo", new Vector2(156, -48), new Color(0.886f, 0.294f, 0.29f), () => Pick("rojo"));

            var botsTitle = LaneClashHud.MakeText(panel.transform, "BotsTitle", new Vector2(0, 1), new Vector2(0, 1),
                                                  new Vector2(310, -8), new Vector2(240, 32), 20, TextAlignmentOptions.Left);
            botsTitle.text = "Jugadores por equipo (con bots)";

            MakeButton(panel.transform, "−", new Vector2(310, -48), new Color(0.3f, 0.32f, 0.35f), () => Bots(-1), 56);
            _botsLabel = LaneClashHud.MakeText(panel.transform, "Bots", new Vector2(0, 1), new Vector2(0, 1),
                                               new Vector2(372, -50), new Vector2(70, 40), 30, TextAlignmentOptions.Center);
            MakeButton(panel.transform, "+", new Vector2(448, -48), new Color(0.3f, 0.32f, 0.35f), () => Bots(1), 56);

            _status = LaneClashHud.MakeText(panel.transform, "Status", new Vector2(0, 0), new Vector2(0, 0),
                                            new Vector2(16, 8), new Vector2(530, 44), 17, TextAlignmentOptions.Left);
            _status.enableWordWrapping = true;

            // Hidden at start so only the tab shows. Refresh still fills the labels while it is
            // hidden.
            _panel.SetActive(false);
            Refresh();

            DumpLobbyUi();
        }

        private void RefreshTab()
        {
            // El nombre del equipo sale en la pestaña para no patinar jugando con el panel cerrado.
            _tabLabel.text = (_panel.activeSelf ? "◂ " : "▸ ") + "Storm Survivors · " + _picked;
        }

        private static bool _dumped;

        /// <summary>
        /// Diagnostico de la seleccion de personaje: su arbol entero y a que componentes cuelga cada
        /// cosa, volcado una sola vez al log.
        /// </summary>
        private static void DumpLobbyUi()
        {
            // The flag is set before the lookup, so the dump is tried at most once per process. It
            // is not retried if the controller was absent at that moment.
            if (_dumped) return;
            _dumped = true;

            try
            {
                CharacterSelectController csc = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
                if (!csc) return;

                var sb = new System.Text.StringBuilder("[lobby] estructura de la seleccion de personaje:\n");
                int lines = 0;
                Walk(csc.transform, 0, ref sb, ref lines);
                LaneClashPlugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                LaneClashPlugin.Log.LogWarning($"[lobby] no se pudo leer la pantalla: {ex.Message}");
            }
        }

        private static void Walk(Transform t, int depth, ref System.Text.StringBuilder sb, ref int lines)
        {
            // Caps the log: depths 0 to 8 only, and at most 501 lines, since the check runs before
            // the increment.
            if (lines > 500 || depth > 8) return;
            lines++;

            sb.Append(new string(' ', depth * 2)).Append(t.name);
            foreach (Component c in t.GetComponents<Component>())
                if (c && !(c is Transform) && !(c is RectTransform) && !(c is CanvasRenderer))
                    sb.Append(" [").Append(c.GetType().Name).Append(']');
            sb.Append('\n');

            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, ref sb, ref lines);
        }

        private void MakeButton(Transform parent, string label, Vector2 pos, Color color, Action onClick, float width = 130f)
        {
            Image img = LaneClashHud.MakePanel(parent, "Btn" + label, new Vector2(0, 1), new Vector2(0, 1),
                                               pos, new Vector2(width, 42), color, true);
            // The image must take raycasts for the Button to receive clicks. It is also the
            // Button's target graphic for tinting.
            img.raycastTarget = true;

            var button = img.gameObject.AddComponent<Button>();
            button.targetGraphic = img;
            button.onClick.AddListener(() => onClick());

            TextMeshProUGUI t = LaneClashHud.MakeText(img.transform, "Label", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                                      Vector2.zero, new Vector2(width, 42), 24, TextAlignmentOptions.Center);
            t.text = label;
        }

        /// <summary>
        /// Quietly does nothing until a local user has a network user, so clicks made before that
        /// are only reflected locally.
        /// </summary>
        private static void Send(string cmd)
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user != null && user.currentNetworkUser)
                RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, cmd);
        }

        private void Pick(string team)
        {
            _picked = team;
            // Mirrored into LobbyTab so the integrated tab shows the same choice if it appears
            // later.
            LobbyTab.Picked = team;
            Send("lc_equipo " + team);
            Refresh();
        }

        private void Bots(int delta)
        {
            // Clamped to 0 to 5. For example, at 5, pressing "+" stays at 5 and still resends
            // lc_bots 5.
            int v = Mathf.Clamp(LaneClashConfig.BotTeamSize.Value + delta, 0, 5);
            LaneClashConfig.BotTeamSize.Value = v;
            Send("lc_bots " + v);
            Refresh();
        }

        private void Refresh()
        {
            // Keeps the edge tab's team name current. The tab label shows the choice even while
            // the panel is closed.
            if (_tabLabel) RefreshTab();

            int bots = LaneClashConfig.BotTeamSize.Value;
            _botsLabel.text = bots.ToString();
            _status.color = new Color(0.71f, 0.70f, 0.66f);
            // For example, with "azul" picked and 3 bots this reads "Tu equipo: azul · equipos de
            // 3, los huecos son bots" and then the console hint.
            _status.text = "Tu equipo: " + _picked + "  ·  " + (bots > 0
                ? $"equipos de {bots}, los huecos son bots"
                : "sin bots") + "  ·  consola: lc_equipo azul|rojo";
        }
    }
}
