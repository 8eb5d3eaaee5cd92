// Stand-in for the rest of the Unity engine that the plugin touches: time, input fed by the host,
// logging, meshes, materials, lights, colliders, cameras and textures (nothing is drawn: a render
// leaves blank pixels, which EncodeToJPG writes as a real JPEG), JsonUtility over public fields,
// and the active scene's name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Every frame reports a fixed 0.02 s here; in Unity deltaTime is the measured time since
        /// the last frame and equals fixedDeltaTime only inside FixedUpdate.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance() { frameCount++; time = frameCount * fixedDeltaTime; }
    }

    public static class Application
    {
        /// <summary>Set by the host; a batch-mode game takes no photos.</summary>
        public static bool isBatchMode { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Output.Print("Info   : Unity Log", message?.ToString());
        public static void LogWarning(object message) => Output.Print("Warning: Unity Log", message?.ToString());
        public static void LogError(object message) => Output.Print("Error  : Unity Log", message?.ToString());
    }

    public enum KeyCode
    {
        None, Escape, B,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        RightArrow, LeftArrow
    }

    /// <summary>Keys the host presses; each counts as "down" for one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        internal static void Press(KeyCode key) => Down.Add(key);
        internal static void EndFrame() => Down.Clear();
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextureFormat { RGB24 = 3 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Mesh : Object
    {
        public Bounds bounds;

        internal static Mesh Primitive(PrimitiveType type) => new Mesh
        {
            name = type.ToString(),
            // Unity's primitives: a 1 m cube and sphere, a 2 m tall capsule and cylinder.
            bounds = new Bounds(Vector3.zero, type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule
                ? new Vector3(1, 2, 1) : Vector3.one)
        };
    }

    public class Shader : Object { }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader;
        public Color color { get => _props.TryGetValue("_Color", out object c) && c is Color col ? col : Color.white; set => _props["_Color"] = value; }
        public Texture mainTexture { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; foreach (string p in new[] { "_Color", "_EmColor", "_EmPower" }) _props[p] = null; }
        public Material(Material source) : this(source.shader) { name = source.name; foreach (var kv in source._props) _props[kv.Key] = kv.Value; }

        /// <summary>
        /// Every material here reports _Color, _EmColor and _EmPower whatever its shader, plus any
        /// name ever set; Unity answers from the shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
    }

    public class Sprite : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial;
        private bool _instanced;
        /// <summary>Reading material gives this renderer its own copy, as in Unity.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && sharedMaterial) { sharedMaterial = new Material(sharedMaterial); _instanced = true; }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Holds at most one material here; Unity returns a copy of every material slot on the
        /// renderer.
        /// </summary>
        public Material[] materials => sharedMaterial ? new[] { material } : new Material[0];
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }

    public class LODGroup : Component { }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
        public Color color = Color.white;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        public Vector3 center;
    }

    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Depth and format are ignored and Release does nothing here; in Unity, Release frees the
        /// texture's GPU resources.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public class Texture2D : Texture
    {
        internal byte[] rgb;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            rgb = new byte[width * height * 3];
        }

        /// <summary>Copies from the active render texture; nothing was drawn there, so the pixels
        /// stay blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => Array.Clear(rgb, 0, rgb.Length);
        public void Apply() { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(tex.rgb, tex.width, tex.height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
                return stream.ToArray();
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>The game's main camera; the stand-in has none.</summary>
        public static Camera main => null;
        public bool orthographic, allowHDR, allowMSAA, useOcclusionCulling;
        public float orthographicSize = 5f, aspect = 1f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;

        public void CopyFrom(Camera other)
        {
            // Copies only these five settings; Unity's CopyFrom copies all camera settings and
            // also matches this camera's transform and layer to the other's.
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            aspect = other.aspect;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
        }

        /// <summary>The renderer is not rebuilt: the target keeps blank pixels.</summary>
        public void Render() { }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                // Always orthographic here, even when orthographic is false; Unity builds a
                // perspective projection from the field of view in that case.
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
        }

        /// <summary>Camera space looks down -Z, so Unity flips Z of the camera's world-to-local.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
    }

    /// <summary>Unity's JsonUtility: public fields only, nested serializable classes and lists.</summary>
    public static class JsonUtility
    {
        private static JsonSerializerOptions Options(bool pretty) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = pretty,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        // Only public fields reach this list here; Unity's JsonUtility also writes
                        // private fields marked [SerializeField].
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        for (int i = info.Properties.Count - 1; i >= 0; i--)
                            if (!(info.Properties[i].AttributeProvider is FieldInfo)) info.Properties.RemoveAt(i);
                    }
                }
            }
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), Options(prettyPrint));
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options(false));
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveScene };
    }
}
