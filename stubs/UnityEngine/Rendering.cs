// Stand-in for the Unity engine (UnityEngine): materials, textures, render settings and URP types, kept as plain data.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FogMode { Linear = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }

    // Properties are a bag: HasProperty is true for what was set (and "_Color", white by default).
    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object> { ["_Color"] = Color.white };
        readonly HashSet<string> _keywords = new HashSet<string>();
        Shader _shader;

        internal Material() { }
        public Material(Shader shader) { _shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            _shader = source._shader;
            _props = new Dictionary<string, object>(source._props);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => _props[name] = value;
        public void SetFloat(string name, float value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class Shader : Object
    {
        // Every shader exists: a Shader carrying the name.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Height, texture format and the mipmap flag are dropped, and SetPixels32 and Apply below
        /// do nothing, so no pixel data is ever kept; Unity's Texture2D stores its height and
        /// format and uploads the pixels on Apply.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; }
        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>
        /// The texture and pivot are ignored and the sprite keeps only its rect and pixelsPerUnit,
        /// whereas a Unity sprite keeps a reference to its texture and its pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Font : Object
    {
        Material _material;
        public Material material { get => _material ??= new Material(); set => _material = value; }
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static float fogDensity { get; set; } = 0.01f;
        public static float reflectionIntensity { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Trilight = 1, Flat = 3 }
    public enum ShadowCastingMode { Off }

    public static class GraphicsSettings
    {
        // No render pipeline asset is loaded.
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultMaterial => null;
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public VolumeProfile profile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        readonly List<VolumeComponent> _components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides flag is ignored here; in URP, passing true marks every parameter of the
        /// new component as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            _components.Add(c);
            return c;
        }
    }

    public abstract class VolumeComponent : ScriptableObject { }

    public abstract class VolumeParameter<T>
    {
        T _value;
        bool _overridden;
        public void Override(T x) { _overridden = true; _value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { }
    public class MinFloatParameter : FloatParameter { }
    public class ClampedFloatParameter : FloatParameter { }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { Neutral = 1 }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter();
        public MinFloatParameter intensity = new MinFloatParameter();
        public ClampedFloatParameter scatter = new ClampedFloatParameter();
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter();
        public ClampedFloatParameter smoothness = new ClampedFloatParameter();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter();
        public ClampedFloatParameter contrast = new ClampedFloatParameter();
        public ClampedFloatParameter saturation = new ClampedFloatParameter();
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter();
    }
}
