using System;
using System.Collections;
using System.Reflection;
using HG;
using LaneClash.Config;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LaneClash.UI
{
    /// <summary>
    /// La pestaña "Equipo" de la propia consola del lobby: una hermana mas de "Pertrecho", justo al
    /// lado. Va por la misma HGHeaderNavigationController que el resto.
    ///
    /// Es la pieza mas fragil del cliente: depende de la version concreta del juego. Por eso el
    /// acceso a su estructura va por reflection y, si falta cualquier pieza o casca al montarla, se
    /// avisa una vez en el log (ver LobbyTeamUi, que vuelve a sacar el panel portatil).
    /// </summary>
    internal static class LobbyTab
    {
        /// <summary>
        /// Matched against each header's name to spot our own tab, so a second pass never adds it
        /// twice.
        /// </summary>
        private const string HeaderName = "LaneClashTeam";
        private static GameObject _root;
        /// <summary>The header button cloned by the last try, taken down with a tab that broke halfway.</summary>
        private static GameObject _button;
        private static float _nextTry;
        private static bool _loggedFail;

        /// <summary>
        /// Unity's implicit bool: false both before creation and once the scene destroys the root,
        /// so a destroyed tab reads as not integrated and the search starts again.
        /// </summary>
        internal static bool Integrated => _root;

        /// <summary>Falso mientras la consola aun no ha aparecido o no la encontramos (sigue buscando);
        /// verdadero SOLO si pasado ese margen seguimos sin ella, para que el respaldo no tape a la
        /// de verdad cuando es un simple retardo del juego.</summary>
        internal static bool GaveUp => !_root && _searchingSince > 0 && Time.unscaledTime - _searchingSince > 4f;

        /// <summary>
        /// Called whenever the lobby is not in this mode, so a later visit restarts both the tab
        /// search and the four second grace period from scratch.
        /// </summary>
        internal static void Reset()
        {
            _root = null;
            _searchingSince = -1f;
        }

        /// <summary>Se intenta perezosamente (la consola del lobby aparece despues de entrar al
        /// cliente) y reintenta cada medio segundo hasta conseguirlo. Si falla, lo reporta una sola
        /// vez.</summary>
        internal static void Tick()
        {
            // Once the tab exists, no further scene searches run each frame.
            if (_root) return;

            // A negative value marks "not searching"; the first tick of a search stamps its start
            // time, which GaveUp measures against.
            if (_searchingSince < 0) _searchingSince = Time.unscaledTime;

            // Throttles the costly FindObjectOfType scans to at most one try every 0.5 seconds of
            // unscaled time, so pausing does not stop the retries.
            if (Time.unscaledTime < _nextTry) return;
            _nextTry = Time.unscaledTime + 0.5f;

            try
            {
                TryIntegrate();
            }
            catch (Exception ex)
            {
                // Only the first exception is logged; later failures on the retry loop stay
                // silent.
                if (!_loggedFail)
                {
                    _loggedFail = true;
                    LaneClashPlugin.Log.LogWarning($"[lobby] no se pudo crear la pestaña Equipo: {ex}");
                }

                // Que el respaldo de abajo no lo tape: ya no va a haber despues "aparicion tardia".
                _searchingSince = 1f;
                // A tab left half built is taken down, so it reads as not integrated and the next
                // try does not add a second button.
                if (_button) UnityEngine.Object.Destroy(_button);
                if (_root) UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        private static void TryIntegrate()
        {
            // No controller yet means character select is still loading; returning without
            // touching anything lets the next tick retry.
            CharacterSelectController csc = UnityEngine.Object.FindObjectOfType<CharacterSelectController>();
            if (!csc) return;

            // Pertrecho: la pestaña que queremos de hermana (TODAVIA no hemos tocado nada).
            GameObject loadoutButton = typeof(CharacterSelectController).GetField("loadoutHeaderButton")?.GetValue(csc) as GameObject;
            // The reflected field may be absent or null; either way no sibling can be found, so
            // nothing is built.
            if (!loadoutButton) return;

            Type navType = typeof(HGHeaderNavigationController);
            FieldInfo headersField = navType.GetField("headers");
            Type headerType = navType.GetNestedType("Header");
            // Both the list and the nested Header type are required, otherwise header entries
            // cannot be built or read.
            if (headersField == null || headerType == null) return;

            FieldInfo headerButtonF = headerType.GetField("headerButton");
            FieldInfo headerNameF = headerType.GetField("headerName");
            FieldInfo tmpTextF = headerType.GetField("tmpHeaderText");
            FieldInfo headerRootF = headerType.GetField("headerRoot");

            // Several navigation controllers may exist; only the one whose headers include the
            // loadout button is used.
            foreach (HGHeaderNavigationController nav in UnityEngine.Object.FindObjectsOfType<HGHeaderNavigationController>())
            {
                if (headersField.GetValue(nav) is not IEnumerable headers) continue;

                object loadoutHeader = null;
                foreach (object h in headers)
                {
                    var button = headerButtonF.GetValue(h) as MPButton;
                    // Returning from the whole method, not just this controller, stops any second
                    // copy when another controller is scanned.
                    if (headerNameF.GetValue(h) as string == HeaderName) return; // ya la pusimos
                    // The match allows the loadout button to be the header button itself, its
                    // child or its parent, since the reflected object may sit at any of those
                    // levels.
                    if (button && (button.gameObject == loadoutButton || loadoutButton.transform.IsChildOf(button.transform) || button.transform.IsChildOf(loadoutButton.transform)))
                        loadoutHeader = h;
                }
                if (loadoutHeader == null) continue;

                MPButton sourceButton = headerButtonF.GetValue(loadoutHeader) as MPButton;
                GameObject sourceRoot = headerRootF.GetValue(loadoutHeader) as GameObject;
                if (!sourceButton || !sourceRoot) continue;

                // Cloned under the same parent so it inherits the header bar's layout and styling.
                GameObject buttonGo = _button = UnityEngine.Object.Instantiate(sourceButton.gameObject, sourceButton.transform.parent);
                buttonGo.name = "LC_TeamHeaderButton";
                // Placing it at index + 1 puts the new tab right after the loadout tab in the bar.
                buttonGo.transform.SetSiblingIndex(sourceButton.transform.GetSiblingIndex() + 1);

                // Una copia de verdad: NINGUN listener del original (la navegacion de Pertrecho).
                MPButton myButton = buttonGo.GetComponent<MPButton>();
                // Replacing the event, rather than adding to it, drops every listener copied from
                // the loadout button, so clicking never opens that tab as well.
                myButton.onClick = new Button.ButtonClickedEvent();
                MethodInfo choose = navType.GetMethod("ChooseHeader", new[] { typeof(string) });
                // Header switching goes through the controller by name, so the tab also takes part
                // in its show/hide handling of header roots.
                myButton.onClick.AddListener(() => choose?.Invoke(nav, new object[] { HeaderName }));

                // The returned text is stored in the header so the controller can restyle it like
                // the others.
                TextMeshProUGUI label = Relabel(buttonGo, "Equipo");

                // Created beside the loadout root so both share the parent the controller toggles
                // between.
                _root = new GameObject("LC_TeamRoot", typeof(RectTransform));
                _root.transform.SetParent(sourceRoot.transform.parent, false);
                // Justo en su sitio: mismo rectangulo que la de Pertrecho, y justo detras de ella.
                var from = (RectTransform)sourceRoot.transform;
                var to = (RectTransform)_root.transform;
                to.anchorMin = from.anchorMin;
                to.anchorMax = from.anchorMax;
                to.pivot = from.pivot;
                to.anchoredPosition = from.anchoredPosition;
                to.sizeDelta = from.sizeDelta;
                // Sibling index + 1 draws it right after the loadout content, at the same place
                // and size.
                _root.transform.SetSiblingIndex(sourceRoot.transform.GetSiblingIndex() + 1);

                BuildContent(_root.transform, sourceButton.gameObject);
                // Starts hidden; the controller activates it when this header is chosen.
                _root.SetActive(false);

                // The header is registered only after the root is complete, so the controller
                // never sees a half built entry.
                object newHeader = Activator.CreateInstance(headerType);
                headerButtonF.SetValue(newHeader, myButton);
                headerNameF.SetValue(newHeader, HeaderName);
                tmpTextF?.SetValue(newHeader, label);
                headerRootF.SetValue(newHeader, _root);
                headerType.GetField("AreConsolePlatformsSupported")?.SetValue(newHeader, true);

                // La lista que tenga (array lleno, o IList con capacidad fija como el de verdad del
                // juego: un Add ahi salta excepcion y el "try" de fuera se merendaba la integracion
                // entera y caia al respaldo cada vez). Si no se puede añadir, se sustituye por una
                // lista nueva del mismo tipo con la nuestra al final.
                if (headersField.GetValue(nav) is IList list && !list.IsFixedSize) { list.Add(newHeader); }
                else if (headersField.GetValue(nav) is Array arr)
                {
                    // Example: a 4 element array becomes 5, the first 4 copied and the new header
                    // at index 4.
                    Array bigger = Array.CreateInstance(headerType, arr.Length + 1);
                    Array.Copy(arr, bigger, arr.Length);
                    bigger.SetValue(newHeader, arr.Length);
                    headersField.SetValue(nav, bigger);
                }

                LaneClashPlugin.Log.LogInfo("[lobby] pestaña Equipo agregada junto a Pertrecho.");
                // Stop after the first controller that accepted the tab.
                break;
            }
        }

        /// <summary>Pone el texto del boton y le quita el componente que lo sobreescribe con el
        /// nombre de la cabecera (si no, "Equipo" volveria a decir "Pertrecho" al pintarse).</summary>
        private static TextMeshProUGUI Relabel(GameObject go, string text)
        {
            // DestroyImmediate removes the localizer before it can run again this frame and reset
            // the text.
            foreach (LanguageTextMeshController lc in go.GetComponentsInChildren<LanguageTextMeshController>(true))
                UnityEngine.Object.DestroyImmediate(lc);

            var tmp = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp) tmp.text = text;
            return tmp;
        }

        private static void BuildContent(Transform root, GameObject template)
        {
            LaneClashHud.EnsureFont();

            // Layout is anchored top left; y offsets are negative going down the panel.
            var title = LaneClashHud.MakeText(root, "Title", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -10), new Vector2(500, 34), 26, TextAlignmentOptions.Left);
            title.text = "Elige tu equipo";

            NativeButton(root, template, "Azul", new Vector2(12, -50), 160, new Color(0.216f, 0.541f, 0.867f), () => Pick("azul"));
            NativeButton(root, template, "Rojo", new Vector2(184, -50), 160, new Color(0.886f, 0.294f, 0.29f), () => Pick("rojo"));

            var botsTitle = LaneClashHud.MakeText(root, "BotsTitle", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -124), new Vector2(500, 30), 22, TextAlignmentOptions.Left);
            botsTitle.text = "Jugadores por equipo (los huecos se llenan con bots)";

            // Color.clear has alpha 0, so the −/+ buttons get no color stripe.
            NativeButton(root, template, "−", new Vector2(12, -160), 64, Color.clear, () => Bots(-1));
            _bots = LaneClashHud.MakeText(root, "Bots", new Vector2(0, 1), new Vector2(0, 1), new Vector2(84, -160), new Vector2(80, 52), 34, TextAlignmentOptions.Center);
            NativeButton(root, template, "+", new Vector2(172, -160), 64, Color.clear, () => Bots(1));

            _status = LaneClashHud.MakeText(root, "Status", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -228), new Vector2(520, 70), 18, TextAlignmentOptions.TopLeft);
            _status.enableWordWrapping = true;

            // Fills in the count and status at once so the tab does not open empty.
            Refresh();
        }

        /// <summary>Un boton NATIVO del juego (el mismo clon que la cabecera, el molde que ya usa
        /// Pertrecho), con su mismo estilo.</summary>
        private static void NativeButton(Transform parent, GameObject template, string label, Vector2 pos, float width, Color stripe, Action onClick)
        {
            // The header button clone is reused as a template so these buttons match the game's
            // look.
            GameObject go = UnityEngine.Object.Instantiate(template, parent);
            go.name = "LC_Btn_" + label;
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = pos;
            rect.sizeDelta = new Vector2(width, 52);

            var layout = go.GetComponent<UnityEngine.UI.LayoutElement>();
            // Keeps any layout group on the parent from overriding the manual position and size.
            if (layout) layout.ignoreLayout = true;

            var b = go.GetComponent<MPButton>();
            // Fresh event so the template's header navigation listener is not carried over.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(() => onClick());

            Relabel(go, label);

            // Franja de color bajo el boton, solo si se le da un color visible.
            if (stripe.a > 0)
            {
                Image line = LaneClashHud.MakePanel(go.transform, "Stripe", new Vector2(0, 0), new Vector2(0, 0), Vector2.zero, new Vector2(width, 5), stripe, false);
                // Clicks pass through the stripe to the button.
                line.raycastTarget = false;
            }
        }

        private static TextMeshProUGUI _status;
        private static TextMeshProUGUI _bots;

        /// <summary>
        /// Commands run as the first local user's network user; without one, the call does nothing.
        /// </summary>
        internal static void Send(string cmd)
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (user != null && user.currentNetworkUser)
                RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, cmd);
        }

        internal static void Pick(string team)
        {
            Picked = team;
            Send("lc_equipo " + team);
            Refresh();
        }

        internal static void Bots(int delta)
        {
            // Clamped to 0..5: at 0, −1 stays 0; at 5, +1 stays 5. The value is saved in config
            // and sent even when it did not change.
            int v = Mathf.Clamp(LaneClashConfig.BotTeamSize.Value + delta, 0, 5);
            LaneClashConfig.BotTeamSize.Value = v;
            Send("lc_bots " + v);
            Refresh();
        }

        private static void Refresh()
        {
            int bots = LaneClashConfig.BotTeamSize.Value;
            if (_bots) _bots.text = bots.ToString();
            // Both labels are checked because Refresh may run after the scene has destroyed them.
            if (_status)
                _status.text = "Tu equipo: <b>" + Picked + "</b>\n" +
                               (bots > 0 ? $"Equipos de {bots}: los huecos los ocupan bots con nombre (ej. Nova-bot)." : "Sin bots.");
        }

        private static float _searchingSince = -1f;

        /// <summary>Lo que eligio el jugador. Lo lee tambien el respaldo si se monta.</summary>
        internal static string Picked = "automatico";
    }
}
