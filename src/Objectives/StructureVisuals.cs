using LaneClash.Config;
using LaneClash.Teams;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LaneClash.Objectives
{
    /// <summary>
    /// Gives the bases a body. The original model is hidden and replaced by a game prop
    /// scaled to the configured size, or by a simple primitive tower when no prop loads.
    /// A glowing crown, a team-colored light, a solid collider and a new hurtbox are
    /// added on top, all tinted with the owning team's color.
    /// </summary>
    internal static class StructureVisuals
    {
        /// <summary>
        /// Height of the last turret model built. A value of 1 or less makes TurretBehaviour fall
        /// back to the configured height.
        /// </summary>
        internal static float TurretTop { get; private set; }

        /// <summary>
        /// rootScale is the body's own scale. The visual root undoes it, so height and width below
        /// are in world meters.
        /// </summary>
        internal static void Build(GameObject body, bool nexus, float rootScale)
        {
            // The shader and fallback material load on the first call only.
            LoadAssets();
            try { HideOriginalModel(body); }
            catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] no se pudo ocultar el modelo original: " + e.Message); }

            // The model is added under a parent whose scale is the inverse of the root, so
            // everything keeps its size in world units.
            Transform root = new GameObject("LC_Visual").transform;
            root.SetParent(body.transform, false);
            // Example: with a body scaled by 4, the root gets 0.25, so a 10 m prop still stands 10
            // m tall.
            root.localScale = Vector3.one / rootScale;

            StructureTint tint = body.AddComponent<StructureTint>();
            float height = nexus ? LaneClashConfig.NexusHeight.Value : LaneClashConfig.TurretHeight.Value;
            float width = nexus ? 16f : 10f;

            // Uniform scaling: game models vary wildly in size and pivot, so the bounds
            // of the instantiated model are measured, its feet set on the ground, its box
            // centered over the node, and it is scaled to the requested height without
            // exceeding the tower's foot width.
            bool realProp = false;
            // Starts at the configured height. AddProp overwrites it with the measured height when
            // a prop loads.
            float modelTop = height;
            foreach (string candidate in nexus ? NexusPropKeys : TurretPropKeys)
            {
                // An exception from one prop key is logged and the next key is tried.
                try { realProp = AddProp(root, candidate, height, width, out modelTop); }
                catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] modelo '" + candidate + "' no disponible: " + e.Message); }
                if (realProp) break;
            }
            if (realProp)
            {
                Transform prop = root.Find("LC_Prop");
                // Only the prop's renderers are registered, as Prop, so they keep their textures
                // and get the lighter tint.
                if (prop) foreach (Renderer r in prop.GetComponentsInChildren<Renderer>(true))
                        tint.Register(r, StructureTint.Role.Prop, 1f);
            }
            if (!realProp)
            {
                try { BuildPrimitiveTower(root, tint, height, width, nexus); }
                catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] tampoco se pudo armar la torre simple: " + e.Message); }
            }

            try
            {
                // A failed AddProp may leave its out value at the requested height. Resetting it
                // here keeps the crown tied to the primitive tower.
                if (!realProp) modelTop = height;
                // Every turret build overwrites this shared value, so the latest one wins.
                if (!nexus) TurretTop = modelTop;
                // The crown floats above the measured model top, so it clears the prop whatever
                // its real height.
                float glowY = modelTop + (nexus ? 3.5f : 1.8f);
                float glowSize = nexus ? 6.0f : 4.2f;
                Part(root, PrimitiveType.Sphere, new Vector3(0f, glowY, 0f),
                    Vector3.one * glowSize, Vector3.zero, tint, StructureTint.Role.Glow, 1f);
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, glowY - glowSize * 0.7f, 0f),
                    new Vector3(glowSize * 1.9f, 0.25f, glowSize * 1.9f), Vector3.zero, tint, StructureTint.Role.Accent, 0.9f);
                if (nexus)
                {
                    Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.25f, 0f),
                        new Vector3(width * 1.25f, 0.25f, width * 1.25f), Vector3.zero, tint, StructureTint.Role.Accent, 0.8f);
                }
                Glow(root, tint, new Vector3(0f, glowY, 0f), nexus ? 70f : 40f, nexus ? 4f : 2.6f);
            }
            catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] no se pudo poner la corona: " + e.Message); }

            // An invisible capsule takes the hit where the model actually stands.
            try
            {
                Solid(root, nexus ? width * 0.35f : 2.4f, modelTop);
                // The hurtbox reaches 4 m above the model so that the crown is covered too.
                Hurtbox(body, root, nexus ? width * 0.4f : 3f, modelTop + 4f, nexus ? 2.5f : 1.8f);
            }
            catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] no se pudo poner colision/hurtbox: " + e.Message); }
        }

        private const string ShaderKey = "RoR2/Base/Shaders/HGStandard.shader";
        private const string FallbackMaterialKey = "RoR2/Base/Golem/matGolem.mat";
        private static Shader _hgStandard;
        private static Material _fallbackMat;
        private static bool _loaded;

        private static void LoadAssets()
        {
            if (_loaded) return;
            _loaded = true;
            try { _hgStandard = Addressables.LoadAssetAsync<Shader>(ShaderKey).WaitForCompletion(); }
            catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] shader " + ShaderKey + ": " + e.Message); }
            try { _fallbackMat = Addressables.LoadAssetAsync<Material>(FallbackMaterialKey).WaitForCompletion(); }
            catch (Exception e) { LaneClashPlugin.Log.LogWarning("[estructura] material " + FallbackMaterialKey + ": " + e.Message); }
            LaneClashPlugin.Log.LogInfo("[estructura] shader: " + (_hgStandard ? _hgStandard.name : "no")
                + ", material de respaldo: " + (_fallbackMat ? _fallbackMat.name : "no") + ".");
        }

        // Game props tried in order; the first one that loads and can be measured is used.
        private static readonly string[] TurretPropKeys =
        {
            "RoR2/Base/ShrineBoss/ShrineBoss.prefab",
            "RoR2/Base/ShrineCombat/ShrineCombat.prefab",
            "RoR2/Base/wispgraveyard/WPObeliskLarge.prefab"
        };
        private static readonly string[] NexusPropKeys =
        {
            "RoR2/Base/moon/MoonArenaColumn, Huge.prefab",
            "RoR2/Base/moon2/MoonBatteryMass.prefab"
        };

        internal static bool AddProp(Transform root, string key, float height, float maxWidth, out float realHeight)
        {
            // If loading fails, the caller gets the requested height back.
            realHeight = height;
            GameObject asset = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!asset) return false;
            // Instantiated under root, so the bounds and scale below are in root space.
            GameObject prop = UnityEngine.Object.Instantiate(asset, root, false);
            prop.name = "LC_Prop";
            prop.transform.localPosition = Vector3.zero;
            // Child objects named like indicators or effects are not part of the model.
            foreach (Transform t in prop.GetComponentsInChildren<Transform>(true))
            {
                if (!t || t == prop.transform) continue;
                // This is a substring match: "fx" also catches any name that merely contains those
                // letters.
                string n = t.name.ToLowerInvariant();
                foreach (string word in JunkNames)
                    if (n.Contains(word)) { UnityEngine.Object.DestroyImmediate(t.gameObject); break; }
            }
            // Strip everything but transforms and meshes: scripts go first, the rest in
            // later passes once nothing depends on it anymore.
            for (int pass = 0; pass < 8; pass++)
            {
                int removed = 0;
                Component[] all = prop.GetComponentsInChildren<Component>(true);
                for (int i = all.Length - 1; i >= 0; i--)
                {
                    Component component = all[i];
                    if (!component || component is Transform || component is MeshFilter || component is MeshRenderer
                        || component is SkinnedMeshRenderer || component is LODGroup) continue;
                    if (pass < 2 && !(component is MonoBehaviour)) { removed++; continue; }
                    UnityEngine.Object.DestroyImmediate(component);
                    // DestroyImmediate can leave the component alive when something still requires
                    // it. That still counts as work left, so another pass runs.
                    if (component) removed++;
                }
                if (removed == 0) break;
            }
            // Without any mesh there is nothing to measure, so the prop is discarded and the next
            // key is tried.
            if (!LocalBounds(root, prop.transform, out Vector3 min, out Vector3 max))
            {
                UnityEngine.Object.DestroyImmediate(prop);
                return false;
            }
            // Clamped to 1 cm so a flat or degenerate mesh cannot cause a division by zero.
            float sourceHeight = Mathf.Max(0.01f, max.y - min.y);
            float sourceWidth = Mathf.Max(0.01f, Mathf.Max(max.x - min.x, max.z - min.z));
            // The smaller ratio wins, so the model fits both limits. Example: a 5 m high, 8 m wide
            // source with limits 20 m high and 10 m wide gives min(4, 1.25) = 1.25, ending 6.25 m
            // tall.
            float scale = Mathf.Min(height / sourceHeight, maxWidth / sourceWidth);
            prop.transform.localScale = prop.transform.localScale * scale;
            // Measured again after scaling, so the offset and the reported height use the final
            // size.
            LocalBounds(root, prop.transform, out min, out max);
            // The bounding box is centered on the node horizontally and its lowest point is set at
            // ground level.
            prop.transform.localPosition -= new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
            realHeight = max.y - min.y;
            LaneClashPlugin.Log.LogInfo("[estructura] modelo " + asset.name + ": " + sourceHeight.ToString("0.0")
                + " m -> x" + scale.ToString("0.00") + " (" + realHeight.ToString("0.0") + " m de alto).");
            return true;
        }

        /// <summary>
        /// Meshes measured in root space, so the scale is computed against the height
        /// the player sees even when the prop carries its own local scale.
        /// </summary>
        private static bool LocalBounds(Transform root, Transform model, out Vector3 min, out Vector3 max)
        {
            min = Vector3.one * float.PositiveInfinity;
            max = Vector3.one * float.NegativeInfinity;
            bool any = false;
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh) any |= Grow(toRoot * mf.transform.localToWorldMatrix, mf.sharedMesh.bounds, ref min, ref max);
            foreach (SkinnedMeshRenderer s in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (s.sharedMesh) any |= Grow(toRoot * s.transform.localToWorldMatrix, s.sharedMesh.bounds, ref min, ref max);
            return any;
        }

        private static bool Grow(Matrix4x4 m, Bounds b, ref Vector3 min, ref Vector3 max)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign of x, y and z, so the loop covers all eight
                // corners exactly once.
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 x = m.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, x);
                max = Vector3.Max(max, x);
            }
            return true;
        }

        // Hand-made tower for when no prop loads: a base disc, a column and, for the
        // nexus, a tilted cube near the top.
        private static void BuildPrimitiveTower(Transform root, StructureTint tint, float height, float width, bool nexus)
        {
            // Unity's cylinder primitive is 2 units tall, so a Y scale of h/2 centered at h/2
            // spans 0..h. Here the disc spans 0 to 8% of the height, and the column spans 4% to
            // 96%.
            Part(root, PrimitiveType.Cylinder, new Vector3(0f, height * 0.04f, 0f), new Vector3(width, height * 0.04f, width), Vector3.zero, tint, StructureTint.Role.Stone, 0.3f);
            Part(root, PrimitiveType.Cylinder, new Vector3(0f, height * 0.5f, 0f), new Vector3(width * 0.5f, height * 0.46f, width * 0.5f), Vector3.zero, tint, StructureTint.Role.Stone, 0.45f);
            if (nexus) Part(root, PrimitiveType.Cube, new Vector3(0f, height * 0.8f, 0f), Vector3.one * width * 0.45f, new Vector3(45f, 45f, 0f), tint, StructureTint.Role.Glow, 1f);
        }

        private static Material MakeMaterial()
        {
            // Each call returns a new Material, so every part can take its own color.
            if (_hgStandard) return new Material(_hgStandard);
            if (_fallbackMat)
            {
                Material m = new Material(_fallbackMat);
                m.mainTexture = null; // evita heredar el estampado de la piedra
                return m;
            }
            return null;
        }

        /// <summary>One tinted primitive without a collider.</summary>
        private static void Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 size,
            Vector3 euler, StructureTint tint, StructureTint.Role role, float shade)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = "LC_" + type;
            Collider col = go.GetComponent<Collider>();
            // This only removes the primitive's collider. Collision and hits come from the
            // capsules added by Solid and Hurtbox.
            if (col) UnityEngine.Object.DestroyImmediate(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = size;
            Renderer r = go.GetComponent<Renderer>();
            Material mat = MakeMaterial();
            if (mat == null)
            {
                // Last resort: the mesh without material is a white box, which reads as a bug.
                r.enabled = false;
                return;
            }
            r.sharedMaterial = mat;
            tint.Register(r, role, shade);
        }

        /// <summary>Point light tinted with the team color.</summary>
        private static void Glow(Transform parent, StructureTint tint, Vector3 pos, float range, float intensity)
        {
            GameObject go = new GameObject("LC_Glow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            tint.Register(light);
        }

        /// <summary>Solid capsule on the world layer, so nothing walks through the structure.</summary>
        private static void Solid(Transform root, float radius, float height)
        {
            GameObject go = new GameObject("LC_Solid");
            // Putting it on the world layer makes characters and projectiles collide with it like
            // terrain.
            go.layer = LayerIndex.world.intVal;
            go.transform.SetParent(root, false);
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            // CapsuleCollider is centered on its pivot, so it is lifted by half its height to
            // stand on the ground.
            capsule.center = new Vector3(0f, height * 0.5f, 0f);
        }

        /// <summary>
        /// Capsule hurtbox covering the tower: 'isBullseye' makes minions and turrets aim
        /// here instead of at the tiny original root point, which is buried inside the
        /// new model.
        /// </summary>
        private static void Hurtbox(GameObject body, Transform root, float radius, float height, float aimHeight)
        {
            HurtBoxGroup group = body.GetComponentInChildren<HurtBoxGroup>(true);
            HealthComponent health = body.GetComponent<HealthComponent>();
            if (!group || !health)
            {
                LaneClashPlugin.Log.LogWarning("[estructura] sin HurtBoxGroup/HealthComponent: se deja el hurtbox original.");
                return;
            }
            // The old hurtboxes are kept in the array but made non-targetable, and their colliders
            // are disabled.
            HurtBox[] old = group.hurtBoxes ?? new HurtBox[0];
            foreach (HurtBox h in old)
            {
                if (!h) continue;
                h.isBullseye = false;
                h.isSniperTarget = false;
                Collider c = h.GetComponent<Collider>();
                if (c) c.enabled = false; // the old one sits inside the model
            }
            GameObject go = new GameObject("LC_HurtBox");
            go.layer = LayerIndex.entityPrecise.intVal;
            go.transform.SetParent(root, false);
            go.transform.localPosition = new Vector3(0f, aimHeight, 0f);
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            // Capsule sits with its local pivot at the hurtbox position: aim point is the bullseye.
            capsule.center = new Vector3(0f, height * 0.5f - aimHeight, 0f);
            capsule.isTrigger = false;
            HurtBox added = go.AddComponent<HurtBox>();
            added.healthComponent = health;
            added.hurtBoxGroup = group;
            added.isBullseye = true;
            added.isSniperTarget = true;
            added.damageModifier = HurtBox.DamageModifier.Normal;
            // Reassigning the array registers it; its index and the bullseye count are set by hand.
            List<HurtBox> all = new(old) { added };
            // The new hurtbox is appended last, so its index is the array's final slot.
            added.indexInGroup = (short)(all.Count - 1);
            group.hurtBoxes = all.ToArray();
            group.mainHurtBox = added;
            // The new hurtbox is the only bullseye, because every old one was cleared above.
            group.bullseyeCount = 1;
        }

        private static void HideOriginalModel(GameObject body)
        {
            foreach (CharacterModel model in body.GetComponentsInChildren<CharacterModel>(true))
            {
                // Emptying the renderer and light lists stops CharacterModel from handling the
                // original renderers and lights.
                model.baseRendererInfos = new CharacterModel.RendererInfo[0];
                model.baseLightInfos = new CharacterModel.LightInfo[0];
            }
            // This runs before LC_Visual is created, so the new parts stay enabled.
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Light l in body.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>Child objects with these words in their name are indicators or effects, not the model.</summary>
        private static readonly string[] JunkNames =
        {
            "indicator", "range", "radius", "zone", "vfx", "fx", "effect",
            "particle", "holdout", "area", "beam", "decal"
        };
    }
}
