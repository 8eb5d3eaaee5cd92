/*
 * Checks what a player sees and hears on the client in this game mode. Most tests start a match or
 * a lobby through Host and then act on it: they kill targets, move the player, press keys, type
 * commands or click named buttons. They then read the active canvases as text with Host.Screen,
 * and the log lines printed since Host.Mark with Host.Since. Host.Wait lets time pass, so many
 * checks first wait a set span for a refresh, a banner's lifetime or a rebuild to finish. The
 * scoreboard test alone skips the host and round-trips a ScoreMessage through a NetworkWriter and
 * a NetworkReader.
 */
using System.Linq;
using LaneClash.Config;
using LaneClash.Match;
using LaneClash.Net;
using LaneClash.Objectives;
using LaneClash.Teams;
using LaneClash.UI;
using RoR2;
using RoR2.UI;
using StandIn;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace LaneClash.Tests
{
    /// <summary>J15-J17, J19, J22: what reaches the client and what it shows: the HUD, the shop
    /// window, the lobby's team tab, the turret warning and the ally cards.</summary>
    public class ClientTests
    {
        /// <summary>
        /// The static constructor boots the host once, before the first test of this class runs, so
        /// the tests share that host and each starts its own match or lobby on it.
        /// </summary>
        static ClientTests() => Host.Boot();

        [Fact]
        public void KillsAndStructuresReachTheScoreboardThroughTheNetwork()
        {
            // Jugador is the local blue player and Rival is an opponent; one kill of Rival by the
            // player gives the 1/0/0 and 0/1/0 lines checked below.
            NetworkUser local = Host.Run(rivals: "Rival");
            CharacterBody player = Host.Body(local);
            Host.Kill(Host.Body(Game.User("Rival")), player);
            // Every red turret goes down before the red nexus; ToList copies the turret list
            // first, so the loop does not read the live sequence while the kills run.
            foreach (LaneClashStructure t in Host.Structures(LaneTeam.Red, StructureKind.Turret).ToList())
                Host.Kill(t.GetComponent<CharacterBody>(), player);
            Host.Kill(Host.Structures(LaneTeam.Red, StructureKind.Nexus).Single().GetComponent<CharacterBody>(), player);
            // The score reaches the screen through the network, so the wait gives it time to
            // arrive before the text is read.
            Host.Wait(0.6f);
            string screen = Host.Screen();
            // One kill gives blue 1 to red's 0. Blue keeps both turrets and its whole nexus, while
            // red, with 0 of 2 turrets and its nexus down, shows a named boss at full health in
            // that place.
            Assert.Contains("AZUL 1  ·  0 ROJO", screen);
            Assert.Contains("Azul: torretas 2/2  ·  nexo 100%", screen);
            Assert.Matches(@"Rojo: torretas 0/2  ·  jefe \w+ 100%", screen);
            Assert.Contains("Jugador (Commando)  1/0/0  ·  0 minions", screen);
            // Rival shows empty parentheses and, being dead, an 8 s respawn countdown.
            Assert.Contains("Rival ()  0/1/0  ·  0 minions  ·  reaparece en 8 s", screen);
        }

        [Fact]
        public void BannersFollowTheirKindAndExpireAndProtectionIsForItsTargetOnly()
        {
            NetworkUser local = Host.Run(rivals: "Rival");
            // A MultiKill banner with count 3 reads as a triple kill; it is gone after 4.1 s, so
            // its lifetime is shorter than that.
            LaneNet.Announce(AnnounceKind.MultiKill, LaneTeam.Red, "Rival", "Jugador", count: 3);
            Assert.Contains("¡Triple baja!", Host.Screen());
            Host.Wait(4.1f);
            Assert.DoesNotContain("¡Triple baja!", Host.Screen());

            // A Protected notice shows only for the player whose netId is targetId: aimed at Rival
            // it shows nothing here, and aimed at the local player it shows, even with count 0.
            LaneNet.Announce(AnnounceKind.Protected, LaneTeam.Red, targetId: Game.User("Rival").netId.Value, count: 1);
            Assert.DoesNotContain("protegid", Host.Screen());
            LaneNet.Announce(AnnounceKind.Protected, LaneTeam.Blue, targetId: local.netId.Value, count: 0);
            Assert.Contains("Esta torreta esta protegida", Host.Screen());

            // LocalAlert shows on this client only and clears within 2.1 s.
            LaneClashHud.LocalAlert("Aviso de prueba");
            Assert.Contains("Aviso de prueba", Host.Screen());
            Host.Wait(2.1f);
            Assert.DoesNotContain("Aviso de prueba", Host.Screen());
        }

        [Fact]
        public void ScoreboardSendsAtMost255Rows()
        {
            // Built by hand, without the host: 300 rows go in but only the first 255 come back, in
            // order and with their fields, and the boss name and nexus share still decode.
            var sent = new ScoreMessage { BlueBossName = "Titan", RedNexus = 0.5f };
            for (int i = 0; i < 300; i++) sent.Players.Add(new PlayerRow { Id = (uint)i, Name = "p" + i, Kills = 7 });
            var writer = new NetworkWriter();
            sent.Serialize(writer);
            var received = new ScoreMessage();
            received.Deserialize(new NetworkReader(writer.ToArray()));
            Assert.Equal(255, received.Players.Count);
            Assert.Equal("p254", received.Players[254].Name);
            Assert.Equal(7, received.Players[254].Kills);
            Assert.Equal("Titan", received.BlueBossName);
            Assert.Equal(0.5f, received.RedNexus);
            // BlueNexus was never set on the sent message and reads back as -1.
            Assert.Equal(-1f, received.BlueNexus);
        }

        [Fact]
        public void BuyingAtBaseTakesTheScaledPriceAndGivesTheItem()
        {
            NetworkUser local = Host.Run();
            local.master.GiveMoney(100);
            // The name is typed in lower case yet matches Syringe; 100 gold less the scaled price
            // leaves 40, so the price here is 60.
            Game.Submit(local, "lc_comprar syringe");
            Assert.Equal(1, local.master.inventory.GetItemCountPermanent(ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Syringe"))));
            Assert.Equal(40u, local.master.money);
        }

        [Fact]
        public void ShopRefusesAwayFromBaseOrShortOfGoldServesTheDeadAndIsShutOutsideAMatch()
        {
            NetworkUser local = Host.Run();
            ItemDef crowbar = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Crowbar"));
            local.master.GiveMoney(100);
            // (80, 0, 30) is away from the blue base, so the Crowbar buy there is refused. At the
            // blue spawn the Missile buy is refused for gold: the player holds 100 and is 40
            // short, so it costs 140.
            Game.Goto(local, new Vector3(80, 0, 30));
            int mark = Host.Mark();
            Game.Submit(local, "lc_comprar Crowbar");
            Game.Goto(local, MapAnchors.SpawnPos(LaneTeam.Blue));
            Game.Submit(local, "lc_comprar Missile");
            // Only chat lines are compared, in order: one refusal for place, one for gold.
            Assert.Equal(new[] { "[Chat] [Tienda] Jugador: tienes que estar en tu base para comprar.",
                "[Chat] [Tienda] Jugador: te faltan 40 de oro para Missile." }, Host.Since(mark).Where(l => l.StartsWith("[Chat]")));

            Game.Goto(local, new Vector3(80, 0, 30));
            // A dead player may buy away from base: after Suicide at the same far spot, the
            // Crowbar buy goes through.
            Host.Body(local).healthComponent.Suicide();
            Game.Submit(local, "lc_comprar Crowbar");
            Assert.Equal(1, local.master.inventory.GetItemCountPermanent(crowbar));

            // Back in the lobby the command prints nothing at all; Assert.Empty checks every log
            // line after the mark, not just chat.
            Host.Lobby();
            mark = Host.Mark();
            Game.Submit(Host.Local, "lc_comprar Crowbar");
            Assert.Empty(Host.Since(mark));
        }

        [Fact]
        public void ShopWindowOpensWithBChangesPageAndBuysWithDigits()
        {
            NetworkUser local = Host.Run();
            // The HUD shows the B key hint during a match, and B opens the shop on the first of
            // its three pages.
            Assert.Contains("[B] Tienda", Host.Screen());
            Game.Press(KeyCode.B);
            Assert.Contains("Tienda · Comunes  (1/3)", Host.Screen());
            // 60 gold is exactly the Syringe price seen in the buy test, so digit 1 buys it and
            // leaves nothing for digit 2.
            local.master.GiveMoney(60);
            int mark = Host.Mark();
            Game.Press(KeyCode.Alpha1);
            Host.Wait(0.1f);
            Assert.Contains("Comprado: Syringe", Host.Screen());
            // The purchase also plays the coin sound, which shows up as a log line.
            Assert.Contains("[sonido] Play_UI_coin", Host.Since(mark));
            Game.Press(KeyCode.Alpha2);
            Host.Wait(1.7f);
            Assert.Contains("No se pudo comprar (¿oro? ¿estás en tu base?)", Host.Screen());
            // The right arrow moves to page 2 of 3, and pressing B a second time closes the
            // window.
            Game.Press(KeyCode.RightArrow);
            Host.Wait(0.1f);
            Assert.Contains("Tienda · Poco comunes  (2/3)", Host.Screen());
            Game.Press(KeyCode.B);
            Assert.DoesNotContain("Tienda ·", Host.Screen());
        }

        [Fact]
        public void TeamTabSitsBesideTheLoadoutTabAndItsButtonsSendTheCommands()
        {
            // Host.Lobby gives a character select screen of the usual shape; the wait lets the
            // team tab be built.
            NetworkUser local = Host.Lobby();
            Host.Wait(0.6f);
            Transform tab = GameObject.Find("LC_TeamHeaderButton").transform;
            // The tab becomes the sibling right after LoadoutHeader: with LoadoutHeader at index
            // 3, the tab sits at 4.
            Assert.Equal(GameObject.Find("LoadoutHeader").transform.GetSiblingIndex() + 1, tab.GetSiblingIndex());
            // Clicking the tab swaps the shown page: the team page's text appears and the loadout
            // page's text is gone.
            Assert.True(StandIn.Screen.Click("LC_TeamHeaderButton"));
            Assert.Contains("Elige tu equipo", Host.Screen());
            Assert.DoesNotContain("Habilidades y aspecto", Host.Screen());
            StandIn.Screen.Click("LC_Btn_Rojo");
            Assert.Equal(LaneTeam.Red, TeamAssignment.GetTeam(local));
            int bots = LaneClashConfig.BotTeamSize.Value;
            Host.Set(LaneClashConfig.BotTeamSize, bots);
            // The + button raises the bot team size by one, and the page's text follows the chosen
            // team.
            StandIn.Screen.Click("LC_Btn_+");
            Assert.Equal(bots + 1, LaneClashConfig.BotTeamSize.Value);
            Assert.Contains("Tu equipo: rojo", Host.Screen());
            // While the tab is in place, the floating LaneClashLobby panel is not made.
            Assert.Null(GameObject.Find("LaneClashLobby"));
        }

        [Fact]
        public void FloatingTeamPanelOnlyWhileTheTabCannotBeBuilt()
        {
            Host.Run();
            // A lobby without the usual shape, so the tab cannot be built. The panel is still
            // absent at 3 s and present by 5 s, with its own Tab and BtnRojo buttons.
            NetworkUser local = Host.Lobby(shaped: false);
            Host.Wait(3f);
            Assert.Null(GameObject.Find("LaneClashLobby"));
            Host.Wait(2f);
            Assert.True(StandIn.Screen.Click("Tab"));
            Assert.True(StandIn.Screen.Click("BtnRojo"));
            Assert.Equal(LaneTeam.Red, TeamAssignment.GetTeam(local));

            // A loadout page that is no UI rect breaks the tab halfway: it is taken down and the panel stays.
            HGHeaderNavigationController nav = Object.FindObjectOfType<HGHeaderNavigationController>();
            GameObject loadoutPage = nav.headers[1].headerRoot;
            nav.headers[1].headerRoot = new GameObject("LoadoutRoot");
            Object.FindObjectOfType<CharacterSelectController>().loadoutHeaderButton = GameObject.Find("LoadoutHeader");
            Host.Wait(0.6f);
            Assert.Null(GameObject.Find("LC_TeamHeaderButton"));
            Assert.Null(GameObject.Find("LC_TeamRoot"));
            Assert.NotNull(GameObject.Find("LaneClashLobby"));

            // Putting the real page back is enough: within 0.6 s the tab is built again and the
            // floating panel is removed.
            nav.headers[1].headerRoot = loadoutPage;
            Host.Wait(0.6f);
            Assert.NotNull(GameObject.Find("LC_TeamHeaderButton"));
            Assert.Null(GameObject.Find("LaneClashLobby"));
        }

        [Fact]
        public void EnteringAnEnemyTurretsRangeWarnsOncePerEntry()
        {
            NetworkUser local = Host.Run();
            // A point 30 units along z from a red turret counts as inside its range; the warning
            // is on screen 0.3 s after arriving.
            Vector3 turret = Host.Structures(LaneTeam.Red, StructureKind.Turret).First().transform.position;
            int mark = Host.Mark();
            Game.Goto(local, turret + new Vector3(0, 0, 30));
            Host.Wait(0.3f);
            Assert.Contains("¡Rango de torreta enemiga!", Host.Screen());
            // Staying 1 s longer in range plays no second sound; leaving for the blue spawn and
            // coming back plays one more, so two in all.
            Host.Wait(1f);
            Game.Goto(local, MapAnchors.SpawnPos(LaneTeam.Blue));
            Host.Wait(0.3f);
            Game.Goto(local, turret + new Vector3(0, 0, 30));
            Host.Wait(0.3f);
            Assert.Equal(2, Host.Since(mark).Count(l => l == "[sonido] Play_UI_levelUp_enemy"));
        }

        [Fact]
        public void AllyCardsAreHiddenInThisModeOnly()
        {
            // The same HUD check runs in this mode and in ClassicRun: the Aliados cards are absent
            // in the first and present in the second, each after 0.6 s.
            Host.Run();
            Host.Wait(0.6f);
            Assert.DoesNotContain("Aliados", Host.Screen());
            Host.Run(mode: "ClassicRun");
            Host.Wait(0.6f);
            Assert.Contains("Aliados", Host.Screen());
        }
    }
}
