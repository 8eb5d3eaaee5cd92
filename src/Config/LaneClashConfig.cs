/*
 * Holds the mode's settings as static BepInEx config entries and binds each one in Init to a
 * section and key of the given ConfigFile, with a default value and a Spanish description. Every
 * field stays null until Init runs, so Init must be called before any code reads a .Value. The
 * settings cover team mapping, respawn timing, the nexus, the boss, turrets, minion waves, bots,
 * the shop and kill rewards. Init only binds entries and enforces none of the rules the
 * descriptions state, such as the red team index differing from the blue one.
 */
using BepInEx.Configuration;
using RoR2;

namespace LaneClash.Config
{
    internal static class LaneClashConfig
    {
        /// <summary>
        /// Game TeamIndex that each side maps to; the defaults are Player for blue and Lunar for
        /// red.
        /// </summary>
        internal static ConfigEntry<TeamIndex> BlueTeamIndex;
        internal static ConfigEntry<TeamIndex> RedTeamIndex;
        /// <summary>
        /// Separate from BotTeamSize: this defaults to 3, while BotTeamSize, which counts players
        /// plus bots, defaults to 2.
        /// </summary>
        internal static ConfigEntry<int> PlayersPerTeam;

        internal static ConfigEntry<string> StartScene; // "" = la escena que elija el juego

        /// <summary>
        /// Respawn timing in seconds, with defaults of 8, 2.5 and 45; if the time grows linearly as
        /// the descriptions say, the 45 s ceiling is reached after about 14.8 minutes (8 + 2.5 ×
        /// 14.8 = 45).
        /// </summary>
        internal static ConfigEntry<float> RespawnBaseSeconds;
        internal static ConfigEntry<float> RespawnPerMinuteSeconds;
        internal static ConfigEntry<float> RespawnMaxSeconds;

        internal static ConfigEntry<float> NexusMaxHealth;

        /// <summary>
        /// Boss tuning: a leash radius in metres from the boss's spawn point, and a health
        /// multiplier where 1 leaves health unchanged.
        /// </summary>
        internal static ConfigEntry<float> BossLeashRadius;
        internal static ConfigEntry<float> BossHealthMultiplier;
        /// <summary>
        /// Each pool is a single string of comma-separated master names, with two names per tier by
        /// default; the descriptions give tier 1 for short or even matches, tier 2 for long ones
        /// and tier 3 for dominant teams.
        /// </summary>
        internal static ConfigEntry<string> BossPoolTier1;
        internal static ConfigEntry<string> BossPoolTier2;
        internal static ConfigEntry<string> BossPoolTier3;

        internal static ConfigEntry<float> TurretMaxHealth;
        internal static ConfigEntry<float> TurretRange;
        internal static ConfigEntry<float> TurretDamage;
        /// <summary>
        /// This is a fraction of base damage per minute, not a flat amount: 0.08 means +8% per
        /// minute, so the default 24 becomes about 24 × 1.8 = 43.2 after ten minutes if the growth
        /// is linear.
        /// </summary>
        internal static ConfigEntry<float> TurretDamagePerMinute;
        internal static ConfigEntry<float> TurretFireInterval;

        /// <summary>
        /// A turret closer than this distance to its own team's nexus counts as a base turret; the
        /// default is 90 m.
        /// </summary>
        internal static ConfigEntry<float> BaseTurretRadius;
        internal static ConfigEntry<float> TurretHeight;
        /// <summary>
        /// Model heights in metres; the turret's shot leaves from the top of its 13 m model.
        /// </summary>
        internal static ConfigEntry<float> NexusHeight;

        /// <summary>
        /// Wave timing in seconds: the first wave comes at 35 s, then one every 30 s.
        /// </summary>
        internal static ConfigEntry<float> FirstWaveDelay;
        internal static ConfigEntry<float> WaveIntervalSeconds;
        internal static ConfigEntry<int> MeleePerWave;
        internal static ConfigEntry<int> RangedPerWave;
        /// <summary>
        /// Zero turns cannon minions off, and zero is the default.
        /// </summary>
        internal static ConfigEntry<int> CannonEveryNWaves;
        internal static ConfigEntry<float> MinionSpawnGapSeconds;
        /// <summary>
        /// These are stack counts rather than percentages: per the descriptions one stack is +10%,
        /// so the default of 0.5 damage stacks per minute means +5% per minute.
        /// </summary>
        internal static ConfigEntry<float> MinionHpStacksPerMinute;
        internal static ConfigEntry<float> MinionDamageStacksPerMinute;
        /// <summary>
        /// Cap on living minions per team; per its description, when the cap is reached the whole
        /// wave is skipped rather than trimmed.
        /// </summary>
        internal static ConfigEntry<int> MaxMinionsPerTeam;

