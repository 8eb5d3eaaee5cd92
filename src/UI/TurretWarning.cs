/*
 * Every 0.2 seconds of unscaled time, checks whether the local player's living body is within the
 * configured turret range of any living body on another team whose name starts with LC_TurretBody.
 * A sound and a HUD alert fire only when that changes from out of range to in range. _inRange is
 * reset outside a LaneClash run and while there is no live body, so a respawn or a new run can
 * alert again.
 */
using System;
using LaneClash.Config;
using LaneClash.Match;
using RoR2;
using UnityEngine;

namespace LaneClash.UI
{
    /// <summary>
    /// Warns the local player when they walk into the aggro range of an enemy
    /// turret: one alert on entering, then silence until you leave and re-enter.
    /// </summary>
    internal static class TurretWarning
    {
        static bool _inRange;
        static float _timer;

        internal static void Tick()
        {
            if (!LaneClashMatch.IsLaneClashRun) { _inRange = false; return; }
            _timer -= Time.unscaledDeltaTime;
            if (_timer > 0f) return;
            _timer = 0.2f;

            var body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (!body || !body.healthComponent || !body.healthComponent.alive || !body.teamComponent)
            {
                _inRange = false;
                return;
            }

            float r = LaneClashConfig.TurretRange.Value;
            float sqr = r * r;
            bool inRange = false;
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || !b.name.StartsWith("LC_TurretBody") || !b.teamComponent) continue;
                if (b.teamComponent.teamIndex == body.teamComponent.teamIndex) continue;
                if (!b.healthComponent || !b.healthComponent.alive) continue;
                var d = b.transform.position - body.footPosition;
                // Height counts half. With range 30, a turret 20 away horizontally and 30 above
                // gives 400 + 15² = 625 ≤ 900, so it is in range even though it is about 36 away.
                d.y *= 0.5f;
                if (d.sqrMagnitude <= sqr) { inRange = true; break; }
            }

            if (inRange && !_inRange)
            {
                string sfx = LaneClashConfig.TurretWarningSound.Value;
                // An empty configured sound name plays nothing, but the HUD alert still shows.
                if (!string.IsNullOrEmpty(sfx)) Util.PlaySound(sfx, body.gameObject);
                LaneClashHud.LocalAlert("¡Rango de torreta enemiga!");
            }
            _inRange = inRange;
        }
    }
}
