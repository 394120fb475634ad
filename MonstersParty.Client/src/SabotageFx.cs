/*
 * Coroutines for three sabotage effects that drive a GameClient's camera, UI and pawn views. Each
 * one must be started by the caller and runs for several seconds. Each saves the camera distance
 * (and, in the thefts, the camera target), cuts in at distance 10 on each pawn in turn, and plays
 * props, sounds, smoke and floating text before restoring the camera. Shared helpers add emission
 * glow to named materials, scatter smoke puffs and tween a scale across frames. Warp moves the two
 * pawn views with SnapTo to the spaces it is given, while the thefts only display the amounts they
 * receive.
 */
using System.Collections;
using UnityEngine;

namespace MonstersParty.Client
{
    // World-space cutscene-lite animations for the sabotage cards: a ghost that snatches 1 star,
    // grabby hands that pickpocket coins, and warp totems that swap two players.
    // Each plays over the activator + victim (camera cut to a close-up), then lands the result.
    public static class SabotageFx
    {
        // Turns on emission (color * k) for the materials whose name starts with `prefix`.
        private static void Glow(GameObject go, string prefix, Color c, float k)
        {
            // Callers pass props that may have failed to spawn, so a null object is simply
            // ignored.
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Renderer.materials hands back per-renderer material instances, so the glow
                // changes only this object and not other users of the same material.
                foreach (Material m in r.materials)
                {
                    // The names are matched by prefix because instanced materials carry an added "
                    // (Instance)" suffix, which would defeat an exact comparison.
                    if (!m.name.StartsWith(prefix)) continue;
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", c * k);
                }
            }
        }

