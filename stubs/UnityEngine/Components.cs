// Stand-in for the Unity engine (UnityEngine): built-in components as plain property bags (nothing is drawn or heard).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None = 0, Soft = 2 }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerCenter = 7, LowerRight = 8 }
    public enum TextAlignment { Left, Center }
    public enum FontStyle { Normal, Bold, Italic }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemShapeType { Sphere = 0, Circle = 10 }
    public enum ParticleSystemRenderMode { Mesh = 4 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> _all = new List<Camera>();
        internal Camera() { _all.Add(this); }

        // The first enabled, active camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                _all.RemoveAll(c => c._destroyed);
                foreach (var c in _all)
                    if (c._go != null && c.enabled && c._go.activeInHierarchy && c._go.tag == "MainCamera") return c;
                return null;
            }
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>
        /// Always returns the default Ray and ignores pos; Unity casts the ray from the camera
        /// through that screen point.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 pos) => default;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float pitch { get; set; } = 1f;
        // Host side (no sound is made): what was played, for tests.
        internal AudioClip LastPlayed { get; private set; }
        internal int PlayCount { get; private set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { LastPlayed = clip; PlayCount++; }
    }

    public sealed class AudioClip : Object
    {
        // Host side: the samples and their rate, for tests.
        internal float[] Data = new float[0];
        internal int Frequency;
        int _channels;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _channels = channels, Frequency = frequency, Data = new float[lengthSamples * channels] };

        // Copies as much as fits from offsetSamples on (per channel, as Unity counts).
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * _channels;
            if (data == null || at < 0 || at > Data.Length) return false;
            System.Array.Copy(data, 0, Data, at, System.Math.Min(data.Length, Data.Length - at));
            return true;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    // Also the mesh renderer of primitives and text meshes.
    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        [System.NonSerialized] bool _own;

        public ShadowCastingMode shadowCastingMode { get; set; }

        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set { _mats = (Material[])value.Clone(); _own = false; } }

        // Reading material(s) gives this renderer its own copies, made once.
        public Material[] materials { get { Own(); return (Material[])_mats.Clone(); } set { _mats = (Material[])value.Clone(); _own = true; } }

        public Material material
        {
            get
            {
                if (_mats.Length == 0) { _mats = new[] { new Material() }; _own = true; }
                Own();
                return _mats[0];
            }
            set
            {
                var m = _mats.Length == 0 ? new Material[1] : (Material[])_mats.Clone();
                m[0] = value;
                _mats = m;
            }
        }

        void Own()
        {
            if (_own) return;
            _own = true;
            var m = new Material[_mats.Length];
            for (int i = 0; i < m.Length; i++) m[i] = _mats[i] == null ? null : new Material(_mats[i]);
            _mats = m;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object { }

    [RequireComponent(typeof(Renderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// SetTrigger and Play do nothing here, so the animator never changes state; in Unity they
        /// set the trigger parameter and switch to the named state.
        /// </summary>
        public void SetTrigger(string name) { }
        public void Play(string stateName) { }
    }

    public class RuntimeAnimatorController : Object { }

    // There are no clips: every lookup gives null.
    public sealed class Animation : Behaviour
    {
        public AnimationState this[string name] => null;
        public bool Play(string animation) => false;
        public void CrossFade(string animation, float fadeLength) { }
        public AnimationState CrossFadeQueued(string animation, float fadeLength) => null;
        public int GetClipCount() => 0;
    }

    public sealed class AnimationState
    {
        public float time { get; set; }
        /// <summary>
        /// Always 0 here; Unity gives the clip's length in seconds.
        /// </summary>
        public float length { get; }
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// Gives an empty curve and ignores all four arguments, whereas Unity builds a curve with a
        /// key at each end joined by a straight line.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public bool isRootCanvas
        {
            get
            {
                for (var p = transform.parent; p != null; p = p.parent) if (p.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    // Nothing is simulated; the modules keep what is set on them.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startDelay { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxGradient startColor { get; set; }
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotationX { get; set; }
            public MinMaxCurve startRotationY { get; set; }
        }

        public sealed class EmissionModule
        {
            Burst[] _bursts = new Burst[0];
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public void SetBursts(Burst[] bursts) { _bursts = bursts; }
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; } = 1f;
        }

        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public struct MinMaxCurve
        {
            float _min, _max;
            AnimationCurve _curve;
            public MinMaxCurve(float constant) { _min = _max = constant; _curve = null; }
            public MinMaxCurve(float min, float max) { _min = min; _max = max; _curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { _min = _max = multiplier; _curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            Color _min, _max;
            public MinMaxGradient(Color min, Color max) { _min = min; _max = max; }
        }

        public struct Burst
        {
            float _time;
            short _count;
            public Burst(float time, short count) { _time = time; _count = count; }
        }
    }
}
