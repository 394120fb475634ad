/*
 * Builds and drives one shared 3D backdrop whose four mode sets (title, select, lobby and podium)
 * hang as children under a single root, so all positions are local to it. Create builds the
 * scenery, the camera anchors, the four empty mode roots and the select pedestals, and it starts
 * with every mode hidden. SetMode then shows one root and builds the title vignette the first time
 * it is needed. The select, lobby and podium sets are changed by the public calls. Each of those
 * calls rebuilds or reuses the objects it tracks in its own list or dictionary. Coroutines run on
 * this component, so they keep ticking while their set is hidden.
 */
using System.Collections;
using System.Collections.Generic;
using MonstersParty.Shared;
using UnityEngine;

namespace MonstersParty.Client;

/// <summary>The shared backdrop scene: a spooky fair at night, with a set for each screen mode (title, select, lobby, podium).</summary>
public sealed class Stage : MonoBehaviour
{
    /// <summary>
    /// World position of the stage root; every set, anchor and effect is placed in local space
    /// relative to it.
    /// </summary>
    public static readonly Vector3 Origin = new Vector3(0f, 0f, 400f);
    /// <summary>
    /// Shared palette for confetti pieces and the podium fireworks.
    /// </summary>
    private static readonly Color[] ConfettiColors =
    {
        new Color(1f, .85f, .2f), new Color(.9f, .3f, .4f), new Color(.3f, .6f, 1f), new Color(.4f, .9f, .4f), new Color(.8f, .5f, 1f)
    };

    /// <summary>
    /// Title runners; a non-empty list also marks the title vignette as already built.
    /// </summary>
    private readonly List<MonsterActor> _runners = new List<MonsterActor>();
    /// <summary>
    /// Select actors, pedestals and _pedModel are parallel lists filled together in BuildSelect, so
    /// index i in each refers to the same monster.
    /// </summary>
    private readonly List<MonsterActor> _selectActors = new List<MonsterActor>();
    private readonly List<GameObject> _pedestals = new List<GameObject>();
    private readonly List<bool> _pedModel = new List<bool>(); // which pedestal slots use the model (else primitive)
    /// <summary>
    /// -1 means nothing is picked yet; Confirm does nothing until Select has run.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Keyed by player id for occupied seats and by "seat" plus the seat index for empty ones, so a
    /// seat's placeholder and its player never share a key.
    /// </summary>
    private readonly Dictionary<string, MonsterActor> _lobbyActors = new Dictionary<string, MonsterActor>();
    /// <summary>
    /// Ids whose ready celebration has already played, so it runs once per switch to ready and not
    /// on every lobby refresh.
    /// </summary>
    private readonly HashSet<string> _readyShown = new HashSet<string>();
    private GameObject _titleRoot, _selectRoot, _lobbyRoot, _podiumRoot;
    /// <summary>
    /// The single running select or confirm effect; it is stopped before a new one starts so two
    /// animations never fight over one actor.
    /// </summary>
    private Coroutine _selectFx;
    /// <summary>
    /// Everything spawned for the podium, including finale effects and confetti, so the next
    /// ShowPodium can destroy it all.
    /// </summary>
    private readonly List<GameObject> _podiumObjects = new List<GameObject>();

    /// <summary>
    /// Factory: the component is added and built at once, so the roots and anchors exist before
    /// SetMode, Select or ShowLobby are called.
    /// </summary>
    public static Stage Create()
    {
        GameObject go = new GameObject("Stage");
        go.transform.position = Origin;
        Stage s = go.AddComponent<Stage>();
        s.Build();
        return s;
    }

    // Camera anchors (children of the stage, each looking at its own focus point).
    public Transform CamTitle { get; private set; }
    public Transform CamSelect { get; private set; }
    public Transform CamLobby { get; private set; }
    public Transform CamPodium { get; private set; }

    /// <summary>
    /// Positions the anchor first and then computes a world-space rotation toward the parent-space
    /// point, so it still aims correctly if the stage root is moved or turned.
    /// </summary>
    private static Transform Anchor(Transform parent, string name, Vector3 localPos, Vector3 lookAtLocal)
    {
        Transform a = new GameObject("Cam_" + name).transform;
        a.SetParent(parent, false);
        a.localPosition = localPos;
        a.rotation = Quaternion.LookRotation((parent.TransformPoint(lookAtLocal) - a.position).normalized, Vector3.up);
        return a;
    }

