// Stand-in for the hook events generated for the game (On.RoR2.*): each event wraps the stand-in
// method it names. Hooks chain in order, the last one added running first and calling the one
// before it through orig, down to the stand-in's own body of the method.
using System;
using System.Linq;

namespace On.RoR2
{
    /// <summary>
    /// Each Call method folds the handlers of its event into one delegate around the given body and
    /// invokes it. A handler that never calls orig stops the chain, and its return value is what
    /// the caller gets. With no handlers, the body runs alone. Handlers run only when the imitated
    /// class routes a call through its Call method, whereas the game's generated hooks patch the
    /// method itself, so every caller, even one inside the game, goes through them.
    /// </summary>
    internal static class Chain
    {
        /// <summary>Folds the hooks of an event around orig; each wrap gets the previous link.</summary>
        internal static TOrig Build<TOrig, THook>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> wrap)
            where TOrig : Delegate where THook : Delegate
            => hooks == null ? orig : hooks.GetInvocationList().Cast<THook>().Aggregate(orig, (inner, h) => wrap(h, inner));
    }

    public static class Run
    {
        public delegate void orig_Start(global::RoR2.Run self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Run self);
        public static event hook_Start Start;
        internal static void CallStart(global::RoR2.Run self, orig_Start orig) =>
            Chain.Build(Start, orig, (h, o) => s => h(o, s))(self);

        public delegate void orig_BeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public delegate void hook_BeginGameOver(orig_BeginGameOver orig, global::RoR2.Run self, global::RoR2.GameEndingDef gameEndingDef);
        public static event hook_BeginGameOver BeginGameOver;
        internal static void CallBeginGameOver(global::RoR2.Run self, global::RoR2.GameEndingDef e, orig_BeginGameOver orig) =>
            Chain.Build(BeginGameOver, orig, (h, o) => (s, d) => h(o, s, d))(self, e);
    }

    public static class SceneDirector
    {
        public delegate void orig_PopulateScene(global::RoR2.SceneDirector self);
        public delegate void hook_PopulateScene(orig_PopulateScene orig, global::RoR2.SceneDirector self);
        public static event hook_PopulateScene PopulateScene;
        internal static void CallPopulateScene(global::RoR2.SceneDirector self, orig_PopulateScene orig) =>
            Chain.Build(PopulateScene, orig, (h, o) => s => h(o, s))(self);
    }

    public static class DirectorCore
    {
        public delegate UnityEngine.GameObject orig_TrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public delegate UnityEngine.GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);
        public static event hook_TrySpawnObject TrySpawnObject;
        internal static UnityEngine.GameObject CallTrySpawnObject(global::RoR2.DirectorCore self, global::RoR2.DirectorSpawnRequest r, orig_TrySpawnObject orig) =>
            Chain.Build(TrySpawnObject, orig, (h, o) => (s, q) => h(o, s, q))(self, r);
    }

    public static class Stage
    {
        public delegate void orig_RespawnCharacter(global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public delegate void hook_RespawnCharacter(orig_RespawnCharacter orig, global::RoR2.Stage self, global::RoR2.CharacterMaster characterMaster);
        public static event hook_RespawnCharacter RespawnCharacter;
        internal static void CallRespawnCharacter(global::RoR2.Stage self, global::RoR2.CharacterMaster m, orig_RespawnCharacter orig) =>
            Chain.Build(RespawnCharacter, orig, (h, o) => (s, c) => h(o, s, c))(self, m);

        public delegate UnityEngine.Transform orig_GetPlayerSpawnTransform(global::RoR2.Stage self);
        public delegate UnityEngine.Transform hook_GetPlayerSpawnTransform(orig_GetPlayerSpawnTransform orig, global::RoR2.Stage self);
        public static event hook_GetPlayerSpawnTransform GetPlayerSpawnTransform;
        internal static UnityEngine.Transform CallGetPlayerSpawnTransform(global::RoR2.Stage self, orig_GetPlayerSpawnTransform orig) =>
            Chain.Build(GetPlayerSpawnTransform, orig, (h, o) => s => h(o, s))(self);
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;
        internal static void CallTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage orig) =>
            Chain.Build(TakeDamage, orig, (h, o) => (s, i) => h(o, s, i))(self, info);

        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public static event hook_Heal Heal;
        internal static float CallHeal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask mask, bool nonRegen, orig_Heal orig) =>
            Chain.Build(Heal, orig, (h, o) => (s, a, m, n) => h(o, s, a, m, n))(self, amount, mask, nonRegen);

        public delegate void orig_RechargeShield(global::RoR2.HealthComponent self, float value);
        public delegate void hook_RechargeShield(orig_RechargeShield orig, global::RoR2.HealthComponent self, float value);
        public static event hook_RechargeShield RechargeShield;
        internal static void CallRechargeShield(global::RoR2.HealthComponent self, float value, orig_RechargeShield orig) =>
            Chain.Build(RechargeShield, orig, (h, o) => (s, v) => h(o, s, v))(self, value);
    }
}