        private static void Smoke(Vector3 at, Color color, int n = 8)
        {
            for (int i = 0; i < n; i++)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Object.Destroy(p.GetComponent<Collider>());
                // The puffs are scattered within 0.4 units of the spot and raised 0.3, with sizes
                // varying between 0.25 and 0.45.
                p.transform.position = at + Random.insideUnitSphere * 0.4f + Vector3.up * 0.3f;
                p.transform.localScale = Vector3.one * Random.Range(0.25f, 0.45f);
                p.GetComponent<Renderer>().material = Materials.Colored(color, true, 0f);
                p.AddComponent<Puff>();
            }
        }

        /// <summary>
        /// Lerps from the current scale to `to` over `dur` seconds, then sets `to` exactly so the
        /// end value does not depend on frame timing.
        /// </summary>
        private static IEnumerator ScaleTo(Transform t, Vector3 to, float dur)
        {
            Vector3 from = t.localScale;
            // The `t != null` check also catches a transform that was destroyed mid-tween, which
            // ends the loop early.
            for (float k = 0f; k < 1f && t != null; k += Time.deltaTime / dur)
            {
                t.localScale = Vector3.LerpUnclamped(from, to, k);
                yield return null;
            }
            if (t != null) t.localScale = to;
        }

        public static IEnumerator StarTheft(GameClient g, PawnView thief, PawnView victim)
        {
            // Null pawns cause an exit before the camera is touched, so there is nothing to
            // restore.
            if (thief == null || victim == null) yield break;
            // The camera's current target and distance are kept so they can be restored at the
            // very end.
            Transform prev = g.Camera.Target;
            float dist = g.Camera.Distance;
            g.Camera.Target = victim.transform;
            g.Camera.Distance = 10f;
            yield return new WaitForSeconds(0.5f);

            // The ghoul starts 1.6 units below the victim, so it appears to rise out of the
            // ground.
            GameObject ghoul = Props.Spawn("snatcher_ghoul", null, victim.transform.position + Vector3.down * 1.6f, 1.25f, 180f, false);
            // Without the ghoul the camera goes straight back.
            if (ghoul == null) { g.Camera.Target = prev; g.Camera.Distance = dist; yield break; }
            // Two glow passes give the star part a strong warm emission and the ghost body a
            // fainter violet one.
            Glow(ghoul, "StarGlow", new Color(1f, 0.75f, 0.2f), 2.6f);
            Glow(ghoul, "GhostGlow", new Color(0.7f, 0.6f, 1f), 0.9f);
            GameObject glight = new GameObject("GhoulLight", typeof(Light));
            glight.transform.SetParent(ghoul.transform, false);
            glight.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            Light gl = glight.GetComponent<Light>();
            gl.type = LightType.Point;
            gl.range = 5f;
            gl.intensity = 2.5f;
            gl.color = new Color(1f, 0.85f, 0.45f);
            Sfx.Play("steal_star", 0.9f, 0f, 0.03f);
            Smoke(victim.transform.position, new Color(0.55f, 0.45f, 0.85f), 8);

            Vector3 start = ghoul.transform.position;
            Vector3 riseTo = victim.transform.position + Vector3.up * 1.1f;
            // The ghoul rises over 0.55 s with ease-out 1-(1-k)², so at k = 0.5 it has covered 75%
            // of the climb.
            for (float k = 0f; k < 1f; k += Time.deltaTime / 0.55f)
            {
                ghoul.transform.position = Vector3.Lerp(start, riseTo, 1f - (1f - k) * (1f - k));
                ghoul.transform.Rotate(0f, 240f * Time.deltaTime, 0f);
                yield return null;
            }
            // The victim plays Hurt if its rig has that clip, otherwise Lose. The clip runs as a
            // separate coroutine on g, in parallel with this one.
            if (victim.Animated) g.StartCoroutine(victim.PlayOnce(victim.Has("Hurt") ? "Hurt" : "Lose"));
            FloatingText.Spawn(victim.transform.position + Vector3.up * 2.2f, "-1", new Color(1f, 0.45f, 0.45f), UiKit.Frames("star_sheet_4x16x16"));
            g.Camera.Shake(0.12f, 0.25f);
            yield return new WaitForSeconds(0.3f);

            // The camera rides with the ghoul during the flight to the thief.
            g.Camera.Target = ghoul.transform;
            Vector3 from = ghoul.transform.position;
            Vector3 to = thief.transform.position + Vector3.up * 1.1f;
            // Flight time assumes 9 units per second, clamped to between 0.7 and 1.6 s. A distance
            // of 4.5 gives 0.7 s, 12 gives about 1.33 s, and 18 gives 1.6 s.
            float dur = Mathf.Clamp(Vector3.Distance(from, to) / 9f, 0.7f, 1.6f);
            for (float k = 0f; k < 1f; k += Time.deltaTime / dur)
            {
                float a = Mathf.SmoothStep(0f, 1f, k);
                // The ghoul moves along the straight line with smoothstep easing, plus a sine arc
                // that peaks 3.2 units up at the halfway point.
                ghoul.transform.position = Vector3.Lerp(from, to, a) + Vector3.up * Mathf.Sin(a * Mathf.PI) * 3.2f;
                ghoul.transform.Rotate(0f, 360f * Time.deltaTime, 0f);
                yield return null;
            }
            g.Camera.Target = thief.transform;
            Sfx.Play("star", 0.8f, 0.04f, 0.03f);
            // If the UI has no front layer, the splash is skipped.
            g.Ui.Front?.Splash("word_roubado", 1.2f);
            FloatingText.Spawn(thief.transform.position + Vector3.up * 2.2f, "+1", new Color(1f, 0.85f, 0.3f), UiKit.Frames("star_sheet_4x16x16"));
            if (thief.Animated) g.StartCoroutine(thief.PlayOnce("Win"));
            Smoke(thief.transform.position, new Color(0.55f, 0.45f, 0.85f), 8);
            // The ghoul shrinks to nothing before it is destroyed, so it does not pop out of view.
            yield return ScaleTo(ghoul.transform, Vector3.zero, 0.35f);
            Object.Destroy(ghoul);

            yield return new WaitForSeconds(0.6f);
            // The saved target and distance are restored after a short pause on the thief.
            g.Camera.Target = prev;
            g.Camera.Distance = dist;
        }

        public static IEnumerator CoinTheft(GameClient g, PawnView thief, PawnView victim, int amount)
        {
            // As in StarTheft, null pawns cause an exit before the camera is changed.
            if (thief == null || victim == null) yield break;
            Transform prev = g.Camera.Target;
            float dist = g.Camera.Distance;
            g.Camera.Target = victim.transform;
            g.Camera.Distance = 10f;
            yield return new WaitForSeconds(0.5f);

            Sfx.Play("steal_coins", 0.9f, 0f, 0.03f);
            // If this sheet has no frames, the whole hand sequence is skipped. That includes the
            // victim's reaction, loss text and coin burst, leaving only the splash and the thief's
            // gain.
            Sprite[] frames = UiKit.Frames("steal_hand_sheet_6x64x64");
            GameObject hand = null;
            if (frames.Length > 0)
            {
                hand = new GameObject("StealHand", typeof(SpriteRenderer));
                hand.transform.position = victim.transform.position + Vector3.up * 2.4f;
                hand.AddComponent<Billboard>();
                SpriteRenderer sr = hand.GetComponent<SpriteRenderer>();
                // fw is the world width of one frame, and the scale makes the hand about 2.6 units
                // wide. For example, 64 px at 100 pixels per unit gives 0.64, which scales by
                // about 4.06.
                float fw = frames[0].rect.width / frames[0].pixelsPerUnit;
                hand.transform.localScale = Vector3.one * (2.6f / Mathf.Max(0.01f, fw));
                for (int i = 0; i < frames.Length; i++)
                {
                    sr.sprite = frames[i];
                    // The grab lands on the fourth frame, so a sheet with fewer than four frames
                    // shows no hit.
                    if (i == 3)
                    {
                        if (victim.Animated) g.StartCoroutine(victim.PlayOnce(victim.Has("Surprise") ? "Surprise" : "Hurt"));
                        FloatingText.Spawn(victim.transform.position + Vector3.up * 2.2f, "-" + amount, new Color(1f, 0.45f, 0.45f), UiKit.Frames("coin_sheet_6x16x16"));
                        // The burst size is amount/5, with a minimum of 2, and CoinPop itself caps
                        // it at 6. So 3 gives 2 coins, 20 gives 4, and 50 gives 6.
                        CoinPop.Burst(victim.transform.position + Vector3.up * 1.2f, Mathf.Max(2, amount / 5));
                        g.Camera.Shake(0.1f, 0.25f);
                    }
                    // Each frame holds for 0.13 s, so a six-frame sheet plays for about 0.78 s.
                    yield return new WaitForSeconds(0.13f);
                }
            }
            g.Ui.Front?.Splash("word_roubado", 1.1f);
            yield return new WaitForSeconds(0.35f);
            if (hand != null) Object.Destroy(hand);

            // The camera cuts to the thief, and the gain is shown after a short pause.
            g.Camera.Target = thief.transform;
            yield return new WaitForSeconds(0.45f);
            Sfx.Play("coin", 1f, 0.04f, 0.03f);
            FloatingText.Spawn(thief.transform.position + Vector3.up * 2.2f, "+" + amount, new Color(1f, 0.85f, 0.3f), UiKit.Frames("coin_sheet_6x16x16"));
            CoinPop.Burst(thief.transform.position + Vector3.up * 0.8f, Mathf.Max(2, amount / 5));
            if (thief.Animated) g.StartCoroutine(thief.PlayOnce("Win"));
            yield return new WaitForSeconds(0.8f);
            // The saved target and distance are restored.
            g.Camera.Target = prev;
            g.Camera.Distance = dist;
        }

        public static IEnumerator Warp(GameClient g, PawnView user, PawnView target, int userSpace, int targetSpace)
        {
            // Only the distance is saved here. The camera ends on the user rather than on its
            // earlier target.
            if (user == null || target == null) yield break;
            float dist = g.Camera.Distance;
            g.Camera.Target = user.transform;
            g.Camera.Distance = 10f;

            // Both totems start at the same spot, 1.1 units to the user's right, and separate
            // later.
            Vector3 at = user.transform.position + user.transform.right * 1.1f;
            GameObject left = Props.Spawn("warp_totem_l", null, at, 0.75f, 180f, false);
            GameObject right = Props.Spawn("warp_totem_r", null, at, 0.75f, 180f, false);
            // Glow tolerates a totem that failed to spawn.
            foreach (GameObject w in new[] { left, right }) Glow(w, "TotemGlow", new Color(0.25f, 0.85f, 1f), 2.6f);

            GameObject flash = new GameObject("TotemFlash", typeof(Light));
            flash.transform.position = at + Vector3.up * 1.2f;
            Light fl = flash.GetComponent<Light>();
            fl.type = LightType.Point;
            fl.range = 7f;
            // The light starts dark and is charged up during the shimmy.
            fl.intensity = 0f;
            fl.color = new Color(0.35f, 0.9f, 1f);

            // sprout from the ground
            foreach (GameObject t in new[] { left, right })
                if (t != null) t.transform.localScale = Vector3.zero;
            // The totems grow from zero with a slight bulge, using e = 0.75(1 + 0.25 sin πk). At k
            // = 0.5 the scale is about 0.47, and it approaches 0.75 by the end.
            for (float k = 0f; k < 1f; k += Time.deltaTime / 0.3f)
            {
                float e = 0.75f * (1f + 0.25f * Mathf.Sin(k * Mathf.PI));
                if (left != null) left.transform.localScale = Vector3.one * e * k;
                if (right != null) right.transform.localScale = Vector3.one * e * k;
                yield return null;
            }
            // shimmy and charge
            Sfx.Play("warp", 0.9f, 0f, 0.03f);
            for (float k = 0f; k < 0.55f; k += Time.deltaTime)
            {
                // The wobble angle is sin(60k)·4k degrees, so its amplitude grows to about 2.2° by
                // 0.55 s, while the light rises to about 2.2.
                float a = Mathf.Sin(k * 60f) * 4f * k;
                if (left != null) left.transform.rotation = Quaternion.Euler(0f, 180f, a);
                if (right != null) right.transform.rotation = Quaternion.Euler(0f, 180f, a);
                fl.intensity = k * 4f;
                yield return null;
            }
            g.Camera.Shake(0.2f, 0.35f);
            g.Ui.Front?.Splash("word_troca", 1.1f);
            // totems spread apart and tilt outward
            for (float k = 0f; k < 1f; k += Time.deltaTime / 0.35f)
            {
                // With ease-out, each totem slides 0.55 units sideways and tilts 28° outward,
                // while the light drops from 7 toward 1.
                float e = 1f - (1f - k) * (1f - k);
                if (left != null)
                {
                    left.transform.position = at - user.transform.right * 0.55f * e;
                    left.transform.rotation = Quaternion.Euler(0f, 180f, 28f * e);
                }
                if (right != null)
                {
                    right.transform.position = at + user.transform.right * 0.55f * e;
                    right.transform.rotation = Quaternion.Euler(0f, 180f, -28f * e);
                }
                fl.intensity = 6f * (1f - k) + 1f;
                yield return null;
            }
            // both pawns wink out and reappear at each other's spot
            Vector3 userScale = user.transform.localScale, targetScale = target.transform.localScale;
            Smoke(user.transform.position, new Color(0.3f, 0.85f, 1f), 8);
            Smoke(target.transform.position, new Color(0.3f, 0.85f, 1f), 8);
            // The target shrinks in parallel while this coroutine waits on the user's shrink, and
            // both take 0.25 s.
            g.StartCoroutine(ScaleTo(target.transform, Vector3.zero, 0.25f));
            yield return ScaleTo(user.transform, Vector3.zero, 0.25f);
            // Both views are moved to their given board spaces while they are invisible.
            user.SnapTo(userSpace);
            target.SnapTo(targetSpace);
            // The camera cuts to the user at its new spot before the user reappears.
            g.Camera.Target = user.transform;
            yield return new WaitForSeconds(0.5f);
            Smoke(user.transform.position, new Color(0.3f, 0.85f, 1f), 8);
            Sfx.Play("pop", 1f, 0.04f, 0.03f);
            yield return ScaleTo(user.transform, userScale, 0.22f);
            if (user.Animated) g.StartCoroutine(user.PlayOnce("Win"));

            yield return new WaitForSeconds(0.5f);
            g.Camera.Target = target.transform;
            yield return new WaitForSeconds(0.5f);
            Smoke(target.transform.position, new Color(0.3f, 0.85f, 1f), 8);
            Sfx.Play("pop", 1f, 0.04f, 0.03f);
            yield return ScaleTo(target.transform, targetScale, 0.22f);
            // The target reacts with Surprise if its rig has that clip, otherwise Lose.
            if (target.Animated) g.StartCoroutine(target.PlayOnce(target.Has("Surprise") ? "Surprise" : "Lose"));
            // totems sink while the light fades
            for (float k = 0f; k < 1f; k += Time.deltaTime / 0.5f)
            {
                if (left != null) left.transform.position += Vector3.down * 2.5f * Time.deltaTime;
                if (right != null) right.transform.position += Vector3.down * 2.5f * Time.deltaTime;
                // Lerping toward zero by a growing k each frame makes the light fade quickly.
                fl.intensity = Mathf.Lerp(fl.intensity, 0f, k);
                yield return null;
            }
            Object.Destroy(left);
            Object.Destroy(right);
            Object.Destroy(flash);

            yield return new WaitForSeconds(0.4f);
            // Only the original distance is restored, and the camera is left on the user.
            g.Camera.Target = user.transform;
            g.Camera.Distance = dist;
        }
    }
}
