/*
 * Gives a UI element springy feedback by easing its scale and rotation toward target values each
 * frame, using unscaled time so it also moves while the game is paused. Hover and select enlarge
 * and tilt it, press shrinks it, and release snaps it larger before it eases back. Pointer and
 * selection events only change the targets, and Update does the motion. The rest scale and
 * rotation come from Awake, and OnEnable snaps back to them. The shared hovered flag plays the
 * hover sound once per entry and decides whether a release counts as a click.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Image))]
public class JuicyButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
{
    [Header("Juice Physics Config")]
    [SerializeField] private Vector3 hoverScale = new Vector3(1.1f, 1.1f, 1.1f);
    [SerializeField] private float hoverRotationAngle = 2f;
    /// <summary>
    /// Sets the fraction of the remaining gap closed each frame: 15 at 60 fps gives 0.25. Lerp
    /// clamps the fraction at 1, so at very low frame rates the element jumps straight to its
    /// target.
    /// </summary>
    [SerializeField] private float lerpSpeed = 15f;

    private Vector3 originalScale;
    private Quaternion originalRotation;
    private Vector3 targetScale;
    private Quaternion targetRotation;
    private bool hovered;

    private void Awake()
    {
        originalScale = transform.localScale;
        originalRotation = transform.localRotation;
        ResetTargets();
    }

    private void OnEnable()
    {
        // Disabling the element mid-animation would otherwise leave it scaled or tilted when it is
        // enabled again.
        transform.localScale = originalScale;
        transform.localRotation = originalRotation;
        hovered = false;
        ResetTargets();
    }

    private void Update()
    {
        transform.localScale = Vector3.Lerp(transform.localScale, targetScale, Time.unscaledDeltaTime * lerpSpeed);
        transform.localRotation = Quaternion.Lerp(transform.localRotation, targetRotation, Time.unscaledDeltaTime * lerpSpeed);
    }

    private bool Interactable
    {
        get
        {
            var selectable = GetComponent<Selectable>();
            // With no Selectable, the element always counts as interactable.
            return selectable == null || selectable.IsInteractable();
        }
    }

    private void Hover()
    {
        if (!Interactable) return;
        // Scales each axis separately: an original scale of (2,2,2) with a hover scale of 1.1
        // gives 2.2.
        targetScale = Vector3.Scale(originalScale, hoverScale);
        targetRotation = originalRotation * Quaternion.Euler(0, 0, hoverRotationAngle);
        // Pointer enter and select both call this method, and hovered keeps the sound from playing
        // twice.
        if (!hovered) MonstersParty.Client.Sfx.Play("hover", 1f, 0.04f, 0.03f);
        hovered = true;
    }

    public void OnPointerEnter(PointerEventData eventData) { Hover(); }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
        ResetTargets();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!Interactable) return;
        // The press shrinks relative to the original scale, not the hover scale: 0.9 rather than
        // 1.1.
        targetScale = originalScale * 0.9f;
        targetRotation = originalRotation;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // A release after dragging off the button is no click.
        if (!Interactable || !hovered) return;
        // Jumps straight to 1.18 and sets the hover size as the target, so Update eases it back
        // down into a pop.
        transform.localScale = originalScale * 1.18f;
        targetScale = Vector3.Scale(originalScale, hoverScale);
        MonstersParty.Client.Sfx.Play("click", 1f, 0.04f, 0.03f);
    }

    public void OnSelect(BaseEventData eventData) { Hover(); }

    /// <summary>
    /// hovered is shared with the pointer, so deselecting while the pointer is over the element
    /// blocks the click until the pointer enters again.
    /// </summary>
    public void OnDeselect(BaseEventData eventData)
    {
        hovered = false;
        ResetTargets();
    }

    private void ResetTargets()
    {
        targetScale = originalScale;
        targetRotation = originalRotation;
    }
}