    /// <summary>
    /// Makes a collider-less cylinder whose base sits at localPos.
    /// </summary>
    private GameObject Disc(Transform parent, Vector3 localPos, float radius, float height, Color color, string name = "Disc")
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        g.name = name;
        g.transform.SetParent(parent, false);
        g.transform.localPosition = localPos + new Vector3(0f, height * .5f, 0f);
        // The built-in cylinder is 1 unit wide, so for radius .9 and height .25 the scale is (1.8,
        // .125, 1.8), and the centre is lifted .125 so the base rests at localPos.y.
        g.transform.localScale = new Vector3(radius * 2f, height * .5f, radius * 2f); // cylinder is two units tall
        g.GetComponent<Renderer>().material = Materials.Colored(color);
        // Collider removed so scenery never takes part in physics.
        Destroy(g.GetComponent<Collider>());
        return g;
    }

    private void Build()
    {
        // Ground: a dark floor around the party.
        Disc(transform, Vector3.zero, 40f, .2f, new Color(.09f, .07f, .15f), "Floor")
            .GetComponent<Renderer>().material = Materials.Colored(new Color(.09f, .07f, .15f), false, 0f);

        // An arc of dead trees and lanterns behind, spooky and in the mood.
        for (int i = 0; i < 6; i++)
        {
            // Six props on an arc 13 units out, at -80, -48, -16, 16, 48 and 80 degrees; even
            // indices are trees and odd ones are lanterns.
            float a = -80f + i * 32f;
            Vector3 pos = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, 13f);
            Props.Spawn(i % 2 == 0 ? "dead_tree" : "lantern", transform, pos, 1.2f, Random.Range(0f, 360f));
        }
        Props.Spawn("mansion", transform, new Vector3(6f, 0f, 26f), 1.6f, 180f);

        // The ferris wheel: it spins on its own, carts hang from it and stay level.
        Vector3 wheelPos = new Vector3(-11f, 6.6f, 21f);
        // If the wheel prop cannot be spawned, neither the spin nor any carts are set up.
        GameObject wheel = Props.Spawn("ferris_wheel", transform, wheelPos, 1f);
        if (wheel != null)
        {
            AxisSpin spin = wheel.AddComponent<AxisSpin>();
            spin.Axis = Vector3.forward;
            spin.Speed = 12f;
            const int carts = 6;
            for (int i = 0; i < carts; i++)
            {
                // Every cart starts at the wheel centre; FerrisCart receives its index, the cart
                // count, the radius and the centre.
                GameObject cart = Props.Spawn("ferris_cart", transform, wheelPos, 1f);
                // A cart that fails to spawn is skipped, and the others keep their own indices.
                if (cart == null) continue;
                FerrisCart fc = cart.AddComponent<FerrisCart>();
                fc.Wheel = wheel.transform; fc.Index = i; fc.Count = carts; fc.Radius = 4.2f; fc.Center = wheelPos;
            }
        }

        // Fair lights: coloured point lights around the scene.
        (Vector3, Color)[] lights = {
            (new Vector3(-11f, 7f, 17f), new Color(1f, .5f, .85f)),
            (new Vector3(6f, 4f, 20f), new Color(.5f, .8f, 1f)),
            (new Vector3(0f, 6f, 9f), new Color(1f, .75f, .5f))
        };
        // Three coloured point lights with the same range and intensity and different colours.
        foreach (var (p, c) in lights)
        {
            GameObject lg = new GameObject("FrontLight", typeof(Light));
            lg.transform.SetParent(transform, false);
            lg.transform.localPosition = p;
            Light l = lg.GetComponent<Light>();
            l.type = LightType.Point; l.range = 14f; l.intensity = 1.4f; l.color = c;
        }
        Props.Spawn("gravestone", transform, new Vector3(-9f, 0f, 9f), 1.2f, 20f);
        Props.Spawn("gravestone", transform, new Vector3(9f, 0f, 10f), 1.2f, -30f);

        // Camera anchors for each mode.
        CamTitle = Anchor(transform, "Title", new Vector3(0f, 2.2f, -11f), new Vector3(0f, 1.2f, 2f));
        // Each anchor looks from behind the stage (negative z) toward a point near its own set.
        CamSelect = Anchor(transform, "Select", new Vector3(0f, 4.2f, -10.5f), new Vector3(0f, 1.1f, 2.5f));
        CamLobby = Anchor(transform, "Lobby", new Vector3(0f, 3.4f, -9.5f), new Vector3(0f, 1f, 1.5f));
        CamPodium = Anchor(transform, "Podium", new Vector3(0f, 3.6f, -9f), new Vector3(0f, 1.4f, 1f));

        // The mode roots are parented with worldPositionStays false, so they sit at the stage
        // origin.
        _titleRoot = new GameObject("TitleMode"); _titleRoot.transform.SetParent(transform, false);
        _selectRoot = new GameObject("SelectMode"); _selectRoot.transform.SetParent(transform, false);
        _lobbyRoot = new GameObject("LobbyMode"); _lobbyRoot.transform.SetParent(transform, false);
        _podiumRoot = new GameObject("PodiumMode"); _podiumRoot.transform.SetParent(transform, false);
        // The select set is built up front; the title set is built lazily in SetMode.
        BuildSelect();
        // Every set starts hidden until the first SetMode.
        _titleRoot.SetActive(false); _selectRoot.SetActive(false); _lobbyRoot.SetActive(false); _podiumRoot.SetActive(false);
    }

    /// <summary>
    /// Exactly one root is active per known mode name; any other string hides all four.
    /// </summary>
    public void SetMode(string mode)
    {
        _titleRoot.SetActive(mode == "title");
        _selectRoot.SetActive(mode == "select");
        _lobbyRoot.SetActive(mode == "lobby");
        _podiumRoot.SetActive(mode == "podium");
        // Lazy one-time build; the vignette's coroutines keep running in the background and pause
        // themselves while the title root is hidden.
        if (mode == "title" && _runners.Count == 0) BuildTitle(); // built once so the coroutines survive
    }

    // Title vignette: runners crossing the plaza, two monsters tossing a dice and a slime chasing a monster.
    private void BuildTitle()
    {
        // Indices 0, 1 and 2 go to the dice throwers and the chase victim; runners use the rest.
        MonsterInfo[] mons = Monsters.All;
        // A few extras run across the plaza.
        for (int i = 3; i < mons.Length; i++)
        {
            // Runner i starts at x = -14 + i*3.6 on alternating lanes at z 5.5 or 7.1; for i = 3
            // that is x -3.2, z 7.1, with a speed of 2.95.
            MonsterActor m = MonsterActor.Spawn(mons[i].Id, _titleRoot.transform, new Vector3(-14f + i * 3.6f, 0f, 5.5f + (i % 2) * 1.6f), .9f, 90f);
            m.Play("Run", .1f, "Walk");
            _runners.Add(m);
            StartCoroutine(RunnerLoop(m, 2.2f + i * .25f));
        }
        MonsterActor left = MonsterActor.Spawn(mons[0].Id, _titleRoot.transform, new Vector3(-3.4f, 0f, .4f), 1.0f, 90f);
        MonsterActor right = MonsterActor.Spawn(mons[1].Id, _titleRoot.transform, new Vector3(3.4f, 0f, .4f), 1.0f, -90f);
        GameObject toy = Props.Spawn("dice", _titleRoot.transform, Vector3.up, .35f);
        // The toss only starts when both throwers and the dice exist.
        if (toy != null && left != null && right != null) StartCoroutine(DiceToss(left, right, toy.transform));
        // And a slime that keeps chasing the same monster.
        MonsterActor victim = MonsterActor.Spawn(mons[2].Id, _titleRoot.transform, new Vector3(-16f, 0f, 2.6f), .95f, 90f);
        if (victim != null) StartCoroutine(SlimeChase(victim, MakeSlime(_titleRoot.transform)));
    }

    // The dice changes hands; every fourth throw bonks the catcher and bounces back to the thrower, who celebrates.
    private IEnumerator DiceToss(MonsterActor a, MonsterActor b, Transform dice)
    {
        // Counts throws so every fourth one is a bonk.
        int throws = 0;
        MonsterActor from = a, to = b;
        while (true)
        {
            // The stage component stays active while the title is hidden, so the loop waits frame
            // by frame instead of animating an invisible set.
            if (!_titleRoot.activeInHierarchy) { yield return null; continue; }
            // throws becomes 4, 8, 12 and so on for a bonk.
            bool bonk = (++throws) % 4 == 0;
            // Started as its own coroutine so the wind-up animation plays alongside the throw
            // instead of delaying it.
            StartCoroutine(from.PlayOnce(from.Has("Hit") ? "Hit" : "Jump"));
            yield return new WaitForSeconds(.3f); // wind-up before the throw
            Sfx.Play("whoosh", .25f, .15f, .03f);
            Vector3 p0 = from.transform.localPosition + Vector3.up * 1.6f;
            // A bonk aims higher, at the catcher's head (1.9 instead of 1.3).
            Vector3 p1 = to.transform.localPosition + Vector3.up * (bonk ? 1.9f : 1.3f);
            // t grows by deltaTime/.75, so the flight lasts about .75 s, with a sine arc that
            // peaks 2.2 units above the straight line at t = .5.
            for (float t = 0f; t < 1f; t += Time.deltaTime / .75f)
            {
                dice.localPosition = Vector3.Lerp(p0, p1, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 2.2f;
                dice.Rotate(380f * Time.deltaTime, 520f * Time.deltaTime, 0f);
                yield return null;
            }
            if (bonk)
            {
                Sfx.Play("dice_hit", .5f, .04f, .03f);
                StartCoroutine(to.PlayOnce(to.Has("Hurt") ? "Hurt" : "Lose"));
                // The bounce back starts wherever the dice ended its flight and goes to the
                // thrower, over 1.1 s with a higher 3.5 arc.
                Vector3 q0 = dice.localPosition, q1 = from.transform.localPosition + Vector3.up * 1.3f;
                for (float t = 0f; t < 1f; t += Time.deltaTime / 1.1f)
                {
                    dice.localPosition = Vector3.Lerp(q0, q1, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 3.5f;
                    dice.Rotate(-600f * Time.deltaTime, 200f * Time.deltaTime, 0f);
                    yield return null;
                }
                StartCoroutine(from.PlayOnce(from.Has("Win") ? "Win" : "Jump"));
                // No swap after a bonk, so the same monster throws again.
                yield return new WaitForSeconds(1.4f);
            }
            else
            {
                Sfx.Play("step", .3f, .2f, .03f);
                yield return new WaitForSeconds(.5f);
                // A normal catch swaps roles so the catcher throws next.
                MonsterActor swap = from; from = to; to = swap;
            }
        }
    }

    /// <summary>
    /// Builds a slime from primitives that faces +x, the chase direction: a squat body, two eyes
    /// with pupils and a green glow.
    /// </summary>
    private static Transform MakeSlime(Transform parent)
    {
        Transform root = new GameObject("TitleSlime").transform;
        root.SetParent(parent, false);
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Destroy(body.GetComponent<Collider>());
        body.transform.SetParent(root, false);
        body.transform.localScale = new Vector3(1.3f, 1f, 1.3f);
        // The body sphere is 1 unit tall, so lifting it .5 puts its bottom on the ground.
        body.transform.localPosition = new Vector3(0f, .5f, 0f);
        body.GetComponent<Renderer>().material = Materials.Colored(new Color(.35f, 1f, .4f), true);
        foreach (float sx in new float[] { -.22f, .22f }) // big googly eyes over the front
        {
            GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(eye.GetComponent<Collider>());
            // Eyes are children of the body and inherit its (1.3, 1, 1.3) scale.
            eye.transform.SetParent(body.transform, false);
            eye.transform.localScale = new Vector3(.22f, .3f, .22f);
            // x .38 pushes the eye toward the body's front surface; sx spreads the two eyes
            // sideways along z.
            eye.transform.localPosition = new Vector3(.38f, .18f, sx);
            eye.GetComponent<Renderer>().material = Materials.Colored(Color.white);
            GameObject pupil = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(pupil.GetComponent<Collider>());
            pupil.transform.SetParent(eye.transform, false);
            pupil.transform.localScale = Vector3.one * .5f;
            // The pupil sits further along +x inside the eye, so it shows on the front.
            pupil.transform.localPosition = new Vector3(.35f, 0f, 0f);
            pupil.GetComponent<Renderer>().material = Materials.Colored(new Color(.08f, .05f, .1f));
        }
        GameObject lightGo = new GameObject("SlimeLight", typeof(Light));
        lightGo.transform.SetParent(root, false);
        lightGo.transform.localPosition = Vector3.up * .8f;
        Light l = lightGo.GetComponent<Light>();
        l.type = LightType.Point; l.range = 4f; l.intensity = 1.6f; l.color = new Color(.4f, 1f, .45f);
        return root;
    }

    // One lap: the victim strolls, turns round in surprise, then flees with the slime hopping close behind.
    private IEnumerator SlimeChase(MonsterActor victim, Transform slime)
    {
        // Each lap resets both figures, so the chase repeats the same way; the hidden-set check is
        // made only at the start of a lap.
        while (true)
        {
            if (!_titleRoot.activeInHierarchy) { yield return null; continue; }
            Vector3 p = new Vector3(-14f, 0f, 2.6f);
            victim.transform.localPosition = p;
            slime.localPosition = new Vector3(-21f, 0f, 2.6f);
            victim.Play("Walk", .1f);
            // Strolls for 1.2 s at 1.2 units/s, about 1.44 units, to roughly x -12.6.
            for (float t = 0f; t < 1.2f; t += Time.deltaTime) { p.x += 1.2f * Time.deltaTime; victim.transform.localPosition = p; yield return null; }
            // Turns the model round to face the slime for the surprise, then faces back to run.
            if (victim.Model != null) victim.Model.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Yielding the nested routine waits until the surprise animation ends before the run
            // starts.
            yield return victim.PlayOnce(victim.Has("Surprise") ? "Surprise" : "Jump");
            if (victim.Model != null) victim.Model.localRotation = Quaternion.Euler(0f, 90f, 0f);
            victim.Play("Run", .1f, "Walk");
            float hop = 0f;
            // At 5.2 units/s the run from about -12.6 to 17 lasts roughly 5.7 s.
            while (p.x < 17f)
            {
                p.x += 5.2f * Time.deltaTime;
                victim.transform.localPosition = p;
                hop += Time.deltaTime * 4.2f;
                Vector3 s = slime.localPosition;
                // The slime's 5.6 top speed is only .4 units/s above the victim's, so it gains
                // slowly from its 7-unit head start and can never pass the 2.6 gap.
                s.x = Mathf.MoveTowards(s.x, p.x - 2.6f, 5.6f * Time.deltaTime); // always a step away
                // hop advances 4.2 rad/s, so |sin| gives one bounce about every .75 s, up to .9
                // high.
                s.y = Mathf.Abs(Mathf.Sin(hop)) * .9f; // a wet hop
                slime.localPosition = s;
                // Below .25 height the slime flattens; at y 0, squash = 1 - .25*1.2 = .7.
                float squash = 1f - Mathf.Clamp01(.25f - s.y) * 1.2f; // flattens near the ground
                // Widening by 1/sqrt(squash) keeps the volume constant: at .7 the width is about
                // 1.195, and 1.195² × .7 ≈ 1.
                slime.localScale = new Vector3(1f / Mathf.Sqrt(squash), squash, 1f / Mathf.Sqrt(squash));
                yield return null;
            }
            yield return new WaitForSeconds(2.5f);
        }
    }

    // A runner crossing the plaza to the right, wrapping round into a random lane and jumping now and then.
    private IEnumerator RunnerLoop(MonsterActor a, float speed)
    {
        // The first jump comes 1 to 4 s after the runner starts, and later ones 2 to 6 s apart.
        float nextJump = Time.time + Random.Range(1f, 4f);
        while (true)
        {
            if (!_titleRoot.activeInHierarchy) { yield return null; continue; }
            Vector3 p = a.transform.localPosition;
            p.x += speed * Time.deltaTime;
            // Off the right edge the runner wraps to x -16 into one of three lanes, z 1.5, 2.9 or
            // 4.3 (the integer Range excludes 3).
            if (p.x > 16f) { p.x = -16f; p.z = 1.5f + Random.Range(0, 3) * 1.4f; }
            a.transform.localPosition = p;
            if (Time.time > nextJump && a.Has("Jump"))
            {
                nextJump = Time.time + Random.Range(2f, 6f);
                // Waiting for the jump to end also stops forward motion while it plays, then it
                // goes back to Run or Walk.
                yield return a.PlayOnce("Jump", a.Has("Run") ? "Run" : "Walk");
            }
            else yield return null;
        }
    }

    /// <summary>
    /// Lays every monster out on a fan of pedestals, each with a dimmed actor.
    /// </summary>
    private void BuildSelect()
    {
        MonsterInfo[] mons = Monsters.All;
        for (int i = 0; i < mons.Length; i++)
        {
            // Spreads the monsters evenly from -70 to 70 degrees; with five they sit at -70, -35,
            // 0, 35 and 70, and a lone monster is centred at 0.
            float t = mons.Length > 1 ? i / (float)(mons.Length - 1) : .5f;
            float ang = Mathf.Lerp(-70f, 70f, t) * Mathf.Deg2Rad;
            float r = 7.5f;
            // Radius 7.5, then moved 3.5 back, so the middle one lands at (0, 0, 4).
            Vector3 pos = new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r - 3.5f);
            ColorUtility.TryParseHtmlString(mons[i].Color, out Color baseCol);
            GameObject ped = Props.Spawn("pedestal_drum", _selectRoot.transform, pos, 1f, 180f);
            if (ped != null)
            {
                ped.name = "Pedestal_" + mons[i].Id;
                Props.Tint(ped, "PedTint", Color.Lerp(baseCol, Color.black, .45f));
            }
            // Records before the fallback whether the slot holds the drum model or a primitive
            // disc; Select scales the two differently.
            _pedModel.Add(ped != null);
            if (ped == null)
                ped = Disc(_selectRoot.transform, pos, 1.1f, .35f, Color.Lerp(baseCol, Color.black, .45f), "Pedestal_" + mons[i].Id);
            _pedestals.Add(ped);
            // The actor starts at .35, the top of an unselected pedestal of either kind.
            MonsterActor actor = MonsterActor.Spawn(mons[i].Id, _selectRoot.transform, pos + new Vector3(0f, .35f, 0f), .9f, 180f);
            actor.SetDimmed(true);
            _selectActors.Add(actor);
        }
    }

    public int SelectedIndex => _selected;

    /// <summary>
    /// Highlights one monster by raising its pedestal and actor, lightening its colour and
    /// restarting the show-off effect.
    /// </summary>
    public void Select(int index)
    {
        // Out-of-range indices are clamped, so callers can pass index ± 1 freely.
        index = Mathf.Clamp(index, 0, _selectActors.Count - 1);
        // Re-selecting the current pick returns early, so its effect is not restarted.
        if (index == _selected) return;
        _selected = index;
        if (_selectFx != null) StopCoroutine(_selectFx);
        for (int i = 0; i < _selectActors.Count; i++)
        {
            bool on = i == index;
            _selectActors[i].SetDimmed(!on);
            if (!on)
            {
                _selectActors[i].Idle();
                // Undoes any sway left by SelectFx on a monster losing the highlight.
                _selectActors[i].Model.localRotation = Quaternion.Euler(0f, 180f, 0f); // back to default pose
            }
            // The pedestal grows under the selected monster and shrinks under the rest.
            Transform pt = _pedestals[i].transform;
            // Selected pedestals move 30% toward white; the rest move 45% toward black, the same
            // shade BuildSelect starts with.
            Color pc = on ? Color.Lerp(_selectActors[i].Color, Color.white, .30f) : Color.Lerp(_selectActors[i].Color, Color.black, .45f);
            float top; // where this pedestal's top face sits, to keep the actor standing on it
            if (_pedModel[i])
            {
                // The drum model is doubled in height when selected, so its top goes from .35 to
                // .7.
                pt.localScale = new Vector3(1f, on ? 2f : 1f, 1f);
                Props.Tint(_pedestals[i], "PedTint", pc);
                top = on ? .7f : .35f;
            }
            else
            {
                // Discs keep their 1.1 radius (x scale 2.2); y scale .35 against .175 gives height
                // .7 against .35, and centring at half height keeps the base on the ground.
                pt.localScale = new Vector3(2.2f, on ? .35f : .175f, 2.2f);
                Vector3 p = pt.localPosition; p.y = on ? .35f : .175f; pt.localPosition = p;
                _pedestals[i].GetComponent<Renderer>().material = Materials.Colored(pc, on);
                top = on ? .7f : .35f;
            }
            // Stands the actor on the pedestal's new top.
            Vector3 ap = _selectActors[i].transform.localPosition; ap.y = top; _selectActors[i].transform.localPosition = ap;
            // Resets any squash left by an interrupted ConfirmFx.
            _selectActors[i].transform.localScale = Vector3.one;
        }
        _selectFx = StartCoroutine(SelectFx(_selectActors[index]));
    }

    private IEnumerator SelectFx(MonsterActor a) // a surprised hop, then a sway to show itself off, over and over
    {
        // Loops a surprise hop and then a 2.2 s sway of ±14 degrees around front-facing, at 2.4
        // rad/s.
        if (a.Model != null) a.Model.localRotation = Quaternion.Euler(0f, 180f, 0f);
        while (true)
        {
            yield return a.PlayOnce(a.Has("Surprise") ? "Surprise" : "Jump");
            for (float t = 0f; t < 2.2f; t += Time.deltaTime) // admire themselves
            {
                if (a.Model != null) a.Model.localRotation = Quaternion.Euler(0f, 180f + Mathf.Sin(t * 2.4f) * 14f, 0f);
                yield return null;
            }
        }
    }

    /// <summary>Celebrates the locked-in pick with confetti and a squash-and-stretch hop.</summary>
    public void Confirm()
    {
        // Without a selection there is nothing to celebrate.
        if (_selected < 0) return;
        if (_selectFx != null) StopCoroutine(_selectFx);
        _selectFx = StartCoroutine(ConfirmFx(_selectActors[_selected]));
    }

    private IEnumerator ConfirmFx(MonsterActor a)
    {
        if (a.Model != null) a.Model.localRotation = Quaternion.Euler(0f, 180f, 0f);
        // Taken after Select has set the height, so it is the pedestal top; confetti passes it as
        // the floor height.
        Vector3 basePos = a.transform.localPosition;
        // A burst of confetti rains down onto the picked pedestal
        for (int i = 0; i < 26; i++)
            SpawnConfetti(_selectRoot.transform, basePos + new Vector3(Random.Range(-1f, 1f), 3.2f + Random.Range(0f, 1.2f), Random.Range(-1f, 1f)), basePos.y);
        // A .35 s hop where k peaks at t = .5, giving scale (1.25, 1.4, 1.25) and a .6 lift; the
        // 2π term pinches x early (at t = .25, x ≈ 1.03).
        for (float t = 0f; t < 1f; t += Time.deltaTime / .35f)
        {
            float k = Mathf.Sin(t * Mathf.PI);
            a.transform.localScale = new Vector3(1f + .25f * k - .15f * Mathf.Sin(t * Mathf.PI * 2f), 1f + .4f * k, 1f + .25f * k);
            a.transform.localPosition = basePos + Vector3.up * .6f * k;
            yield return null;
        }
        // The loop stops just short of t = 1, so scale and position are snapped back exactly.
        a.transform.localScale = Vector3.one;
        a.transform.localPosition = basePos;
        while (true) yield return a.PlayOnce("Win", "Win"); // the chosen one never stops celebrating
    }

    /// <summary>
    /// Spawns one thin, collider-less confetti card with a random colour and tilt, and hands
    /// ConfettiPiece the floor height.
    /// </summary>
    private void SpawnConfetti(Transform parent, Vector3 localPos, float floorY)
    {
        GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cube);
        c.transform.SetParent(parent, false);
        c.transform.localPosition = localPos;
        c.transform.localScale = new Vector3(.18f, .03f, .12f);
        c.transform.localRotation = Random.rotation;
        c.GetComponent<Renderer>().material = Materials.Colored(ConfettiColors[Random.Range(0, ConfettiColors.Length)], true);
        Destroy(c.GetComponent<Collider>());
        c.AddComponent<ConfettiPiece>().FloorY = floorY;
    }

    /// <summary>Lobby: a row of seats, one per slot; players stand on pedestals, empty seats show as plain discs.</summary>
    public void ShowLobby(RoomStatePayload room, string myId)
    {
        // Never fewer seats than players, so extra players still get a spot.
        int seats = Mathf.Max(room.Seats, room.Players.Count);
        HashSet<string> alive = new HashSet<string>();
        for (int i = 0; i < seats; i++)
        {
            // Centres the row on x 0 with 2.3 spacing; four seats give x -3.45, -1.15, 1.15 and
            // 3.45.
            float x = (i - (seats - 1) * .5f) * 2.3f;
            Vector3 pos = new Vector3(x, 0f, 1.5f);
            // Seats past the player list show placeholders, created once and then only moved.
            if (i >= room.Players.Count)
            {
                string key = "seat" + i;
                alive.Add(key);
                if (!_lobbyActors.ContainsKey(key))
                {
                    GameObject s = new GameObject("Seat_" + i);
                    s.transform.SetParent(_lobbyRoot.transform, false);
                    Disc(s.transform, Vector3.zero, .9f, .25f, new Color(.20f, .17f, .28f));
                    // A bare MonsterActor on the seat object serves only to carry the floating
                    // label.
                    MonsterActor e = s.AddComponent<MonsterActor>();
                    _lobbyActors[key] = e;
                    e.SetLabel("vazia", new Color(1f, 1f, 1f, .4f), 1.2f);
                }
                _lobbyActors[key].transform.localPosition = pos;
                continue;
            }
            PlayerState p = room.Players[i];
            alive.Add(p.Id);
            // Respawns when the player is new or has switched monster; the old actor is destroyed
            // first.
            if (!_lobbyActors.TryGetValue(p.Id, out MonsterActor actor) || actor.MonsterId != p.Monster)
            {
                if (actor != null) Destroy(actor.gameObject);
                actor = MonsterActor.Spawn(p.Monster, _lobbyRoot.transform, pos, .9f, 180f);
                // The pedestal is a child of the actor, so it moves and is destroyed with it.
                GameObject pedestal = Props.Spawn("pedestal_drum", actor.transform, Vector3.zero, .8f, 180f);
                if (pedestal != null) Props.Tint(pedestal, "PedTint", Color.Lerp(actor.Color, Color.black, .2f));
                else Disc(actor.transform, Vector3.zero, .9f, .25f, Color.Lerp(actor.Color, Color.black, .4f));
                // Lift the model so it stands on the pedestal's top face instead of sinking into it.
                if (actor.Model != null) actor.Model.localPosition = new Vector3(0f, pedestal != null ? .29f : .25f, 0f);
                _lobbyActors[p.Id] = actor;
                // New arrivals announce themselves with a jump.
                StartCoroutine(actor.PlayOnce("Jump"));
            }
            actor.transform.localPosition = pos;
            // The ready animation plays only on the switch to ready; clearing the id when unready
            // lets it play again next time.
            if (p.Ready && !_readyShown.Contains(p.Id))
            {
                _readyShown.Add(p.Id);
                StartCoroutine(actor.PlayOnce(actor.Has("Pump") ? "Pump" : "Win"));
            }
            if (!p.Ready) _readyShown.Remove(p.Id);
            // Host and ready give "host · pronto", ready alone "pronto", host alone "host"; the
            // tag goes on a smaller second line with a rich-text size tag.
            string tag = (p.IsHost ? "host" : "") + (p.Ready ? (p.IsHost ? " · pronto" : "pronto") : "");
            actor.SetLabel(p.Name + (p.Id == myId ? " (você)" : "") + (tag.Length > 0 ? "\n<size=36>" + tag + "</size>" : ""),
                p.Ready ? UiKit.Accent : Color.white, 2.3f);
        }
        // Keys are copied first because the dictionary cannot change while it is being enumerated;
        // a seat that gains a player drops its "seat" placeholder here.
        List<string> gone = new List<string>(_lobbyActors.Keys);
        foreach (string k in gone)
            if (!alive.Contains(k)) { Destroy(_lobbyActors[k].gameObject); _lobbyActors.Remove(k); }
    }

    public void ClearLobby()
    {
        // The null check skips actors whose objects were already destroyed.
        foreach (MonsterActor actor in _lobbyActors.Values) if (actor != null) Destroy(actor.gameObject);
        _lobbyActors.Clear();
    }

    /// <summary>Podium: everyone in ranking order, the top three on taller medal blocks. Returns the actors for the finale.</summary>
    public List<MonsterActor> ShowPodium(GameSnapshot s)
    {
        // Tears down the previous podium, including any finale effects and confetti added later.
        foreach (GameObject o in _podiumObjects) if (o != null) Destroy(o);
        _podiumObjects.Clear();
        List<MonsterActor> winners = new List<MonsterActor>();
        // The two arrays are indexed by placing, and only for the first three.
        float[] heights = { 1.6f, 1.05f, .7f }; // block heights for first, second and third
        float[] x = { 0f, -2.6f, 2.6f };        // first in the middle, second and third to the sides
        for (int i = 0; i < s.Ranking.Count; i++)
        {
            // A ranked id with no matching player is skipped, but it still takes up its placing
            // number and position.
            PlayerState p = s.Players.Find(q => q.Id == s.Ranking[i]);
            if (p == null) continue;
            Vector3 pos;
            float h;
            if (i < 3) { pos = new Vector3(x[i], 0f, 1f); h = heights[i]; }
            else { pos = new Vector3(-6f + (i - 3) * 2.4f, 0f, 4.5f); h = .3f; } // the rest queue up behind
            // Unknown monsters fall back to grey before darkening for the back-row blocks.
            ColorUtility.TryParseHtmlString(Monsters.Find(p.Monster)?.Color ?? "#888888", out Color baseCol);
            // Fixed colours mark the first three placings; the rest use their monster colour
            // darkened 50%.
            Color blockCol = i == 0 ? new Color(.95f, .72f, .2f)
                : i == 1 ? new Color(.72f, .74f, .82f)
                : i == 2 ? new Color(.72f, .42f, .2f)
                : Color.Lerp(baseCol, Color.black, .5f);
            GameObject block = Props.Spawn("podium_block", _podiumRoot.transform, pos, 1f, 180f);
            if (block != null)
            {
                block.name = "Podium_" + i;
                block.transform.localScale = new Vector3(i < 3 ? 1f : .85f, h, i < 3 ? 1f : .85f);
                Props.Tint(block, "PodTint", blockCol);
            }
            else block = Disc(_podiumRoot.transform, pos, 1.1f, h, blockCol, "Podium_" + i);
            _podiumObjects.Add(block);
            // Tries a medal sprite and then a rank sprite; with neither there is no badge.
            Sprite medal = UiKit.Sprite("medal_" + (i + 1)) ?? UiKit.Sprite("rank_" + (i + 1));
            if (medal != null)
            {
                GameObject badge = new GameObject("Rank_" + (i + 1), typeof(SpriteRenderer));
                badge.transform.SetParent(_podiumRoot.transform, false);
                // Placed at half the block height (at least .18) and 1.3 toward the camera side.
                badge.transform.localPosition = pos + new Vector3(0f, Mathf.Max(.18f, h * .5f), -1.3f);
                float size = Mathf.Max(medal.rect.width, medal.rect.height) / medal.pixelsPerUnit;
                // Divides by the sprite's longest side in world units, so that side ends up .8
                // units for the top three and .45 for the rest; the .01 floor prevents division by
                // zero.
                badge.transform.localScale = Vector3.one * ((i < 3 ? .8f : .45f) / Mathf.Max(.01f, size));
                badge.GetComponent<SpriteRenderer>().sprite = medal;
                _podiumObjects.Add(badge);
            }
            MonsterActor a = MonsterActor.Spawn(p.Monster, _podiumRoot.transform, pos + new Vector3(0f, h, 0f), .9f, 180f);
            a.SetLabel(string.Format("{0}º {1}", i + 1, p.Name), i == 0 ? UiKit.Accent : Color.white, 2.2f);
            _podiumObjects.Add(a.gameObject);
            winners.Add(a);
        }
        // Actors in placing order with skipped ids left out; the first entry is the finale's
        // natural winner.
        return winners;
    }

    /// <summary>Finale for the winner: a star shower, fireworks and a spotlight.</summary>
    public void Celebrate(MonsterActor winner)
    {
        // Builds the winner's finale under the podium root and adds it to _podiumObjects, so the
        // next ShowPodium removes it.
        if (winner == null) return;
        GameObject cubeSrc = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // A temporary primitive supplies the built-in cube mesh for the particle renderers; only
        // its GameObject is destroyed.
        Mesh cube = cubeSrc.GetComponent<MeshFilter>().sharedMesh;
        Destroy(cubeSrc);
        Vector3 at = winner.transform.localPosition;

        // Star shower falling from above the winner.
        GameObject showerGo = new GameObject("StarShower", typeof(ParticleSystem));
        showerGo.transform.SetParent(_podiumRoot.transform, false);
        showerGo.transform.localPosition = at + Vector3.up * 4.5f;
        // A 90 degree turn on x points the system's forward emission axis straight down.
        showerGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // emit downwards
        ParticleSystem shower = showerGo.GetComponent<ParticleSystem>();
        // The system is stopped and cleared before it is configured, because Unity refuses to
        // change main.duration while a system is playing.
        shower.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var m = shower.main;
        m.duration = 5f; m.loop = true; m.startLifetime = 2.6f; m.startSpeed = .6f;
        m.startSize = new ParticleSystem.MinMaxCurve(.07f, .16f);
        m.gravityModifier = .25f; m.maxParticles = 400;
        m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .85f, .25f), new Color(1f, 1f, .8f));
        m.startRotation3D = true;
        // Start rotations span 0 to 2π radians, so the cube flakes start at random angles.
        m.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        m.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
        var e = shower.emission; e.rateOverTime = 45f;
        var sh = shower.shape; sh.shapeType = ParticleSystemShapeType.Circle;
        sh.radius = 1.6f;
        var rot = shower.rotationOverLifetime;
        rot.enabled = true; rot.separateAxes = true;
        rot.x = new ParticleSystem.MinMaxCurve(4f);
        rot.y = new ParticleSystem.MinMaxCurve(6f);
        ParticleSystemRenderer showerR = showerGo.GetComponent<ParticleSystemRenderer>();
        showerR.renderMode = ParticleSystemRenderMode.Mesh;
        showerR.mesh = cube;
        showerR.material = Materials.Colored(new Color(1f, .82f, .25f), true);
        shower.Play();
        _podiumObjects.Add(showerGo);

        // Scattered fireworks bursting over the plaza.
        for (int i = 0; i < 3; i++)
        {
            GameObject fx = new GameObject("Fireworks_" + i, typeof(ParticleSystem));
            fx.transform.SetParent(_podiumRoot.transform, false);
            // Three bursts across the plaza at x offsets -3.5, 0 and 3.5, rising 5.5, 6.1 and 6.7
            // units.
            fx.transform.localPosition = at + new Vector3(-3.5f + i * 3.5f, 5.5f + i * .6f, 3f);
            ParticleSystem ps = fx.GetComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m2 = ps.main;
            m2.duration = 1.8f; m2.loop = true; m2.startLifetime = 1.3f;
            m2.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5f);
            m2.startSize = new ParticleSystem.MinMaxCurve(.08f, .14f);
            m2.gravityModifier = .5f; m2.maxParticles = 300;
            m2.startDelay = i * .55f; // staggered so they don't pop together
            var e2 = ps.emission; e2.rateOverTime = 0f; // only bursts, no continuous rain
            // Each 1.8 s loop fires one 60-particle burst at its start.
            e2.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)60) });
            var sh2 = ps.shape; sh2.shapeType = ParticleSystemShapeType.Sphere;
            sh2.radius = .3f; // burst from a small sphere
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f)); // burst flash -> shrink
            ParticleSystemRenderer fxR = fx.GetComponent<ParticleSystemRenderer>();
            fxR.renderMode = ParticleSystemRenderMode.Mesh;
            fxR.mesh = cube;
            // Uses palette entries 1, 2 and 3.
            fxR.material = Materials.Colored(ConfettiColors[(i + 1) % ConfettiColors.Length], true);
            ps.Play();
            _podiumObjects.Add(fx);
        }

        // Spotlight from above and in front, aimed at the winner.
        GameObject spotlight = new GameObject("WinnerSpot", typeof(Light));
        spotlight.transform.SetParent(_podiumRoot.transform, false);
        spotlight.transform.localPosition = at + new Vector3(0f, 6f, -2.5f);
        // Direction and rotation are both in podium-root space, so the spot aims at the winner's
        // feet.
        spotlight.transform.localRotation = Quaternion.LookRotation(at - spotlight.transform.localPosition);
        Light spot = spotlight.GetComponent<Light>();
        spot.type = LightType.Spot; spot.spotAngle = 30f; spot.range = 14f;
        spot.intensity = 8f; spot.color = new Color(1f, .85f, .5f);
        _podiumObjects.Add(spotlight);
    }

    /// <summary>Rains confetti over the podium for a few seconds.</summary>
    public void Confetti(int count = 80, float seconds = 6f) => StartCoroutine(ConfettiLoop(count, seconds));

    /// <summary>
    /// Every .25 s drops count/20 pieces, using integer division, so a count below 20 spawns
    /// nothing; the defaults give 4 per tick and about 96 over 6 s.
    /// </summary>
    private IEnumerator ConfettiLoop(int count, float seconds)
    {
        float end = Time.time + seconds;
        while (Time.time < end)
        {
            for (int i = 0; i < count / 20; i++)
            {
                GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cube);
                c.transform.SetParent(_podiumRoot.transform, false);
                // Pieces spawn 7 units up over a 10 × 5 patch around the podium.
                c.transform.localPosition = new Vector3(Random.Range(-5f, 5f), 7f, Random.Range(-1f, 4f));
                c.transform.localScale = new Vector3(.18f, .03f, .12f);
                c.transform.localRotation = Random.rotation;
                c.GetComponent<Renderer>().material = Materials.Colored(ConfettiColors[Random.Range(0, ConfettiColors.Length)], true);
                Destroy(c.GetComponent<Collider>());
                // No FloorY is given here, unlike SpawnConfetti, so ConfettiPiece keeps its
                // default.
                c.AddComponent<ConfettiPiece>();
                _podiumObjects.Add(c);
            }
            yield return new WaitForSeconds(.25f);
        }
    }
}
