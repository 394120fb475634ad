using UnityEngine;
using UnityEngine.UI;
namespace MonstersParty.Client
{
    // sine-pulse any CanvasGroup-less graphic's alpha — cheap idle "press me" cue
    public sealed class Blink : MonoBehaviour
    {
        private Graphic _g;
        private void Awake() { _g = GetComponent<Graphic>(); }
        /// <summary>
        /// Alpha swings between 0.10 and 1.00 about 0.64 times a second; unscaled time keeps it
        /// blinking while the game is paused.
        /// </summary>
        private void Update() { if (_g != null) { var c = _g.color; c.a = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f); _g.color = c; } }
    }
    // subtle breathing scale for idle actors
    public sealed class Pulse : MonoBehaviour
    {
        /// <summary>
        /// Scale stays within ±3% of one and overwrites any localScale set elsewhere.
        /// </summary>
        private void Update() { transform.localScale = Vector3.one * (1f + 0.03f * Mathf.Sin(Time.unscaledTime * 2.2f)); }
    }
}
