/*
 * Client-side shop window drawn on its own screen-space overlay canvas. The static Tick creates a
 * single persistent ShopUi while a LaneClash run is on and destroys it otherwise; after any
 * exception it switches the shop off for good. While the window is open, Update reads keys: B
 * toggles, Escape closes, the arrows cycle pages and the digit keys buy the row they label. Buy
 * sends the purchase to the server as an lc_comprar console command and records the item's current
 * count. CheckPending then reports success when that count rises, or failure after 1.6 seconds.
 */
using System;
using LaneClash.Match;
using LaneClash.Systems;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LaneClash.UI
{
    /// <summary>
    /// Shop window (press B) on its own overlay Canvas. Purchases are sent to
    /// the server as a console command and confirmed by watching the inventory.
    /// If creating or tearing down the shop fails, it shuts itself off.
    /// </summary>
    internal class ShopUi : MonoBehaviour
    {
        /// <summary>
        /// One row per digit key in DigitKeys; a page with more entries shows and sells only its
        /// first ten.
        /// </summary>
        const int Rows = 10;

        readonly Image[] _icons = new Image[Rows];
        readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[Rows];
        readonly Image[] _rowBg = new Image[Rows];

        /// <summary>
        /// _failed is only ever set and never cleared, so once Tick hits an exception the shop
        /// stays off for the rest of the process.
        /// </summary>
        static ShopUi _instance;
        static bool _failed;
        Canvas _canvas;
        GameObject _panel;
        TextMeshProUGUI _title, _gold, _status, _hint, _closedHint;
        bool _open;
        int _page;
        /// <summary>
        /// Seconds until the next periodic Refresh, counted down in unscaled time.
        /// </summary>
        float _refresh;
        /// <summary>
        /// The entry awaiting confirmation; null means no purchase is in flight.
        /// </summary>
        Shop.Entry _pending;
        /// <summary>
        /// Permanent count of that item when the purchase was sent; any increase counts as success.
        /// </summary>
        int _pendingCount;
        uint _pendingMoney;
        /// <summary>
        /// Unscaled time after which the purchase is reported as failed.
        /// </summary>
        float _pendingUntil;

        static readonly Color CPanel = new Color(0.067f, 0.082f, 0.102f, 0.90f);
        static readonly Color CRow = new Color(1f, 1f, 1f, 0.05f);
        static readonly Color CGold = new Color(0.980f, 0.780f, 0.459f);
        static readonly Color CText = new Color(0.91f, 0.90f, 0.87f);
        static readonly Color CMuted = new Color(0.55f, 0.55f, 0.52f);
        static readonly Color CGood = new Color(0.55f, 0.85f, 0.55f);
        static readonly Color CBad = new Color(0.94f, 0.58f, 0.58f);

        /// <summary>
        /// Row i answers to DigitKeys[i], so the tenth row uses 0, matching the label built in
        /// Refresh.
        /// </summary>
        static readonly KeyCode[] DigitKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0,
        };

        internal static void Tick()
        {
            if (_failed) return;
            try
            {
                bool on = LaneClashMatch.IsLaneClashRun;
                if (on && !_instance)
                    Create();
                else if (!on && _instance)
                {
                    // Leaving the run destroys the window, so the next run builds a fresh one that
                    // starts closed on page 0.
                    Destroy(_instance.gameObject);
                    _instance = null;
                }
            }
            catch (Exception e)
            {
                _failed = true;
                LaneClashPlugin.Log.LogError($"[tienda] error, se desactiva la tienda: {e}");
                // Any partly built shop is destroyed so no broken window stays on screen.
                if (_instance) Destroy(_instance.gameObject);
                _instance = null;
            }
        }

        static void Create()
        {
            LaneClashHud.EnsureFont();
            var go = new GameObject("LaneClashShop");
            // Survives scene loads, so a stage change does not remove the shop; only Tick destroys
            // it.
            DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 7;
            var scaler = go.AddComponent<CanvasScaler>();
            // Scales from a 1920x1080 layout, weighting width and height equally, so the sizes
            // used in Build hold at that resolution.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            _instance = go.AddComponent<ShopUi>();
            _instance._canvas = canvas;
            _instance.Build();
        }

        void Build()
        {
            // Left half of the screen, centered vertically.
            var left = new Vector2(0f, 0.5f);
            var panelImg = LaneClashHud.MakePanel(transform, "Panel", left, left,
                new Vector2(40, 0), new Vector2(640, 690), CPanel, true);
            _panel = panelImg.gameObject;

            _title = LaneClashHud.MakeText(_panel.transform, "Title", new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(20, -14), new Vector2(420, 40), 30, TextAlignmentOptions.Left);
            _gold = LaneClashHud.MakeText(_panel.transform, "Gold", new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-20, -14), new Vector2(200, 40), 30, TextAlignmentOptions.Right);
            _gold.color = CGold;
            _hint = LaneClashHud.MakeText(_panel.transform, "Hint", new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(20, -56), new Vector2(600, 28), 20, TextAlignmentOptions.Left);
            _hint.color = CMuted;
            _hint.text = "1-9, 0 comprar  ·  ← → cambiar de página  ·  B cerrar";

            for (int i = 0; i < Rows; i++)
            {
                // Rows step down by 52 from -92, so row 9 gets y = -560.
                float y = -92 - i * 52;
                var bg = LaneClashHud.MakePanel(_panel.transform, "Row" + i, new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(14, y), new Vector2(612, 48), CRow, false);
                _rowBg[i] = bg;

                // Created with a RectTransform so the cast below succeeds.
                var iconGo = new GameObject("Icon", typeof(RectTransform));
                iconGo.transform.SetParent(bg.transform, false);
                var ir = (RectTransform)iconGo.transform;
                ir.anchorMin = ir.anchorMax = new Vector2(0, 0.5f);
                ir.pivot = new Vector2(0, 0.5f);
                ir.anchoredPosition = new Vector2(8, 0);
                ir.sizeDelta = new Vector2(44, 44);
                var icon = iconGo.AddComponent<Image>();
                icon.raycastTarget = false;
                _icons[i] = icon;
                _labels[i] = LaneClashHud.MakeText(bg.transform, "Label", new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                    new Vector2(58, 0), new Vector2(548, 44), 24, TextAlignmentOptions.Left);
            }

            _status = LaneClashHud.MakeText(_panel.transform, "Status", new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(20, 12), new Vector2(600, 32), 22, TextAlignmentOptions.Left);

            // Starts closed with only the small [B] hint visible; SetOpen flips between the two.
            _panel.SetActive(false);

            _closedHint = LaneClashHud.MakeText(transform, "ShopHint", new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 120), new Vector2(360, 34), 24, TextAlignmentOptions.Center);
            _closedHint.text = "<color=#FAC775>[B]</color> Tienda";
        }

        /// <summary>
        /// Order matters here. B is read before the open check so it works while closed. Everything
        /// after it, purchase confirmation included, runs only while the window is open, so a
        /// pending purchase waits until the window is reopened.
        /// </summary>
        void Update()
        {
            if (!LaneClashMatch.IsLaneClashRun) return;

            if (Input.GetKeyDown(KeyCode.B)) Toggle();
            if (!_open) return;

            if (Input.GetKeyDown(KeyCode.Escape)) { SetOpen(false); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                // Pages wrap both ways: with three titles, right from page 2 gives 0, and left
                // from page 0 gives (0 + 3 - 1) % 3 = 2.
                _page = (_page + 1) % Shop.PageTitles.Length;
                Refresh();
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                _page = (_page + Shop.PageTitles.Length - 1) % Shop.PageTitles.Length;
                Refresh();
            }

            var list = Shop.Page(_page);
            // Only rows that hold an entry respond: with 4 entries, keys 5 through 0 do nothing.
            for (int i = 0; i < Rows && i < list.Count; i++)
                if (Input.GetKeyDown(DigitKeys[i])) Buy(list[i]);

            _refresh -= Time.unscaledDeltaTime;
            // Refreshes every 0.2 seconds while open so gold, counts and affordability keep up,
            // besides the immediate refreshes on opening and on page changes.
            if (_refresh <= 0f)
            {
                _refresh = 0.2f;
                Refresh();
            }
            CheckPending();
        }

        void Toggle() => SetOpen(!_open);

        void SetOpen(bool open)
        {
            _open = open;
            _panel.SetActive(open);
            if (_closedHint) _closedHint.gameObject.SetActive(!open);
            // Opening clears the last purchase message and refreshes at once rather than waiting
            // for the timer.
            if (open) { _status.text = ""; Refresh(); }
        }

        /// <summary>
        /// Row tint by the entry's page value (1 green, 2 red, anything else grey), with alpha 0.16
        /// when affordable and 0.06 otherwise.
        /// </summary>
        static Color TierColor(int page, bool afford)
        {
            Color c = page switch
            {
                1 => new Color(0.35f, 0.80f, 0.35f),
                2 => new Color(0.85f, 0.25f, 0.25f),
                _ => new Color(0.85f, 0.85f, 0.85f),
            };
            c.a = afford ? 0.16f : 0.06f;
            return c;
        }

        /// <summary>
        /// Null when there is no local user or it has no cached master.
        /// </summary>
        static CharacterMaster LocalMaster() => LocalUserManager.GetFirstLocalUser()?.cachedMaster;

        void Buy(Shop.Entry e)
        {
            var user = LocalUserManager.GetFirstLocalUser();
            var master = LocalMaster();
            // Without a local network user, master and inventory, nothing is sent and no pending
            // state is set.
            if (user == null || user.currentNetworkUser == null || !master || !master.inventory) return;

            _pending = e;
            _pendingCount = master.inventory.GetItemCountPermanent(e.Def);
            _pendingMoney = master.money;
            // Gives the server 1.6 seconds of unscaled time to grant the item before CheckPending
            // reports failure.
            _pendingUntil = Time.unscaledTime + 1.6f;
            _status.color = CMuted;
            _status.text = "Comprando…";
            // The outcome is read back from the inventory in CheckPending, not from this command.
            RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, "lc_comprar " + e.Name, false);
        }

        void CheckPending()
        {
            if (_pending == null) return;
            var master = LocalMaster();
            // Success is tested before the deadline, so a grant that lands just as time runs out
            // still counts. For example, a baseline of 2 and an inventory now at 3 is a purchase.
            if (master && master.inventory && master.inventory.GetItemCountPermanent(_pending.Def) > _pendingCount)
            {
                _status.color = CGood;
                _status.text = "Comprado: " + Language.GetString(_pending.Def.nameToken);
                PlayLocal("Play_UI_coin");
                _pending = null;
            }
            else if (Time.unscaledTime > _pendingUntil)
            {
                // No increase within 1.6 seconds is shown as a failure, whatever the cause.
                _status.color = CBad;
                _status.text = "No se pudo comprar (¿oro? ¿estás en tu base?)";
                PlayLocal("Play_UI_insufficient_funds");
                _pending = null;
            }
        }

        static void PlayLocal(string sound)
        {
            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (body) Util.PlaySound(sound, body.gameObject);
        }

        void Refresh()
        {
            var master = LocalMaster();
            // With no master the shop shows 0 gold, which marks every row unaffordable unless its
            // price is 0.
            uint money = master ? master.money : 0;
            _title.text = $"Tienda · {Shop.PageTitles[_page]}  <size=70%><color=#8c8c85>({_page + 1}/{Shop.PageTitles.Length})</color></size>";
            _gold.text = money.ToString("N0") + " <size=70%>oro</size>";

            var list = Shop.Page(_page);
            for (int i = 0; i < Rows; i++)
            {
                bool used = i < list.Count;
                // Unused rows are hidden, so a short page leaves no stale entries from the
                // previous page.
                _rowBg[i].gameObject.SetActive(used);
                if (!used) continue;
                var e = list[i];
                int price = Shop.Price(e);
                int count = master && master.inventory ? master.inventory.GetItemCountPermanent(e.Def) : 0;
                bool afford = money >= (uint)price;

                var sprite = Shop.IconOf(e);
                _icons[i].sprite = sprite;
                // The Image is disabled when the entry has no icon, so it does not draw as a blank
                // block.
                _icons[i].enabled = sprite != null;
                _icons[i].preserveAspect = true;
                _rowBg[i].color = TierColor(e.Page, afford);

                // Row 9 is labelled 0 to match its Alpha0 key; the other rows show 1 to 9.
                string key = i == 9 ? "0" : (i + 1).ToString();
                string name = Language.GetString(e.Def.nameToken);
                string cost = afford ? $"<color=#FAC775>{price}</color>" : $"<color=#8c8c85>{price}</color>";
                string owned = count > 0 ? $"  <size=70%><color=#8c8c85>x{count}</color></size>" : "";
                _labels[i].text = $"<color=#8c8c85>{key}</color>  {name}{owned}  <size=80%>·</size>  {cost}";
                _labels[i].color = afford ? CText : CMuted;
            }
        }
    }
}
