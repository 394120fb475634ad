/*
 * Eases an item's local position toward Target each frame, optionally bobbing it and spinning it,
 * and keeps a shadow under the target that shrinks as Target rises. The first frame snaps straight
 * to Target, and the shadow is destroyed with the item.
 */
using UnityEngine;

namespace MonstersParty.Client
{
    public sealed class ItemMover : MonoBehaviour
    {
        public string Kind;
        public Vector3 Target;
        public Vector3 Spin;
        public float Bob;
        public Transform Shadow;
        bool _init;
        const float DodgeHeight = 9f;

        void Update()
        {
            if (!_init) { transform.localPosition = Target; _init = true; }
            // At 60 fps this closes about 27% of the gap per frame; the clamp keeps a long frame
            // from overshooting.
            var p = Vector3.Lerp(transform.localPosition, Target, Mathf.Clamp01(Time.deltaTime * 16f));
            // Phase depends on Target.x so items at different x bob out of step.
            if (Bob > 0f) p.y = Target.y + Mathf.Sin(Time.time * 4f + Target.x) * Bob;
            transform.localPosition = p;
            transform.Rotate(Spin * Time.deltaTime, Space.Self);
            if (Shadow != null)
            {
                float h = Mathf.Clamp01(Target.y / DodgeHeight);
                // For example, Target.y = 4.5 gives h = 0.5 and a shadow scale of 1.35.
                float s = Mathf.Lerp(2.1f, 0.6f, h);
                Shadow.localPosition = new Vector3(Target.x, 0.02f, Target.z);
                Shadow.localScale = new Vector3(s, 0.01f, s);
            }
        }

        void OnDestroy()
        {
            if (Shadow != null) Destroy(Shadow.gameObject);
        }
    }
}
