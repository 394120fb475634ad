/*
 * Drives a floor tile's crumble animation from a string state set through SetState: the default
 * "tile" leaves the slab still, "tile_crack" makes it judder, pulses its colour toward red and
 * drips dust chips, and "tile_fall" bursts nine shards once and keeps tumbling the slab. Start
 * records the slab's rest position and each material's original colour, and Update offsets and
 * tints from those. Every state change resets the shared timer _t, so each effect ramps up from
 * zero.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MonstersParty.Client
{
    // FloorCrumble: a tile slewing as it gives out. Cracked: the slab judders
    // and its glow strobes red. Falling: a burst of slab and light splinters
    // while the slab tumbles.
    public sealed class CrumbleTile : MonoBehaviour
    {
        /// <summary>
        /// Update only reacts to "tile_crack" and "tile_fall", so the starting value leaves the
        /// slab still until SetState changes it.
        /// </summary>
        string _state = "tile";
        /// <summary>
        /// Each slab material paired with its colour as read in Start; the crack tint always blends
        /// from this stored base, so colours never drift. Renderer.materials hands back
        /// per-renderer instances, so tinting touches only this tile.
        /// </summary>
        readonly List<(Material m, Color c)> _mats = new List<(Material, Color)>();

        /// <summary>
        /// When unset, Start and Update return at once and only SetState's sounds and shards
        /// happen.
        /// </summary>
        public Transform Slab;

        /// <summary>
        /// Seconds since the last state change.
        /// </summary>
        float _t;
        Vector3 _base;

        void Start()
        {
            if (Slab == null) return;
            _base = Slab.localPosition;
            // Reads the shader's _BaseColor when it has one, else material.color; Update writes
            // back to the same property.
            foreach (var rd in Slab.GetComponentsInChildren<Renderer>())
                foreach (var m in rd.materials)
                    _mats.Add((m, m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color));
        }

        public void SetState(string kind)
        {
            // Repeating the current state is ignored, so the sound, the shatter and the timer
            // reset happen once per change.
            if (kind == _state) return;
            _state = kind;
            _t = 0f;
            if (kind == "tile_crack") Sfx.Play("dice", 0.35f, 0.04f, 0.03f);
            if (kind == "tile_fall")
            {
                Sfx.Play("whoosh", 0.4f, 0.04f, 0.03f);
                Shatter();
            }
        }

        // 9 bits of slab + a few bright flecks flung up. Client-only cosmetics.
        void Shatter()
        {
            var mat = Materials.Colored(new Color(0.45f, 0.42f, 0.52f), false, 0f);
            var glow = Materials.Colored(new Color(0.35f, 1f, 0.45f), true, -1f);
            for (int i = 0; i < 9; i++)
            {
                // For i = 0, 3 and 6 the piece is a glowing sphere, giving three flecks and six
                // slab cubes.
                var shard = GameObject.CreatePrimitive(i % 3 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube);
                // Colliders are removed so the pieces cannot block anything.
                Destroy(shard.GetComponent<Collider>());
                shard.transform.position = transform.position + new Vector3(Random.Range(-0.7f, 0.7f), Random.Range(-0.3f, 0.05f), Random.Range(-0.7f, 0.7f));
                shard.transform.localScale = i % 3 == 0 ? Vector3.one * Random.Range(0.12f, 0.2f) : new Vector3(Random.Range(0.2f, 0.4f), Random.Range(0.1f, 0.2f), Random.Range(0.2f, 0.4f));
                shard.transform.rotation = Random.rotation;
                shard.GetComponent<Renderer>().material = i % 3 == 0 ? glow : mat;
                var d = shard.AddComponent<Debris>();
                d.Velocity = new Vector3(Random.Range(-2.2f, 2.2f), Random.Range(1.2f, 3.4f), Random.Range(-2.2f, 2.2f));
                d.Life = 1.3f;
            }
        }

        /// <summary>
        /// Time.time at which the next dust chip may spawn; it starts at zero, so the first cracked
        /// frame spawns one.
        /// </summary>
        float _nextChip;

        void Update()
        {
            if (Slab == null) return;
            _t += Time.deltaTime;
            if (_state == "tile_crack")
            {
                // For example, at _t = 0.575 the severity is 0.5, and from 1.15s on it stays at 1.
                float sev = Mathf.Clamp01(_t / 1.15f); // shaking ramps up over 1.15s
                // Jitter amplitude grows from 0.03 × 0.3 = 0.009 to 0.039; the two different
                // frequencies keep the path from being a simple circle.
                Slab.localPosition = _base + new Vector3(Mathf.Sin(_t * 70f), 0, Mathf.Cos(_t * 83f)) * 0.03f * (0.3f + sev);
                Slab.localRotation = Quaternion.Euler(Mathf.Sin(_t * 41f) * 2.5f * sev, 0, Mathf.Cos(_t * 37f) * 2.5f * sev);
                // Pulse from 0 to 1 whose rate climbs from 6 to 22 as severity rises; taking the
                // absolute value gives two flashes per sine cycle.
                float p = Mathf.Abs(Mathf.Sin(_t * Mathf.Lerp(6f, 22f, sev)));
                foreach (var (m, c) in _mats)
                {
                    var col = Color.Lerp(c, new Color(1f, 0.25f, 0.2f), p * 0.55f);
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col); else m.color = col;
                }
                // Crack leaking out: dust trickling down through the seams.
                if (Time.time > _nextChip)
                {
                    // At most one chip every 0.18s, about five or six a second.
                    _nextChip = Time.time + 0.18f;
                    var chip = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(chip.GetComponent<Collider>());
                    chip.transform.position = transform.position + new Vector3(Random.Range(-0.7f, 0.7f), -0.1f, Random.Range(-0.7f, 0.7f));
                    chip.transform.localScale = Vector3.one * Random.Range(0.08f, 0.16f);
                    chip.GetComponent<Renderer>().material = Materials.Colored(new Color(0.45f, 0.42f, 0.5f), false, -1f);
                    var d = chip.AddComponent<Debris>();
                    d.Velocity = new Vector3(Random.Range(-0.5f, 0.5f), -1f, Random.Range(-0.5f, 0.5f));
                    d.Life = 0.8f;
                }
            }
            else if (_state == "tile_fall")
            {
                // Rotation keeps growing with _t: after one second it reaches 140°, 40° and 90°
                // around x, y and z.
                Slab.localRotation = Quaternion.Euler(_t * 140f, _t * 40f, _t * 90f);
            }
        }
    }
}