        internal static ConfigEntry<bool> FillWithBots;
        internal static ConfigEntry<int> BotTeamSize;
        /// <summary>
        /// Seconds between the free items each bot receives; 0 turns this off.
        /// </summary>
        internal static ConfigEntry<float> BotItemEverySeconds;

        /// <summary>
        /// Name of a Wwise event; an empty string means no sound is played.
        /// </summary>
        internal static ConfigEntry<string> TurretWarningSound;
        internal static ConfigEntry<float> ShopRange;
        /// <summary>
        /// A whole amount of gold every 10 s, which the description says scales with difficulty.
        /// </summary>
        internal static ConfigEntry<int> PassiveGoldPer10s;
        internal static ConfigEntry<float> MinionAggroRange;

        /// <summary>
        /// Reward gold amounts are whole numbers, while the two window settings below are in
        /// seconds.
        /// </summary>
        internal static ConfigEntry<int> KillGold;
        internal static ConfigEntry<int> AssistGold;
        internal static ConfigEntry<int> FirstBloodGold;
        internal static ConfigEntry<int> ShutdownGoldPerSpree;
        internal static ConfigEntry<int> TurretGold;
        /// <summary>
        /// The assist and multi-kill windows both default to 10 s.
        /// </summary>
        internal static ConfigEntry<float> AssistWindowSeconds;
        internal static ConfigEntry<float> MultiKillWindowSeconds;

        /// <summary>
        /// Binds every declared entry exactly once. The bind order differs from the declaration
        /// order, and some entries sit in a section apart from their neighbours, such as
        /// NexusHeight under Nexo among the turret entries.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            StartScene = cfg.Bind("Mapa", "EscenaInicial", "village",
                "Escena donde empieza Storm Survivors. 'village' = Shattered Abodes. Vacio = la que elija el juego.");
            BlueTeamIndex = cfg.Bind("Equipos", "EquipoAzul", TeamIndex.Player, "TeamIndex que usa el equipo azul.");
            // The description requires red to differ from blue, but nothing here checks it.
            RedTeamIndex = cfg.Bind("Equipos", "EquipoRojo", TeamIndex.Lunar, "TeamIndex que usa el equipo rojo. Debe ser distinto al azul.");
            PlayersPerTeam = cfg.Bind("Equipos", "JugadoresPorEquipo", 3, "Tamano de cada equipo (3 = 3v3).");

            RespawnBaseSeconds = cfg.Bind("Respawn", "BaseSegundos", 8f, "Tiempo de respawn al inicio de la partida.");
            RespawnPerMinuteSeconds = cfg.Bind("Respawn", "SegundosPorMinuto", 2.5f, "Cuanto sube el respawn por cada minuto de partida.");
            RespawnMaxSeconds = cfg.Bind("Respawn", "MaximoSegundos", 45f, "Tope del tiempo de respawn.");

            NexusMaxHealth = cfg.Bind("Nexo", "VidaMaxima", 12000f, "Vida del nexo.");

            BossLeashRadius = cfg.Bind("Boss", "RadioDeAnclaje", 45f,
                "Distancia maxima que el boss puede alejarse de su punto de spawn.");
            BossHealthMultiplier = cfg.Bind("Boss", "MultiplicadorDeVida", 1f,
                "Multiplica la vida del boss (ajuste fino de balance).");
            BossPoolTier1 = cfg.Bind("Boss", "PoolTier1", "ImpBossMaster,BeetleQueenMaster",
                "Masters (separados por coma) elegibles si la partida fue corta/pareja.");
            BossPoolTier2 = cfg.Bind("Boss", "PoolTier2", "TitanMaster,GrandparentMaster",
                "Masters elegibles si la partida fue larga (desgaste).");
            BossPoolTier3 = cfg.Bind("Boss", "PoolTier3", "VagrantMaster,MagmaWormMaster",
                "Masters elegibles si el equipo domino (muchas torretas sin perder ninguna).");

            TurretMaxHealth = cfg.Bind("Torretas", "VidaMaxima", 2500f, "Vida de cada torreta.");
            TurretRange = cfg.Bind("Torretas", "Alcance", 40f, "Alcance de ataque en metros.");
            TurretDamage = cfg.Bind("Torretas", "Dano", 24f, "Dano por disparo al inicio de la partida.");
            TurretDamagePerMinute = cfg.Bind("Torretas", "AumentoDanoPorMinuto", 0.08f,
                "Cuanto sube el dano por minuto de partida (0.08 = +8% por minuto).");
            BaseTurretRadius = cfg.Bind("Torretas", "RadioTorretasDeBase", 90f,
                "Torretas a menos de esta distancia de su nexo son 'de base': protegen al nexo y solo se pueden atacar cuando cae una exterior.");
            TurretHeight = cfg.Bind("Torretas", "AlturaModelo", 13f,
                "Altura del modelo de la torreta en metros (el disparo sale de su parte alta).");
            NexusHeight = cfg.Bind("Nexo", "Altura", 32f, "Altura del modelo del nexo en metros.");
            TurretFireInterval = cfg.Bind("Torretas", "IntervaloDisparo", 1.4f, "Segundos entre disparos.");

