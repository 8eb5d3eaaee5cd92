/*
 * Registers a selectable game mode by cloning the stock ClassicRun prefab under a new name. It
 * also hooks Run.Start so that a run of that mode begins on the scene named in the config. Init
 * first builds the clone by trying each candidate Addressables path in order. Only if one succeeds
 * does it install the Start hook and add the clone to the game mode catalog's extra entries.
 * During Start, the private scene-override console variable is set to the wanted scene and put
 * back once the original Start returns or throws.
 */
using System;
using LaneClash.Config;
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.ConVar;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LaneClash.Match
{
    internal static class GameModeRegistration
    {
        /// <summary>
        /// Used both as the clone's object name and as the substring that ForceStartScene and
        /// LaneClashMatch.IsLaneClashRun look for in a run's name to recognise this mode.
        /// </summary>
        internal const string ModeName = "LaneClashRun";
        internal const string NameToken = "LANECLASH_RUN_NAME";

        // Solo difiere el nombre: comparte toda la infra de ClassicRun.
        private static readonly string[] ClassicRunPaths = new[]
        {
            "RoR2/Base/ClassicRun/ClassicRun.prefab",
            "RoR2/Base/Core/ClassicRun.prefab",
            "RoR2/Base/GameModes/ClassicRun/ClassicRun.prefab",
        };

        /// <summary>
        /// Set once by Init; it stays null when no candidate path yields a clone, and in that case
        /// neither hook is registered.
        /// </summary>
        private static GameObject _runPrefab;

        internal static void Init()
        {
            _runPrefab = BuildRunPrefab();
            if (_runPrefab == null)
            {
                LaneClashPlugin.Log.LogError(
                    "No se pudo clonar ClassicRun: el modo NO aparecera en el lobby. Revisa las rutas en GameModeRegistration.");
                return;
            }
            // The hook fires for every run, so ForceStartScene itself must check the run's name
            // before touching the scene.
            On.RoR2.Run.Start += ForceStartScene;
            GameModeCatalog.getAdditionalEntries += entries => entries.Add(_runPrefab);
        }

        // Forzamos al motor a usar la escena del preset mientras arranca el run
        // y restauramos el valor anterior al terminar.
        private static void ForceStartScene(On.RoR2.Run.orig_Start orig, Run self)
        {
            // restore stays null unless the convar was actually overwritten, so the finally block
            // only writes back a value that this method changed.
            StringConVarRestore restore = null;
            string previous = null;
            try
            {
                string wanted = LaneClashConfig.StartScene.Value;
                // A blank config value or a run of another mode leaves the game's own scene choice
                // untouched.
                if (self && self.name.Contains(ModeName) && !string.IsNullOrWhiteSpace(wanted))
                {
                    SceneDef def = SceneCatalog.FindSceneDef(wanted);
                    if (def == null)
                    {
                        LaneClashPlugin.Log.LogWarning($"[mapa] La escena '{wanted}' no existe; se usa la que elija el juego.");
                    }
                    else
                    {
                        // cvRunSceneOverride es privado: lo obtenemos por reflexión.
                        var field = typeof(Run).GetField("cvRunSceneOverride", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                        var cv = field != null ? field.GetValue(null) as StringConVar : null;
                        if (cv != null)
                        {
                            // The old value is captured before overwriting, so the wanted scene is
                            // in effect only while orig(self) runs.
                            previous = cv.GetString();
                            cv.SetString(wanted);
                            restore = new StringConVarRestore(cv, previous);
                            LaneClashPlugin.Log.LogInfo($"[mapa] Partida forzada a la escena '{wanted}'.");
                        }
                        else
                        {
                            LaneClashPlugin.Log.LogWarning("[mapa] No se encontro cvRunSceneOverride; la escena no se pudo forzar.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while looking up the scene or the convar is logged, and the run
                // still starts normally because orig is called outside this try.
                LaneClashPlugin.Log.LogError($"[mapa] No se pudo forzar la escena: {ex.Message}");
            }

            try
            {
                // The finally restores the convar even if the original Start throws, so the
                // override does not carry into later runs.
                orig(self);
            }
            finally { restore?.Restore(); }
        }

        private sealed class StringConVarRestore
        {
            private readonly StringConVar _cv;
            private readonly string _previous;
            internal StringConVarRestore(StringConVar cv, string previous) { _cv = cv; _previous = previous; }
            internal void Restore()
            {
                // A null previous value is written back as an empty string.
                _cv.SetString(_previous ?? "");
            }
        }

        private static GameObject BuildRunPrefab()
        {
            // Paths are tried in order and the first one that loads and clones wins; a null asset
            // or any exception moves on to the next path.
            foreach (string path in ClassicRunPaths)
            {
                try
                {
                    GameObject source = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
                    if (source == null)
                    {
                        continue;
                    }

                    // The clone is named ModeName, which is the name the run-name checks elsewhere
                    // match against.
                    GameObject clone = PrefabAPI.InstantiateClone(source, ModeName);
                    LaneClashPlugin.Log.LogInfo($"Prefab de ClassicRun encontrado en '{path}'.");
                    var run = clone.GetComponent<Run>();
                    if (run)
                    {
                        run.nameToken = NameToken;
                        // userPickable is set so the mode can be chosen from the lobby.
                        run.userPickable = true;
                    }
                    LanguageAPI.Add(NameToken, "Storm Survivors");
                    return clone;
                }
                catch (Exception)
                {
                    continue;
                }
            }

            // Null tells Init to log an error and skip registering both hooks.
            return null;
        }
    }
}
