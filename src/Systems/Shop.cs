/*
 * Sells the items named in Names through the lc_comprar console command, which runs on the server.
 * The list of entries is built on first access: each name is looked up in ItemCatalog, only Tier1,
 * Tier2 and Tier3 items are kept, and each gets a page and a base price. Page filters entries for
 * display, IconOf finds an icon once from up to three sources, and Price scales the base price by
 * the run's difficulty. CCBuy checks the match, buyer, item, team, position and gold in that
 * order, and only then takes the gold and gives one item.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using LaneClash.Net;
using LaneClash.Match;
using LaneClash.Config;
using LaneClash.Teams;

namespace LaneClash.Systems
{
    // Tienda de LaneClash: comando de consola lc_comprar, que se ejecuta en el
    // servidor. Solo se compra en la propia base (si se esta vivo) y con el oro
    // del comprador; el precio escala con la dificultad de la partida.
    internal static class Shop
    {
        internal class Entry
        {
            /// <summary>
            /// Find compares names without regard to case, so lc_comprar crowbar matches Crowbar.
            /// </summary>
            public string Name;            // nombre interno (catalogo)
            public ItemDef Def;
            public int BasePrice;
            public int Page;               // 0 comunes, 1 poco comunes, 2 legendarios
            public Sprite Icon;
            /// <summary>
            /// IconTried records that a load was already attempted, so a missing icon is not looked
            /// up again on every call.
            /// </summary>
            public bool IconTried;
        }

        // Objetos a la venta (se construye la primera vez que se pide)
        private static List<Entry> _entries;
        internal static List<Entry> Entries
        {
            // Build runs on the first read, so the catalog lookups happen then rather than when
            // the plugin loads.
            get { if (_entries == null) Build(); return _entries; }
        }

        internal static readonly string[] PageTitles = {
            "Comunes", "Poco comunes", "Legendarios"
        };

        /// <summary>
        /// Returns a new list on each call, in the order of Names.
        /// </summary>
        internal static List<Entry> Page(int page)
        {
            List<Entry> l = new List<Entry>();
            foreach (Entry e in Entries) if (e.Page == page) l.Add(e);
            return l;
        }

        private static void Build()
        {
            _entries = new List<Entry>();
            foreach (string n in Names)
            {
                ItemIndex idx = ItemCatalog.FindItemIndex(n);
                // Names that are not in the catalog are skipped without a message.
                if (idx == ItemIndex.None) continue;
                ItemDef def = ItemCatalog.GetItemDef(idx);
                if (def == null) continue;
                Entry e = new Entry { Name = n, Def = def };
                // The tier sets both the page and the base price: 60 for page 0, 140 for page 1
                // and 360 for page 2. Items of any other tier are left out.
                if (def.tier == ItemTier.Tier1)
                { e.Page = 0; e.BasePrice = 60; }
                else if (def.tier == ItemTier.Tier2)
                { e.Page = 1; e.BasePrice = 140; }
                else if (def.tier == ItemTier.Tier3)
                { e.Page = 2; e.BasePrice = 360; }
                else continue;
                _entries.Add(e);
            }
            LaneClashPlugin.Log.LogInfo($"[tienda] {_entries.Count} objetos a la venta.");
        }

        // Icono del objeto; se intenta cargar una sola vez
        internal static Sprite IconOf(Entry e)
        {
            // Once an attempt has been made, the stored result is returned, even if it is null.
            if (e.Icon != null || e.IconTried) return e.Icon;
            e.IconTried = true;
            try
            {
                e.Icon = e.Def.pickupIconSprite;
                var t = typeof(ItemDef);
                if (e.Icon == null)
                {
                    // The lookup uses reflection, so it works whether or not ItemDef has a
                    // parameterless GetIcon method.
                    var m = t.GetMethod("GetIcon", Type.EmptyTypes);
                    if (m != null) e.Icon = m.Invoke(e.Def, null) as Sprite;
                }
                if (e.Icon == null)
                {
                    var f = t.GetField("pickupIconSpriteReference");
                    var r = f != null
                        ? f.GetValue(e.Def)
                            as UnityEngine.AddressableAssets.AssetReference
                        : null;
                    // An asset reference is used only when its key is valid, and the sprite is
                    // then loaded synchronously.
                    if (r != null && r.RuntimeKeyIsValid())
                        e.Icon = UnityEngine.AddressableAssets.Addressables
                            .LoadAssetAsync<Sprite>(r.RuntimeKey)
                            .WaitForCompletion();
                }
            }
            catch (Exception ex)
            {
                // IconTried is already true at this point, so after an exception the icon keeps
                // whatever was found before it and is not tried again.
                LaneClashPlugin.Log.LogWarning($"[tienda] sin icono para {e.Name}: {ex.Message}");
            }
            return e.Icon;
        }

        internal static int Price(Entry e)
        {
            // With no run in progress, the base price is used unchanged.
            return Run.instance ? Run.instance.GetDifficultyScaledCost(e.BasePrice) : e.BasePrice;
        }

        internal static Entry Find(string name)
        {
            foreach (Entry e in Entries)
                if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        [ConCommand(commandName = "lc_comprar", flags = ConVarFlags.ExecuteOnServer,
                    helpText = "Compra un objeto en la tienda de LaneClash: lc_comprar <NombreInterno>")]
        private static void CCBuy(ConCommandArgs args)
        {
            // The command runs on the server, and it does nothing when no LaneClash match is
            // active.
            if (!NetworkServer.active || !LaneClashMatch.Active) return;
            CharacterMaster buyer = args.senderMaster;
            if (!buyer || args.Count < 1) return;
            string who = MatchStats.NameOf(buyer);
            Entry entry = Find(args.GetArgString(0));
            // An unknown item name is ignored without any message.
            if (entry == null) return;

            LaneTeam team = TeamAssignment.GetTeam(buyer);
            if (team == LaneTeam.None) return;
            // Vivo, solo se compra cerca del punto de aparicion de su equipo
            CharacterBody body = buyer.GetBody();
            bool alive = body && body.healthComponent && body.healthComponent.alive;
            // The distance check applies only to living buyers, so a dead player can buy from
            // anywhere.
            if (alive && Vector3.Distance(body.footPosition, MapAnchors.SpawnPos(team))
                         > LaneClashConfig.ShopRange.Value)
            {
                LaneClashMatch.Say($"[Tienda] {who}: tienes que estar en tu base para comprar.");
                return;
            }

            // For example, with a price of 75 and 50 gold, the message says the buyer is 25 short.
            // The subtraction only happens when money is below price, so it cannot wrap around.
            uint price = (uint)Price(entry);
            if (buyer.money < price)
            {
                LaneClashMatch.Say($"[Tienda] {who}: te faltan " +
                                   $"{price - buyer.money} de oro para {Language.GetString(entry.Def.nameToken)}.");
                return;
            }
            Inventory inv = buyer.inventory;
            // Without an inventory the purchase stops before any gold is taken.
            if (!inv) return;
            // The gold is taken first and then one permanent copy of the item is given.
            buyer.money -= price;
            inv.GiveItemPermanent(entry.Def, 1);
            LaneClashPlugin.Log.LogInfo($"[tienda] {who} compra {entry.Name} por {price}.");
        }

        // Catalogo de la tienda, repartido por rareza.
        private static readonly string[] Names = {
            // Comunes
            "Syringe", "Crowbar", "Bear", "Medkit", "Hoof", "Feather",
            "SprintBonus", "PersonalShield", "Tooth", "CritGlasses", "Mushroom",
            "StickyBomb", "BleedOnHit", "ArmorPlate", "FlatHealth",
            "SprintOutOfCombat", "AttackSpeedOnCrit", "Infusion",
            // Poco comunes
            "Missile", "Bandolier", "UtilitySkillMagazine", "HealOnCrit",
            "ChainLightning", "IceRing", "FireRing", "ExplodeOnDeath",
            "Phasing", "IgniteOnKill", "TPHealingNova", "ArmorReductionOnHit",
            "Behemoth", "ShockNearby", "ExtraLife", "NovaOnHeal",
            // Legendarios
            "Clover", "BounceNearby", "HeadHunter", "KillEliteFrenzy",
            "AlienHead", "Icicle", "FallBoots", "Talisman"
        };
    }
}
