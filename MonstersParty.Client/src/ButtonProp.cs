/*
 * Builds a button prop fixed in front of and below a camera, which stays hidden until Show(true)
 * is called. When Press is called, the cap dips and shrinks a little, then springs back over the
 * next frames. Create tries the "button" prop and falls back to a flat red cylinder if that fails.
 * It records the cap's starting position and scale, and Update animates the cap relative to those
 * values.
 */
using UnityEngine;

namespace MonstersParty.Client
{
    // Camera-anchored button prop; Press() plays a short push-down animation of its cap.
    public sealed class ButtonProp : MonoBehaviour
    {
        private Transform _cap;
        private Vector3 _capRest;
        private Vector3 _capScale;
        /// <summary>
        /// Press sets this to 1 and Update drains it at 6 per second, so one press animates for
        /// about a sixth of a second.
        /// </summary>
        private float _press;

        public static ButtonProp Create(Transform cameraTransform)
        {
            GameObject go = new GameObject("ButtonProp");
            go.transform.SetParent(cameraTransform, false);
            // The prop is placed in camera-local space, so it moves with the view: slightly down
            // and 3.2 units ahead, tilted and turned to face the camera.
            go.transform.localPosition = new Vector3(0f, -0.95f, 3.2f);
            go.transform.localRotation = Quaternion.Euler(-35f, 180f, 0f);
            ButtonProp b = go.AddComponent<ButtonProp>();
            GameObject model = Props.Spawn("button", go.transform, Vector3.zero, 0.55f, 0f, false);
            if (model == null)
            {
                model = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                model.transform.SetParent(go.transform, false);
                model.transform.localScale = new Vector3(0.6f, 0.15f, 0.6f);
                model.GetComponent<Renderer>().material = Materials.Colored(new Color(0.9f, 0.2f, 0.2f), false, -1f);
                Destroy(model.GetComponent<Collider>());
            }
            // The spawned model itself is treated as the cap, so the whole model moves when
            // pressed.
            b._cap = model.transform;
            b._capRest = model.transform.localPosition;
            b._capScale = model.transform.localScale;
            // The prop starts hidden, and callers reveal it with Show.
            go.SetActive(false);
            return b;
        }

        public void Show(bool on) { gameObject.SetActive(on); }

        public void Press()
        {
            _press = 1f;
        }

        private void Update()
        {
            // Update does nothing on an instance that Create did not set up, or whose model is
            // gone.
            if (_cap == null) return;
            _press = Mathf.MoveTowards(_press, 0f, Time.deltaTime * 6f);
            // At full press the cap sits 0.12 units below rest, and halfway through the decay it
            // sits 0.06 units below.
            _cap.localPosition = _capRest + Vector3.down * 0.12f * _press;
            // The press squashes the scale the cap had in Create (the prop's or the fallback's).
            _cap.localScale = _capScale * (1f - 0.06f * _press);
        }
    }
}
