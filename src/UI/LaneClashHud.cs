/*
 * Draws a match overlay while the current run is of this mode. Tick creates the single HUD object
 * when the mode is on, destroys it when it is off, and hides a banner or alert whose time is up.
 * OnScore, OnAnnounce and LocalAlert go through Ready, which can build the HUD ahead of Tick, then
 * write into the texts that Build made once. The static builders place each element with its pivot
 * on its anchor and share the font that EnsureFont loads once. Any exception in Tick sets a static
 * flag that stops the HUD, and nothing here clears it.
 */
using System;
using System.Globalization;
using LaneClash.Match;
using LaneClash.Net;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace LaneClash.UI
{
    /// <summary>
    /// Match HUD on its own overlay Canvas: the scoreboard the server broadcasts, a banner for each
    /// announcement and short local alerts. It also holds the builders that every window of the
    /// mod uses, so they all share one font and one way of placing things. If creating or tearing
    /// down the HUD fails, it shuts itself off.
    /// </summary>
    internal class LaneClashHud : MonoBehaviour
    {
        /// <summary>
        /// Measured against Time.unscaledTime, so a banner or alert still expires while game time
        /// is slowed or paused.
        /// </summary>
        const float BannerSeconds = 4f;
        const float AlertSeconds = 2f;
        /// <summary>
        /// Player rows are built once, so a score message with more than ten players shows only the
        /// first ten.
        /// </summary>
        const int Rows = 10;
        const string FontKey = "RoR2/Base/Common/Fonts/Bombardier/tmpBombDropshadow.asset";

        static LaneClashHud _instance;
        /// <summary>
        /// Set by the first exception in Tick; from then on Tick returns at once, Ready returns
        /// false and every message is dropped.
        /// </summary>
        static bool _failed;
        static TMP_FontAsset _font;
        /// <summary>
        /// Kept apart from _font so a failed load is tried only once, not again on each Create.
        /// </summary>
        static bool _fontTried;

        TextMeshProUGUI _clock, _kills, _blue, _red, _wave, _banner, _bannerSub, _alert;
        readonly TextMeshProUGUI[] _rows = new TextMeshProUGUI[Rows];
        GameObject _bannerPanel;
        float _bannerUntil, _alertUntil;

        static readonly Color CPanel = new Color(0.067f, 0.082f, 0.102f, 0.80f);
        static readonly Color CBlue = new Color(0.42f, 0.66f, 1f);
        static readonly Color CRed = new Color(1f, 0.45f, 0.43f);
        static readonly Color CText = new Color(0.91f, 0.90f, 0.87f);
        static readonly Color CAlert = new Color(1f, 0.78f, 0.35f);

        internal static void Tick()
        {
            if (_failed) return;
            try
            {
                // The HUD follows the mode: built on the first Tick where the run is of this mode,
                // destroyed on the first where it is not, so a later run gets a fresh one.
                bool on = LaneClashMatch.IsLaneClashRun;
                if (on && !_instance)
                    Create();
                else if (!on && _instance)
                {
                    Destroy(_instance.gameObject);
                    _instance = null;
                }
                if (_instance) _instance.Expire();
            }
            catch (Exception e)
            {
                // Set first, so later Ticks and Ready calls return at once even if the cleanup
                // below throws.
                _failed = true;
                LaneClashPlugin.Log.LogError($"[hud] error, se desactiva el marcador: {e}");
                if (_instance) Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        /// <summary>
        /// Messages can arrive before the first frame of a run has built the HUD, so they build it
        /// themselves; outside this mode there is nothing to show.
        /// </summary>
        static bool Ready()
        {
            // Tick decides here too, so outside this mode, or after a failure, this returns false
            // and the caller drops its message.
            if (!_instance) Tick();
            return _instance;
        }

        static void Create()
        {
            EnsureFont();
            var go = new GameObject("LaneClashHud");
            // Kept across scene loads, so the HUD lasts through stage changes and only Tick
            // removes it.
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Below the shop (7) and the lobby panel (20), so those windows cover the scoreboard.
            canvas.sortingOrder = 5;
            // With a 1920 x 1080 reference and a 0.5 width/height match, every size and offset
            // passed to the builders is in reference pixels that scale with the screen.
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Set before Build, so if Build throws, the catch in Tick still finds the half-built
            // object and destroys it.
            _instance = go.AddComponent<LaneClashHud>();
            _instance.Build();
        }

        void Build()
        {
            // Scoreboard at the top centre.
            var top = new Vector2(0.5f, 1f);
            // A 620 x 150 panel whose top centre hangs 10 pixels below the top of the screen; the
            // five texts after it sit inside it.
            var board = MakePanel(transform, "Score", top, top, new Vector2(0, -10), new Vector2(620, 150), CPanel, false).transform;
            _clock = MakeText(board, "Clock", top, top, new Vector2(0, -6), new Vector2(200, 30), 24, TextAlignmentOptions.Center);
            _kills = MakeText(board, "Kills", top, top, new Vector2(0, -36), new Vector2(600, 40), 32, TextAlignmentOptions.Center);
            _blue = MakeText(board, "Blue", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -78), new Vector2(592, 26), 19, TextAlignmentOptions.Left);
            _blue.color = CBlue;
            _red = MakeText(board, "Red", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -104), new Vector2(592, 26), 19, TextAlignmentOptions.Left);
            _red.color = CRed;
            _wave = MakeText(board, "Wave", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, -30), new Vector2(600, 26), 18, TextAlignmentOptions.Center);

            // One row per champion down the right edge.
            var right = new Vector2(1f, 1f);
            // Row tops start 180 pixels below the top-right corner and step down 30: row 0 at
            // -180, row 9 at -450, each 28 high, leaving a 2-pixel gap.
            for (int i = 0; i < Rows; i++)
                _rows[i] = MakeText(transform, "Row" + i, right, right, new Vector2(-16, -180 - i * 30), new Vector2(560, 28), 18, TextAlignmentOptions.Right);

            var mid = new Vector2(0.5f, 0.72f);
            _bannerPanel = MakePanel(transform, "Banner", mid, mid, Vector2.zero, new Vector2(900, 96), CPanel, false).gameObject;
            _banner = MakeText(_bannerPanel.transform, "Title", top, top, new Vector2(0, -8), new Vector2(880, 50), 38, TextAlignmentOptions.Center);
            _bannerSub = MakeText(_bannerPanel.transform, "Sub", new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 6), new Vector2(880, 30), 20, TextAlignmentOptions.Center);
            _bannerPanel.SetActive(false);

            var low = new Vector2(0.5f, 0.3f);
            _alert = MakeText(transform, "Alert", low, low, Vector2.zero, new Vector2(800, 40), 28, TextAlignmentOptions.Center);
            _alert.color = CAlert;
            _alert.gameObject.SetActive(false);
        }

        void Expire()
        {
            // Strictly after the deadline: a banner shown at 10.0 s stays through 14.0 s and hides
            // on the first Tick past it.
            if (_bannerPanel.activeSelf && Time.unscaledTime > _bannerUntil) _bannerPanel.SetActive(false);
            if (_alert.gameObject.activeSelf && Time.unscaledTime > _alertUntil) _alert.gameObject.SetActive(false);
        }

        internal static void OnScore(ScoreMessage m)
        {
            if (!Ready()) return;
            var h = _instance;
            // Elapsed is truncated and kept at zero or more: 125.7 gives 125 seconds, shown as
            // 02:05.
            int secs = Mathf.Max(0, (int)m.Elapsed);
            h._clock.text = $"{secs / 60:00}:{secs % 60:00}";
            h._kills.text = $"<color=#6BA8FF>AZUL {m.BlueKills}</color>  ·  <color=#FF736E>{m.RedKills} ROJO</color>";
            h._blue.text = TeamLine("Azul", m.BlueTurrets, m.BlueTurretsTotal, m.BlueNexus, m.BlueBossName, m.BlueBoss);
            h._red.text = TeamLine("Rojo", m.RedTurrets, m.RedTurretsTotal, m.RedNexus, m.RedBossName, m.RedBoss);
            // Rounded up so the last fraction of a second reads 1 s; zero or less empties the line
            // rather than showing 0 s.
            h._wave.text = m.NextWaveIn > 0f ? $"Siguiente oleada en {Mathf.CeilToInt(m.NextWaveIn)} s" : "";

            for (int i = 0; i < Rows; i++)
            {
                // Rows past the player count are hidden, so a shorter list after a longer one
                // leaves no stale names.
                bool used = i < m.Players.Count;
                h._rows[i].gameObject.SetActive(used);
                if (!used) continue;
                PlayerRow p = m.Players[i];
                string respawn = p.RespawnIn > 0f ? $"  ·  reaparece en {Mathf.CeilToInt(p.RespawnIn)} s" : "";
                h._rows[i].text = $"{p.Name} <color=#8c8c85>({p.Survivor})</color>  {p.Kills}/{p.Deaths}/{p.Assists}  ·  {p.Minions} minions{respawn}";
                h._rows[i].color = TeamColor(p.Team);
            }
        }

        /// <summary>Nexus and boss health are left out while the server sends -1 for them.</summary>
        static string TeamLine(string team, byte turrets, byte total, float nexus, string bossName, float boss)
        {
            string line = $"{team}: torretas {turrets}/{total}";
            // A negative value leaves the part out; a fraction of 0.456 shows as 46%.
            if (nexus >= 0f) line += $"  ·  nexo {Percent(nexus)}";
            if (boss >= 0f) line += $"  ·  jefe {bossName} {Percent(boss)}";
            return line;
        }

        static string Percent(float fraction) => Mathf.RoundToInt(fraction * 100f).ToString(CultureInfo.InvariantCulture) + "%";

        static Color TeamColor(byte team) => team == (byte)Teams.LaneTeam.Blue ? CBlue : team == (byte)Teams.LaneTeam.Red ? CRed : CText;

        /// <summary>
        /// A byte of neither team gives an empty string, so a title then reads with a blank team
        /// name.
        /// </summary>
        static string TeamName(byte team) => team == (byte)Teams.LaneTeam.Blue ? "azul" : team == (byte)Teams.LaneTeam.Red ? "rojo" : "";

        internal static void OnAnnounce(AnnounceMessage m)
        {
            var kind = (AnnounceKind)m.Kind;
            // A protection notice is meant only for the player who hit the structure.
            if (kind == AnnounceKind.Protected && LocalId() != m.TargetId) return;
            if (!Ready()) return;
            string team = TeamName(m.ActorTeam);
            string title, sub = "";
            switch (kind)
            {
                case AnnounceKind.Welcome:
                    title = "¡Bienvenido a Storm Survivors!";
                    sub = "Destruye las torretas y el nexo rival, y vence a su jefe.";
                    break;
                case AnnounceKind.MinionsSoon: title = $"Los minions salen en {m.Count} s"; break;
                case AnnounceKind.MinionsSpawned: title = "¡Han salido los minions!"; break;
                case AnnounceKind.Kill: title = $"{m.Actor} ha matado a {m.Target}"; break;
                case AnnounceKind.FirstBlood: title = "¡Primera sangre!"; sub = $"{m.Actor} ha matado a {m.Target}"; break;
                case AnnounceKind.MultiKill:
                    // A Count of 5 or more reads as pentakill, 4 and 3 have their own titles, and
                    // anything lower falls to double.
                    title = m.Count >= 5 ? "¡Pentakill!" : m.Count == 4 ? "¡Cuádruple baja!" : m.Count == 3 ? "¡Triple baja!" : "¡Doble baja!";
                    sub = m.Actor;
                    break;
                case AnnounceKind.Spree: title = $"¡{m.Actor} lleva una racha de {m.Count}!"; break;
                case AnnounceKind.Shutdown: title = "¡Racha cortada!"; sub = $"{m.Actor} acaba con la racha de {m.Count} de {m.Target}"; break;
                case AnnounceKind.Executed: title = $"{m.Target} ha sido ejecutado"; break;
                case AnnounceKind.Ace: title = "¡Ace!"; sub = $"El equipo {team} no deja a nadie en pie"; break;
                case AnnounceKind.TurretDestroyed:
                    title = $"¡El equipo {team} destruye una torreta!";
                    sub = m.Actor;
                    break;
                case AnnounceKind.NexusDestroyed:
                    title = $"¡El equipo {team} destruye el nexo!";
                    sub = $"Aparece el jefe final: {m.Target} (nivel {m.Count})";
                    break;
                case AnnounceKind.BossSlain:
                    title = $"¡Victoria del equipo {team}!";
                    sub = string.IsNullOrEmpty(m.Actor) ? "El jefe ha caido" : $"{m.Actor} derrota al jefe";
                    break;
                case AnnounceKind.Protected:
                    // Count is reused here: 1 marks the nexus, any other value a turret.
                    title = m.Count == 1 ? "El nexo esta protegido" : "Esta torreta esta protegida";
                    sub = m.Count == 1 ? "Antes caen las torretas de su base" : "Antes cae una torreta de carril";
                    break;
                // An unknown kind changes nothing, not even a banner already showing.
                default: return;
            }
            // A new announcement replaces any banner on screen and restarts its four seconds; the
            // title takes the actor's team colour.
            _instance._banner.text = title;
            _instance._banner.color = TeamColor(m.ActorTeam);
            _instance._bannerSub.text = sub;
            _instance._bannerPanel.SetActive(true);
            _instance._bannerUntil = Time.unscaledTime + BannerSeconds;
        }

        static uint LocalId()
        {
            NetworkUser user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            return user ? user.netId.Value : 0u;
        }

        internal static void LocalAlert(string text)
        {
            if (!Ready()) return;
            _instance._alert.text = text;
            _instance._alert.gameObject.SetActive(true);
            // A newer alert overwrites the text and restarts the two-second timer.
            _instance._alertUntil = Time.unscaledTime + AlertSeconds;
        }

        /// <summary>Loads the game's font once; without it the texts keep TextMeshPro's default.</summary>
        internal static void EnsureFont()
        {
            if (_fontTried) return;
            _fontTried = true;
            // WaitForCompletion blocks until the load ends; on an exception _font stays null and
            // MakeText keeps TextMeshPro's own font.
            try { _font = Addressables.LoadAssetAsync<TMP_FontAsset>(FontKey).WaitForCompletion(); }
            catch (Exception e) { LaneClashPlugin.Log.LogWarning($"[hud] fuente {FontKey}: {e.Message}"); }
        }

        /// <summary>
        /// A coloured rectangle whose pivot sits on its anchor, so position and size are reference
        /// pixels from that anchor. Only panels that ask for it catch clicks.
        /// </summary>
        internal static Image MakePanel(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Vector2 size, Color color, bool blocksClicks)
        {
            var img = Placed(parent, name, anchorMin, anchorMax, position, size).AddComponent<Image>();
            img.color = color;
            img.raycastTarget = blocksClicks;
            return img;
        }

        /// <summary>A label placed like MakePanel; it never catches clicks and does not wrap.</summary>
        internal static TextMeshProUGUI MakeText(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Vector2 size, float fontSize, TextAlignmentOptions alignment)
        {
            var t = Placed(parent, name, anchorMin, anchorMax, position, size).AddComponent<TextMeshProUGUI>();
            if (_font) t.font = _font;
            t.fontSize = fontSize;
            t.alignment = alignment;
            t.color = CText;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            return t;
        }

        static GameObject Placed(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // With worldPositionStays false the new object's local scale stays 1 under the scaled
            // canvas instead of being adjusted to keep a world size.
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            // The pivot matches anchorMin, so anchor (1,1) with position (-16,-180) puts the
            // element's top-right corner 16 pixels left of and 180 below the screen's top-right
            // corner.
            r.pivot = anchorMin;
            r.anchoredPosition = position;
            // With anchorMin equal to anchorMax, as in every call in this class, sizeDelta is the
            // element's full size.
            r.sizeDelta = size;
            return go;
        }
    }
}