            FirstWaveDelay = cfg.Bind("Minions", "PrimeraOleadaSegundos", 35f, "Segundos hasta la primera oleada.");
            WaveIntervalSeconds = cfg.Bind("Minions", "IntervaloOleada", 30f, "Segundos entre oleadas (como en LoL: cada 30 s).");
            MeleePerWave = cfg.Bind("Minions", "CuerpoACuerpoPorOleada", 2, "Minions cuerpo a cuerpo por oleada y carril.");
            RangedPerWave = cfg.Bind("Minions", "ADistanciaPorOleada", 2, "Minions a distancia por oleada y carril.");
            CannonEveryNWaves = cfg.Bind("Minions", "CanonCadaNOleadas", 0,
                "Una de cada N oleadas trae ademas un minion cañon (grande y resistente). 0 = nunca.");
            MinionSpawnGapSeconds = cfg.Bind("Minions", "SegundosEntreMinions", 0.9f,
                "Los minions de una oleada salen de uno en uno, con esta separacion.");
            MinionHpStacksPerMinute = cfg.Bind("Minions", "VidaExtraPorMinuto", 1f,
                "Acumulaciones de vida extra por minuto de partida (1 = +10% por minuto).");
            MinionDamageStacksPerMinute = cfg.Bind("Minions", "DanoExtraPorMinuto", 0.5f,
                "Acumulaciones de dano extra por minuto de partida (0.5 = +5% por minuto).");
            FillWithBots = cfg.Bind("Bots", "RellenarConBots", true,
                "Rellena los equipos con bots (survivors controlados por la IA del mod) hasta TamanoEquipo.");
            BotTeamSize = cfg.Bind("Bots", "TamanoEquipo", 2,
                "Tamano de cada equipo contando jugadores y bots (2 = con un jugador: 1 bot aliado y 2 enemigos).");
            BotItemEverySeconds = cfg.Bind("Bots", "ObjetoCadaSegundos", 60f,
                "Cada cuantos segundos recibe un objeto cada bot (simula que compran). 0 = nunca.");
            MaxMinionsPerTeam = cfg.Bind("Minions", "MaximoVivosPorEquipo", 30,
                "Tope de minions vivos por equipo; si se llega, la oleada no sale (evita que se acumulen).");
            TurretWarningSound = cfg.Bind("Torretas", "SonidoAviso", "Play_UI_levelUp_enemy",
                "Sonido (evento de Wwise de RoR2) al entrar en el rango de una torreta enemiga. Vacio = sin sonido.");
            ShopRange = cfg.Bind("Tienda", "Alcance", 45f,
                "Metros alrededor de tu punto de aparicion donde se puede comprar (muerto tambien se puede).");
            PassiveGoldPer10s = cfg.Bind("Tienda", "OroPasivoCada10s", 10,
                "Oro base que recibe cada jugador cada 10 segundos (escala con la dificultad).");
            MinionAggroRange = cfg.Bind("Minions", "RangoDeAgresion", 25f,
                "Distancia a la que un minion deja el carril para atacar a un enemigo.");
            KillGold = cfg.Bind("Recompensas", "OroPorKill", 25, "Oro base por matar a un jugador (25 = un cofre pequeno).");
            AssistGold = cfg.Bind("Recompensas", "OroPorAsistencia", 10, "Oro base por asistencia.");
            FirstBloodGold = cfg.Bind("Recompensas", "OroPrimeraSangre", 15, "Oro base extra por la primera sangre.");
            ShutdownGoldPerSpree = cfg.Bind("Recompensas", "OroPorRachaCortada", 6, "Oro base extra por cada kill de la racha que cortas.");
            TurretGold = cfg.Bind("Recompensas", "OroPorTorreta", 20, "Oro base para cada jugador del equipo que destruye una torreta.");
            AssistWindowSeconds = cfg.Bind("Recompensas", "VentanaAsistenciaSegundos", 10f,
                "Si danaste a la victima en estos segundos antes de su muerte, cuenta como asistencia.");
            MultiKillWindowSeconds = cfg.Bind("Recompensas", "VentanaMultikillSegundos", 10f,
                "Segundos maximos entre kills para contar doble, triple, etc.");
        }
    }
}
