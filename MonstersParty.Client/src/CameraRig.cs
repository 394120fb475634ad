using UnityEngine;
namespace MonstersParty.Client
{
    /// Isometric RPG-style camera: top-down angle with a soft damped chase,
    /// so the board "floats" instead of snapping.
    public sealed class CameraRig : MonoBehaviour
    {
        public Transform Target;
        public float Distance = 16f, Pitch = 52f, Yaw = 35f, Smooth = 4f;
        public bool Overview;
        public Transform Anchor;     // when set, the camera settles onto its position and rotation
        public float AnchorSmooth = 5f;

        public void Shake(float amplitude, float duration)
        {
            // A new shake keeps the larger of the new amplitude and what is left of the current
            // one. For example, 0.5 half-way through its duration still counts as 0.25, so a
            // weaker hit never cuts a stronger shake short.
            _shakeAmp = Mathf.Max(_shakeAmp * (1f - _shakeT / Mathf.Max(0.01f, _shakeDur)), amplitude);
            _shakeDur = duration; _shakeT = 0f;
        }

        float _shakeAmp, _shakeDur, _shakeT;
        Vector3 _shakeOffset;

        void ApplyShake()
        {
            // remove last frame's offset (position was set by chase this LateUpdate)
            transform.position -= _shakeOffset;
            _shakeOffset = Vector3.zero;
            if (_shakeAmp <= 0f) return;
            _shakeT += Time.deltaTime;
            // Falloff runs from 1 to 0 over the duration and is squared below, so the shake fades
            // quickly at the end. A zero duration makes this -infinity and the clamp gives 0, which
            // ends the shake.
            float k = Mathf.Clamp01(1f - _shakeT / _shakeDur);
            if (k <= 0f) { _shakeAmp = 0f; return; }
            // Two Perlin samples taken along separate axes give independent sideways and vertical
            // jitter, each within plus or minus amplitude.
            float f = Time.time * 38f;
            _shakeOffset = (transform.right * (Mathf.PerlinNoise(f, 0f) - 0.5f) +
                            transform.up * (Mathf.PerlinNoise(0f, f) - 0.5f)) * 2f * _shakeAmp * k * k;
            transform.position += _shakeOffset;
        }

        public void SnapToAnchor()
        {
            if (Anchor == null) return;
            transform.position = Anchor.position;
            transform.rotation = Anchor.rotation;
        }

        Vector3 _focus;
        public Vector3 Focus => _focus;

        void LateUpdate()
        {
            // Undo last frame's shake before following, so the damped chase never builds on the
            // jitter.
            transform.position -= _shakeOffset;   // chase works on the unshaken position
            _shakeOffset = Vector3.zero;
            LateUpdateFollow();
            ApplyShake();
        }

        void LateUpdateFollow()
        {
            if (Anchor != null)
            {
                // glide onto the anchor's pose
                transform.position = Vector3.Lerp(transform.position, Anchor.position,
                    Time.deltaTime * AnchorSmooth);
                transform.rotation = Quaternion.Slerp(transform.rotation, Anchor.rotation,
                    Time.deltaTime * AnchorSmooth);
                return;
            }
            // With no target and no overview, the focus stays where it is.
            Vector3 want = Overview ? Vector3.zero : (Target != null ? Target.position : _focus);
            _focus = Vector3.Lerp(_focus, want, Time.deltaTime * Smooth);
            // The overview ignores Distance and Pitch and uses fixed values of 42 and 62°.
            // SnapToOverview must use the same values, or the camera drifts right after the snap.
            float dist = Overview ? 42f : Distance;
            var rot = Quaternion.Euler(Overview ? 62f : Pitch, Yaw, 0f);
            Vector3 off = rot * new Vector3(0f, 0f, -dist);
            // Lerping by deltaTime times Smooth gives frame-rate-dependent exponential smoothing.
            // At 60 fps with Smooth 4, each frame moves about 6.7% of the remaining gap.
            transform.position = Vector3.Lerp(transform.position, _focus + off, Time.deltaTime * Smooth);
            transform.rotation = Quaternion.Slerp(transform.rotation, rot, Time.deltaTime * Smooth);
        }

        public void SnapToOverview()
        {
            Overview = true;
            _focus = Vector3.zero;
            var rot = Quaternion.Euler(62f, Yaw, 0f);
            transform.position = rot * new Vector3(0f, 0f, -42f);
            transform.rotation = rot;
        }
    }
}
