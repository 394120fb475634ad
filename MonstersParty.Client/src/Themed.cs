/*
 * Builds and animates a night-time swamp board from a JSON layout resource. ThemedBoard.Build
 * reads the layout and spawns terrain and props under a new child of the given root. It attaches
 * small motion and light behaviours to chosen models, then adds point lights, drifting fog quads
 * and scene-wide night lighting with a post-processing volume. Most of the per-frame behaviours
 * capture their starting pose, intensity or colour in Start and animate relative to it, so their
 * fields should be set before their first frame. The board keeps its eye, bridge and levers so
 * callers can run their coroutines, and PlayBridge chains a lever pull into the bridge animation.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>Spins steadily about an axis.</summary>
    public sealed class AxisSpin : MonoBehaviour
    {
        /// <summary>
        /// Axis is in the object's own space because Rotate uses Space.Self, and Speed is in
        /// degrees per second because it is scaled by deltaTime.
        /// </summary>
        public Vector3 Axis = Vector3.up;
        public float Speed = 20f;
        private void Update() => transform.Rotate(Axis, Speed * Time.deltaTime, Space.Self);
    }

    /// <summary>Hangs on the Ferris wheel and keeps itself upright.</summary>
    public sealed class FerrisCart : MonoBehaviour
    {
        /// <summary>
        /// Stays null until ThemedBoard.Build links every cart after the prop loop; until then
        /// LateUpdate leaves the cart at its spawned pose.
        /// </summary>
        public Transform Wheel;
        /// <summary>
        /// Index picks one of Count evenly spaced slots on a circle of Radius in the wheel's local
        /// XY plane.
        /// </summary>
        public int Index;
        public int Count = 6;
        public float Radius = 4.2f;
        public Vector3 Center;

        /// <summary>
        /// LateUpdate runs after every Update, so the wheel's AxisSpin rotation for this frame is
        /// already applied when the cart follows it.
        /// </summary>
        private void LateUpdate()
        {
            if (Wheel == null) return;
            // Example: Index 1 of Count 6 gives angle π/3 (60°), so local is (2.1, 3.64, 0) for
            // Radius 4.2; TransformPoint then applies the wheel's position, spin and scale.
            float angle = Index / (float)Count * Mathf.PI * 2f;
            Vector3 local = new Vector3(Mathf.Cos(angle) * Radius, Mathf.Sin(angle) * Radius, 0f);
            transform.position = Wheel.TransformPoint(local);
            // Only the wheel's world yaw is copied, never its spin, so carts stay upright; the
            // roll sways ±4 degrees, and adding Index to the phase keeps carts out of step.
            transform.rotation = Quaternion.Euler(0f, Wheel.eulerAngles.y,
                Mathf.Sin(Time.time * 1.3f + Index) * 4f);
        }
    }

    /// <summary>Floats and turns a little.</summary>
    public sealed class Bobber : MonoBehaviour
    {
        /// <summary>
        /// Amplitude is the vertical offset in local units, Speed is in radians per second of the
        /// sine, and Spin is in degrees per second about world up; a Spin of 0 skips rotation.
        /// </summary>
        public float Amplitude = 0.05f, Speed = 2.4f, Spin = 0f;
        private Vector3 _base;
        private float _phase;
        /// <summary>
        /// The rest position is captured once, so later moves by other code are overwritten each
        /// frame; a random phase of 0 to 6 radians keeps bobbers out of step.
        /// </summary>
        private void Start() { _base = transform.localPosition; _phase = Random.value * 6f; }
        private void Update()
        {
            transform.localPosition = _base + Vector3.up * (Mathf.Sin(Time.time * Speed + _phase) * Amplitude);
            if (Spin != 0f) transform.Rotate(0f, Spin * Time.deltaTime, 0f, Space.World);
        }
    }

    /// <summary>Swaying in the swamp.</summary>
    public sealed class Swayer : MonoBehaviour
    {
        /// <summary>
        /// Angle is the largest tilt in degrees on X; the Z tilt uses 60% of it at 0.7 of the
        /// frequency, so the tip traces a looping path rather than a line.
        /// </summary>
        public float Angle = 14f, Speed = 0.9f;
        private Quaternion _base;
        private float _phase;
        private void Start() { _base = transform.localRotation; _phase = Random.value * 6f; }
        private void Update()
        {
            float a = Time.time * Speed + _phase;
            // Multiplying on the right applies the sway in the object's own frame, on top of its
            // starting rotation.
            transform.localRotation = _base * Quaternion.Euler(
                Mathf.Sin(a) * Angle, 0f, Mathf.Sin(a * 0.7f) * Angle * 0.6f);
        }
    }

    /// <summary>Glowing goo and lanterns breathe.</summary>
    public sealed class GlowPulse : MonoBehaviour
    {
        public float Speed = 1f;
        public float Amount = 0.35f;
        /// <summary>
        /// Each pair holds a material and its emission colour at Start, so every frame scales the
        /// original value rather than the previous frame's value.
        /// </summary>
        private readonly List<(Material m, Color c)> _mats = new List<(Material, Color)>();
        private void Start()
        {
            // Reading Renderer.materials gives each renderer its own instances, so shared assets
            // are not tinted. Only materials with an _EmissionColor property and the _EMISSION
            // keyword on are kept, and materials added after Start are never picked up.
            foreach (var r in GetComponentsInChildren<Renderer>())
                foreach (var m in r.materials)
                    if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                        _mats.Add((m, m.GetColor("_EmissionColor")));
        }
        private void Update()
        {
            // The factor swings between 1 - Amount and 1 + Amount; with the default 0.35 it runs
            // from 0.65 to 1.35.
            float f = 1f + Mathf.Sin(Time.time * Speed) * Amount;
            foreach (var (m, c) in _mats)
                m.SetColor("_EmissionColor", c * f);
        }
    }

    /// <summary>Candlelight that wavers.</summary>
    public sealed class Flicker : MonoBehaviour
    {
        public float Amount = 0.2f;
        private Light _l;
        private float _base, _seed;
        /// <summary>
        /// Needs a Light on the same GameObject; the base intensity is read once, and the random
        /// seed picks a separate row of noise for each light.
        /// </summary>
        private void Start() { _l = GetComponent<Light>(); _base = _l.intensity; _seed = Random.value * 100f; }
        private void Update()
        {
            // For noise between 0 and 1 the factor runs from 1 - Amount to 1 + Amount; with Amount
            // 0.2, noise 0.5 gives 1.0 and noise 1 gives 1.2. The 6 sets how fast the noise is
            // sampled.
            _l.intensity = _base * (1f - Amount + Amount * Mathf.PerlinNoise(_seed, Time.time * 6f) * 2f);
        }
    }

    /// <summary>Fog banks that drift and turn.</summary>
    public sealed class FogDrift : MonoBehaviour
    {
        /// <summary>
        /// Units per second in the parent's space.
        /// </summary>
        public Vector3 Velocity;
        private Vector3 _start;
        private void Start() => _start = transform.localPosition;
        private void Update()
        {
            var p = transform.localPosition + Velocity * Time.deltaTime;
            // 36 is 6 squared, so a bank reverses once it is more than 6 units from its start; the
            // step that crosses the limit is still applied.
            if ((p - _start).sqrMagnitude > 36f) Velocity = -Velocity;
            transform.localPosition = p;
            // Fog tilts these quads 90 degrees about X, so local Z points straight down and this
            // turns the bank slowly in the horizontal plane at 2 degrees per second.
            transform.Rotate(0f, 0f, 2f * Time.deltaTime, Space.Self);
        }
    }

    /// <summary>Watches the camera's target and blinks slowly.</summary>
    public sealed class GiantEye : MonoBehaviour
    {
        /// <summary>
        /// The lids are children of the ball, so they follow its look rotation.
        /// </summary>
        private Transform _ball, _lidTop, _lidBottom;
        private float _nextBlink;
        public Transform Target;

        /// <summary>
        /// Must run before Update does anything. If the ball model fails to spawn, the method
        /// returns and the component stays idle because _ball is null.
        /// </summary>
        public void Build()
        {
            var ball = Props.Spawn("giant_eye", transform, Vector3.zero, 1f, 0f, false);
            if (ball == null) return;
            _ball = ball.transform;
            var top = Props.Spawn("giant_eye_lid", _ball, Vector3.zero, 1f, 0f, false);
            var bot = Props.Spawn("giant_eye_lid", _ball, Vector3.zero, 1f, 0f, false);
            if (top != null) _lidTop = top.transform;
            if (bot != null)
            {
                _lidBottom = bot.transform;
                _lidBottom.localRotation = Quaternion.Euler(180f, 0f, 0f);
            }
            // A closed value of 0.25 is the resting, slightly hooded pose; this call also
            // overrides the 180° set on the bottom lid above.
            SetLids(0.25f);
            _nextBlink = Time.time + 2f;
        }

        /// <summary>
        /// closed runs from 0 (top lid at -62°, wide open) to 1 (top at 0°, shut). The bottom lid
        /// mirrors it at 60% travel: closed 0.25 gives top -46.5° and bottom 207.9°.
        /// </summary>
        private void SetLids(float closed)
        {
            float topAngle = Mathf.Lerp(-62f, 0f, closed);
            if (_lidTop != null) _lidTop.localRotation = Quaternion.Euler(topAngle, 0f, 0f);
            if (_lidBottom != null) _lidBottom.localRotation = Quaternion.Euler(180f - topAngle * 0.6f, 0f, 0f);
        }

        private void Update()
        {
            if (_ball == null) return;
            var cam = Camera.main;
            var rig = cam != null ? cam.GetComponent<CameraRig>() : null;
            // The target is chosen in order: the explicit Target, then the camera rig's Target,
            // then the main camera itself; with none, the eye keeps its current rotation.
            Transform target = Target != null ? Target
                : rig != null && rig.Target != null ? rig.Target
                : cam != null ? cam.transform : null;
            if (target != null)
            {
                // Aims 0.8 units above the target's pivot.
                var wanted = (target.position + Vector3.up * 0.8f) - _ball.position;
                // Skips aiming when the point is within 0.1 units, so LookRotation is never given
                // a near-zero direction.
                if (wanted.sqrMagnitude > 0.01f)
                {
                    var rot = Quaternion.LookRotation(wanted.normalized, Vector3.up);
                    // A Slerp factor of deltaTime times 3 gives an eased approach that covers a
                    // fixed share of the remaining turn per second, whatever the frame rate.
                    _ball.rotation = Quaternion.Slerp(_ball.rotation, rot, Time.deltaTime * 3f);
                }
            }
            if (Time.time > _nextBlink)
            {
                StartCoroutine(Blink());
                // Blinks come every 2.5 to 5.5 seconds, longer than the roughly 0.23-second blink,
                // so blinks do not normally overlap.
                _nextBlink = Time.time + Random.Range(2.5f, 5.5f);
            }
            // Hovers ±0.08 units; this sets the ball's local position outright each frame.
            _ball.localPosition = Vector3.up * (Mathf.Sin(Time.time * 0.8f) * 0.08f);
        }

        private System.Collections.IEnumerator Blink()
        {
            float t = 0f;
            // Closes from rest to shut in about 0.09 seconds, then reopens in 0.14 seconds. t
            // advances after each yield, so the first frame of each phase shows its start value.
            while (t < 1f) { SetLids(Mathf.Lerp(0.25f, 1f, t)); yield return null; t += Time.deltaTime / 0.09f; }
            t = 0f;
            while (t < 1f) { SetLids(Mathf.Lerp(1f, 0.25f, t)); yield return null; t += Time.deltaTime / 0.14f; }
        }

        /// <summary>Eye wide open with a quick tremble.</summary>
        public System.Collections.IEnumerator Startle()
        {
            // Holds the lids fully open for 0.6 seconds while the scale wobbles ±5% at 40 radians
            // per second, then restores unit scale; the caller must run it with StartCoroutine.
            for (float t = 0f; t < 0.6f; t += Time.deltaTime)
            {
                SetLids(0f);
                if (_ball != null) _ball.localScale = Vector3.one * (1f + Mathf.Sin(t * 40f) * 0.05f);
                yield return null;
            }
            if (_ball != null) _ball.localScale = Vector3.one;
        }
    }

    /// <summary>The swamp board's levers.</summary>
    public sealed class LeverView : MonoBehaviour
    {
        private Transform _handle;
        /// <summary>
        /// Flips on every pull and selects which side the handle swings toward.
        /// </summary>
        private bool _flipped;
        public void Build()
        {
            Props.Spawn("lever_base", transform, Vector3.zero, 1f, 0f, false);
            var h = Props.Spawn("lever_handle", transform, new Vector3(0f, 0.68f, 0f), 1f, 0f, false);
            // The handle pivots 0.68 units up and starts tilted to -35°, which matches the start
            // angle of the first Pull.
            if (h != null) { _handle = h.transform; _handle.localRotation = Quaternion.Euler(-35f, 0f, 0f); }
            // GlowPulse gathers materials in its own Start, after the models above exist, so the
            // spawned parts pulse.
            gameObject.AddComponent<GlowPulse>().Speed = 3f;
        }

        /// <summary>
        /// Runs in two phases. A 0.18-second windup pulls the handle 10° further away from the
        /// target, then a 0.16-second swing overshoots the target and settles. On the first pull,
        /// from is -35 and to is 35: the windup reaches -45, then the handle swings toward 35. On
        /// the next pull the signs reverse.
        /// </summary>
        public System.Collections.IEnumerator Pull()
        {
            if (_handle == null) yield break;
            _flipped = !_flipped;
            float from = _flipped ? -35f : 35f, to = -from;
            float t = 0f;
            while (t < 1f)
            {
                _handle.localRotation = Quaternion.Euler(
                    from - Mathf.Sign(to - from) * 10f * Mathf.Sin(t * Mathf.PI * 0.5f), 0f, 0f);
                yield return null;
                t += Time.deltaTime / 0.18f;
            }
            t = 0f;
            while (t < 1f)
            {
                float b = EaseOutBack(t);
                _handle.localRotation = Quaternion.Euler(Mathf.LerpUnclamped(from - Mathf.Sign(to - from) * 10f, to, b), 0f, 0f);
                yield return null;
                t += Time.deltaTime / 0.16f;
            }
            // The loops stop before t reaches 1, so the final angle is set exactly here.
            _handle.localRotation = Quaternion.Euler(to, 0f, 0f);
            Sfx.Play("dice", 1f, 0.04f, 0.03f);
        }

        /// <summary>
        /// Returns 0 at t 0 and 1 at t 1, rising past 1 in between. At t 0.6 it gives about 1.099,
        /// so a swing from -45 to 35 peaks near 43°.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float s = 1.70158f;
            return 1f + (s + 1f) * Mathf.Pow(t - 1f, 3f) + s * Mathf.Pow(t - 1f, 2f);
        }
    }

    /// <summary>The bridge, swinging up and coming down with a bounce.</summary>
    public sealed class BridgeView : MonoBehaviour
    {
        private Transform _leaf;
        private Quaternion _down;
        /// <summary>
        /// Degrees the leaf tilts when the bridge is up.
        /// </summary>
        private float _raised = 78f;
        /// <summary>
        /// open means lowered, at angle 0; closed means raised to _raised.
        /// </summary>
        private bool _open = true;

        /// <summary>
        /// Hinge and end are in the parent's space. The host sits at the hinge and faces the end,
        /// so the leaf points along local Z and Apply tilts it about the local X axis through the
        /// hinge.
        /// </summary>
        public void Build(Vector3 hinge, Vector3 end, float raisedAngle)
        {
            transform.localPosition = hinge;
            _down = Quaternion.LookRotation(end - hinge, Vector3.up);
            transform.localRotation = _down;
            _raised = raisedAngle;
            var leaf = Props.Spawn("bridge_leaf", transform, Vector3.zero, 1f, 0f, false);
            if (leaf != null) _leaf = leaf.transform;
        }

        private void Apply(float angle)
        {
            // A negative X rotation lifts the leaf's +Z end upward.
            if (_leaf != null) _leaf.localRotation = Quaternion.Euler(-angle, 0f, 0f);
        }

        /// <summary>
        /// Sets both the state and the pose at once, with no sound, dust or shake.
        /// </summary>
        public void Snap(bool open) { _open = open; Apply(open ? 0f : _raised); }

        /// <summary>
        /// If there is no leaf or the state already matches, only the state is recorded. Otherwise
        /// the sequence is a 0.35-second jitter, a whoosh, a 1.1-second move, an exact final pose,
        /// then a sound, dust and a camera shake.
        /// </summary>
        public System.Collections.IEnumerator Animate(bool open)
        {
            if (_leaf == null || open == _open) { _open = open; yield break; }
            // from must be read from the old state before the next line overwrites it.
            float from = _open ? 0f : _raised;
            float to = open ? 0f : _raised;
            _open = open;
            var basePos = _leaf.localPosition;
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                _leaf.localPosition = basePos + Random.insideUnitSphere * 0.05f;
                yield return null;
            }
            _leaf.localPosition = basePos;
            Sfx.Play("whoosh", 1f, 0.04f, 0.03f);
            float dur = 1.1f;
            for (float t = 0f; t < 1f; t += Time.deltaTime / dur)
            {
                // Raising uses smoothstep (3t² - 2t³); lowering uses Bounce, so the leaf lands and
                // rebounds before settling.
                float b = open ? Bounce(t) : t * t * (3f - 2f * t);
                Apply(Mathf.LerpUnclamped(from, to, b));
                yield return null;
            }
            Apply(to);
            Sfx.Play(open ? "dice" : "pop", 1f, 0.04f, 0.03f);
            // On landing, dust appears 3.5 units out along the leaf; when raising, it appears at
            // the hinge.
            Dust(open ? _leaf.TransformPoint(new Vector3(0f, 0f, 3.5f)) : transform.position);
            var rig = Camera.main != null ? Camera.main.GetComponent<CameraRig>() : null;
            if (rig != null) rig.Shake(open ? 0.35f : 0.2f, 0.35f);
        }

        /// <summary>A little thump of swamp dust settling (bridge coming down, pieces falling over).</summary>
        public static void Dust(Vector3 at, int count = 14)
        {
            for (int i = 0; i < count; i++)
            {
                var d = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.Destroy(d.GetComponent<Collider>());
                d.transform.position = at + Random.insideUnitSphere * 0.4f;
                d.transform.localScale = Vector3.one * Random.Range(0.25f, 0.5f);
                d.GetComponent<Renderer>().material = Materials.Colored(new Color(0.75f, 0.7f, 0.65f), false, -1f);
                d.AddComponent<Puff>();
            }
        }

        /// <summary>
        /// Four parabolic arcs of equal curvature each meet 1 at their boundaries and dip to 0.75,
        /// 0.9375 and 0.984375. With _raised 78, the first rebound lifts the leaf back to 19.5°.
        /// </summary>
        private static float Bounce(float t)
        {
            if (t < 0.36363637f) return 7.5625f * t * t;
            if (t < 0.72727275f) { t -= 0.54545456f; return 7.5625f * t * t + 0.75f; }
            if (t < 0.90909094f) { t -= 0.8181818f; return 7.5625f * t * t + 0.9375f; }
            t -= 0.95454544f; return 7.5625f * t * t + 0.984375f;
        }
    }

    /// <summary>Dust for the bridge.</summary>
    public sealed class Puff : MonoBehaviour
    {
        private Vector3 _v;
        private float _t;
        private Vector3 _s;
        /// <summary>
        /// Gives each puff a random upward speed of 0.6 to 1.8 and a sideways speed of ±1.6 in X
        /// and Z.
        /// </summary>
        private void Start() { _v = new Vector3(Random.Range(-1.6f, 1.6f), Random.Range(0.6f, 1.8f), Random.Range(-1.6f, 1.6f)); _s = transform.localScale; }
        private void Update()
        {
            _t += Time.deltaTime;
            // The velocity shrinks by 6% each frame.
            transform.position += _v * Time.deltaTime; _v *= 0.94f;
            // The growth term 1 + 1.5t is multiplied by a fade that reaches 0 at 0.7 seconds. At
            // 0.35 seconds the scale is 1.525 × 0.5, about 0.76 of the start.
            transform.localScale = _s * (1f + _t * 1.5f) * Mathf.Clamp01(1f - _t / 0.7f);
            if (_t > 0.7f) Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// The swamp board's theme.
    /// </summary>
    public sealed class ThemedBoard : MonoBehaviour
    {
        /// <summary>
        /// Build loads the layout without a null check, so callers should test this first.
        /// </summary>
        public static bool Available =>
            Props.Has("board_swamp_terrain") && Resources.Load<TextAsset>("Models/board_swamp_layout") != null;

        /// <summary>
        /// Bridge and Eye stay null unless the layout includes them.
        /// </summary>
        public BridgeView Bridge { get; private set; }
        public GiantEye Eye { get; private set; }
        /// <summary>
        /// Keyed by the lever's board space; a later lever with the same space replaces the earlier
        /// one.
        /// </summary>
        public readonly Dictionary<int, LeverView> Levers = new Dictionary<int, LeverView>();

        /// <summary>
        /// JsonUtility fills these fields by matching JSON keys to field names; some fields are
        /// read only by particular model cases in Build.
        /// </summary>
        [System.Serializable]
        public sealed class PropDef
        {
            public string name;
            public string model;
            public float[] pos;
            public float yaw;
            public float scale = 1f;
            public float spin;
            public int carts;
            public float radius;
            public bool eye;
            public float bob;
            public int sway;
            public int cart = -1;
            public int space = -1;
        }

        [System.Serializable]
        public sealed class LightDef
        {
            public float[] pos;
            public string color;
            public float range, intensity, flicker;
        }

        [System.Serializable]
        public sealed class BridgeDef
        {
            public float[] hinge, end;
            public float length, raisedAngle;
        }

        [System.Serializable]
        public sealed class Layout
        {
            public PropDef[] props;
            public LightDef[] lights;
            public BridgeDef bridge;
        }

        /// <summary>
        /// Reads the first three entries; a shorter array throws.
        /// </summary>
        private static Vector3 ToVector3(float[] p) => new Vector3(p[0], p[1], p[2]);

        /// <summary>
        /// Steps run in order: base meshes, layout props, cart linking, bridge, lights, fog, then
        /// scene mood. Spawn results are null-checked wherever components are attached.
        /// </summary>
        public static ThemedBoard Build(Transform root)
        {
            var json = Resources.Load<TextAsset>("Models/board_swamp_layout").text;
            var def = JsonUtility.FromJson<Layout>(json);
            var go = new GameObject("Themed");
            go.transform.SetParent(root, false);
            var board = go.AddComponent<ThemedBoard>();

            Props.Spawn("board_swamp_terrain", go.transform, Vector3.zero, 1f, 0f, false);
            Props.Spawn("board_swamp_static", go.transform, Vector3.zero, 1f, 0f, false);
            var water = Props.Spawn("board_swamp_water", go.transform, Vector3.zero, 1f, 0f, false);
            // The water pulses slowly, at a third of the lever speed.
            if (water != null) water.AddComponent<GlowPulse>().Speed = 0.7f;

            // The wheel is remembered so carts can be linked after the loop, whatever order the
            // layout lists them in.
            Transform wheel = null;
            foreach (var p in def.props)
            {
                var pos = ToVector3(p.pos);
                switch (p.model)
                {
                    case "ferris_wheel":
                    {
                        var obj = Props.Spawn("ferris_wheel", go.transform, pos, p.scale, p.yaw, false);
                        if (obj == null) break;
                        var spin = obj.AddComponent<AxisSpin>();
                        // The wheel turns about its local forward axis, the normal of the XY plane
                        // that FerrisCart places carts on, at p.spin degrees per second.
                        spin.Axis = Vector3.forward;
                        spin.Speed = p.spin;
                        wheel = obj.transform;
                        break;
                    }
                    case "ferris_cart":
                    {
                        var obj = Props.Spawn("ferris_cart", go.transform, pos, p.scale, p.yaw, false);
                        if (obj == null) break;
                        var cart = obj.AddComponent<FerrisCart>();
                        // Once the wheel is linked, the cart's LateUpdate overrides the spawn
                        // position and yaw every frame.
                        cart.Index = p.cart;
                        cart.Count = p.carts;
                        cart.Radius = p.radius;
                        cart.Center = pos;
                        break;
                    }
                    case "giant_eye":
                    {
                        // The eye gets an empty host so Build can parent its models under it; a
                        // second eye entry would replace the Eye reference.
                        var host = new GameObject("GiantEye");
                        host.transform.SetParent(go.transform, false);
                        host.transform.localPosition = pos;
                        board.Eye = host.AddComponent<GiantEye>();
                        board.Eye.Build();
                        break;
                    }
                    case "cauldron_goo":
                    {
                        var obj = Props.Spawn("cauldron_goo", go.transform, pos, p.scale, p.yaw, false);
                        if (obj == null) break;
                        var bob = obj.AddComponent<Bobber>();
                        // A bob of zero or less falls back to 0.05.
                        bob.Amplitude = p.bob > 0f ? p.bob : 0.05f;
                        bob.Spin = 25f;
                        obj.AddComponent<GlowPulse>().Speed = 2.2f;
                        break;
                    }
                    case "swamp_tentacle":
                    {
                        var obj = Props.Spawn("swamp_tentacle", go.transform, pos, p.scale, p.yaw, false);
                        if (obj == null) break;
                        obj.AddComponent<Swayer>();
                        break;
                    }
                    case "lever":
                    {
                        var host = new GameObject("Lever_" + p.space);
                        host.transform.SetParent(go.transform, false);
                        host.transform.localPosition = pos;
                        // Yaw goes on the host, so LeverView's handle tilt stays in the lever's
                        // own frame.
                        host.transform.localRotation = Quaternion.Euler(0f, p.yaw, 0f);
                        var view = host.AddComponent<LeverView>();
                        view.Build();
                        board.Levers[p.space] = view;
                        break;
                    }
                    default:
                        // Any other model is spawned as static scenery.
                        Props.Spawn(p.model, go.transform, pos, p.scale, p.yaw, false);
                        break;
                }
            }
            // If the layout has no wheel, Wheel stays null and carts keep their spawned pose.
            foreach (var c in go.GetComponentsInChildren<FerrisCart>()) c.Wheel = wheel;

            // The bridge is built only when the hinge has exactly three values.
            if (def.bridge != null && def.bridge.hinge != null && def.bridge.hinge.Length == 3)
            {
                var host = new GameObject("Bridge");
                host.transform.SetParent(go.transform, false);
                board.Bridge = host.AddComponent<BridgeView>();
                board.Bridge.Build(ToVector3(def.bridge.hinge), ToVector3(def.bridge.end), def.bridge.raisedAngle);
            }

            foreach (var l in def.lights)
            {
                var obj = new GameObject("Light");
                obj.transform.SetParent(go.transform, false);
                obj.transform.localPosition = ToVector3(l.pos);
                var light = obj.AddComponent<Light>();
                light.type = LightType.Point;
                // The parse result is ignored, and col is used as returned.
                ColorUtility.TryParseHtmlString(l.color, out var col);
                light.color = col;
                light.range = l.range;
                light.intensity = l.intensity;
                light.shadows = LightShadows.None;
                if (l.flicker > 0f) obj.AddComponent<Flicker>().Amount = l.flicker;
            }

            // Fog is per board and parents its quads here; NightMood is static and changes the
            // whole scene.
            board.Fog();
            NightMood();
            return board;
        }

        private static void NightMood()
        {
            // Every directional light in the scene is retinted and re-aimed, not only ones under
            // the board.
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type != LightType.Directional) continue;
                l.color = new Color(0.62f, 0.66f, 0.95f);
                l.intensity = 1.05f;
                l.transform.rotation = Quaternion.Euler(48f, -38f, 0f);
                l.shadowStrength = 0.75f;
            }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.36f, 0.3f, 0.52f);
            RenderSettings.ambientEquatorColor = new Color(0.22f, 0.26f, 0.32f);
            RenderSettings.ambientGroundColor = new Color(0.1f, 0.08f, 0.12f);
            // Linear fog runs from 38 to 95 units away from the camera.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = new Color(0.1f, 0.07f, 0.16f);
            RenderSettings.fogStartDistance = 38f;
            RenderSettings.fogEndDistance = 95f;

            var cam = Camera.main;
            if (cam != null)
            {
                cam.backgroundColor = new Color(0.07f, 0.05f, 0.12f);
                // URP renders volume effects only when post-processing is on for the camera.
                var data = cam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                if (data != null) data.renderPostProcessing = true;
            }
            // A global volume is made only when the scene has no Volume at all; an existing one is
            // left as it is.
            if (Object.FindFirstObjectByType<UnityEngine.Rendering.Volume>() == null)
            {
                var vol = new GameObject("PostFX").AddComponent<UnityEngine.Rendering.Volume>();
                vol.isGlobal = true;
                var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
                // Passing true marks every setting as overridden, so the Override calls below take
                // effect.
                var bloom = profile.Add<UnityEngine.Rendering.Universal.Bloom>(true);
                bloom.threshold.Override(0.85f);
                bloom.intensity.Override(1.1f);
                bloom.scatter.Override(0.65f);
                var vignette = profile.Add<UnityEngine.Rendering.Universal.Vignette>(true);
                vignette.intensity.Override(0.32f);
                vignette.smoothness.Override(0.45f);
                var color = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
                color.saturation.Override(14f);
                color.contrast.Override(10f);
                color.postExposure.Override(0.15f);
                var tone = profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(true);
                tone.mode.Override(UnityEngine.Rendering.Universal.TonemappingMode.Neutral);
                vol.profile = profile;
            }
        }

        /// <summary>Soft fog banks drifting just above the water.</summary>
        private void Fog()
        {
            // Without this template material, no fog is created.
            var fogTemplate = Resources.Load<Material>("TransparentLit");
            if (fogTemplate == null) return;
            // A single 128×128 texture is generated and shared by every bank.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Two Perlin octaves are weighted 0.65 and 0.35; the 9 offset samples a
                    // different region for the second.
                    float n = Mathf.PerlinNoise(x * 0.06f, y * 0.06f) * 0.65f
                              + Mathf.PerlinNoise(x * 0.17f + 9f, y * 0.17f) * 0.35f;
                    float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
                    // The radial falloff is 1 at the centre and 0 at 63.5 pixels, so the circle
                    // touches the texture's sides and the corners are clear.
                    float edge = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Where n × edge is below 0.09375 (0.15 / 1.6), alpha is 0, giving holes. At
                    // the centre with n 0.5, alpha is 0.65, or 165 of 255.
                    float a = Mathf.Clamp01(n * edge * 1.6f - 0.15f);
                    px[y * 128 + x] = new Color32(225, 215, 255, (byte)(a * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply();

            // The fixed seed gives the same fog arrangement on every build.
            var rnd = new System.Random(5);
            for (int i = 0; i < 14; i++)
            {
                var bank = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(bank.GetComponent<Collider>());
                bank.name = "Fog";
                bank.transform.SetParent(transform, false);
                // x runs from -20 to 20, z from -15 to 15, and height from 0.1 to 0.6.
                float x = (float)(rnd.NextDouble() * 40 - 20);
                float z = (float)(rnd.NextDouble() * 30 - 15);
                bank.transform.localPosition = new Vector3(x, 0.1f + (float)rnd.NextDouble() * 0.5f, z);
                // Tilting 90° on X lays the quad flat with its visible side facing up.
                bank.transform.localRotation = Quaternion.Euler(90f, (float)rnd.NextDouble() * 360f, 0f);
                float s = 7f + (float)rnd.NextDouble() * 6f;
                bank.transform.localScale = new Vector3(s, s, 1f);
                // Each bank gets its own material instance, though the texture is shared.
                var mat = new Material(fogTemplate);
                mat.SetTexture("_BaseMap", tex);
                mat.SetColor("_BaseColor", new Color(0.85f, 0.8f, 1f, 0.38f));
                mat.SetColor("_EmissionColor", new Color(0.12f, 0.1f, 0.18f));
                bank.GetComponent<Renderer>().material = mat;
                bank.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var d = bank.AddComponent<FogDrift>();
                // Drift is at most 0.25 units per second in X and 0.15 in Z.
                d.Velocity = new Vector3((float)(rnd.NextDouble() - 0.5) * 0.5f, 0f,
                                         (float)(rnd.NextDouble() - 0.5) * 0.3f);
            }
        }

        /// <summary>Set the bridge without ceremony.</summary>
        public void SetBridge(bool open)
        {
            if (Bridge != null) Bridge.Snap(open);
        }

        /// <summary>The swamp board's ceremony: pull the lever, then the bridge answers.</summary>
        public System.Collections.IEnumerator PlayBridge(int leverSpace, bool open)
        {
            // Yielding an IEnumerator inside a Unity coroutine runs it to completion first, so the
            // bridge waits for the lever. A missing lever skips straight to the bridge.
            if (Levers.TryGetValue(leverSpace, out var lever)) yield return lever.Pull();
            if (Bridge != null) yield return Bridge.Animate(open);
        }
    }
}
