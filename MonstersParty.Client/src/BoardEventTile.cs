/*
 * Handles a monster stepping onto a board tile: it presses the tile, makes the monster flinch,
 * then after a delay plays a map animation state and fires the configured event. isTriggered
 * blocks repeat steps from the first step until the delayed coroutine finishes. After that the
 * tile rearms, or stays spent if rearm is off.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections;

public class BoardEventTile : MonoBehaviour
{
    [Header("Visual Feedback")]
    [SerializeField] private Animator tileAnimator;
    [SerializeField] private string stepTriggerName = "Press";

    [Header("Map Mutation Event")]
    [SerializeField] private Animator mapEnvironmentAnimator;
    [SerializeField] private string mapMutationStateName;

    [Header("Legacy (Monsters Party)")]
    [SerializeField] private float mutationDelay = 0.6f;
    [SerializeField] private bool rearm = true;
    [SerializeField] private UnityEvent onEventTriggered;

    private bool isTriggered = false;

    /// <summary>
    /// Replaces every listener, including ones wired in the Inspector. A null callback leaves the
    /// event with no listeners.
    /// </summary>
    public void Configure(UnityAction onTriggered, float delay = 0.6f, bool rearmAfter = true)
    {
        if (onEventTriggered == null)
            onEventTriggered = new UnityEvent();
        onEventTriggered.RemoveAllListeners();
        if (onTriggered != null)
            onEventTriggered.AddListener(onTriggered);
        mutationDelay = delay;
        rearm = rearmAfter;
    }

    public void OnMonsterStepOnTile(GameObject monster)
    {
        // Steps that arrive while a mutation is still waiting are ignored.
        if (isTriggered) return;
        isTriggered = true;

        // press the tile
        if (tileAnimator != null)
            tileAnimator.SetTrigger(stepTriggerName);

        // flinch the monster
        var monsterAnimator = monster != null ? monster.GetComponentInChildren<Animator>() : null;
        // An Animator with no controller cannot play the trigger, so the monster falls back to the
        // legacy Animation component.
        if (monsterAnimator != null && monsterAnimator.runtimeAnimatorController != null)
        {
            monsterAnimator.SetTrigger("Surprise");
        }
        else
        {
            var legacyAnimation = monster != null ? monster.GetComponentInChildren<Animation>() : null;
            if (legacyAnimation != null)
            {
                // Prefers a "Surprise" clip, then "Hit". If neither exists, the monster does not
                // flinch.
                string clipName = legacyAnimation["Surprise"] != null ? "Surprise"
                                : legacyAnimation["Hit"] != null ? "Hit"
                                : null;
                if (clipName != null)
                {
                    legacyAnimation.CrossFade(clipName, 0.08f);
                    // Queues "Idle" after the flinch so the monster does not stay frozen on the
                    // last frame.
                    if (legacyAnimation["Idle"] != null)
                        legacyAnimation.CrossFadeQueued("Idle", 0.2f);
                }
            }
        }

        StartCoroutine(ExecuteMapMutation());
    }

    private IEnumerator ExecuteMapMutation()
    {
        // WaitForSeconds uses scaled time, so a zero timeScale holds the mutation back.
        yield return new WaitForSeconds(mutationDelay);

        if (mapEnvironmentAnimator != null && !string.IsNullOrEmpty(mapMutationStateName))
            mapEnvironmentAnimator.Play(mapMutationStateName);

        onEventTriggered?.Invoke();

        // With rearm off, isTriggered stays true and the tile fires only once.
        if (rearm)
            isTriggered = false;
    }
}
