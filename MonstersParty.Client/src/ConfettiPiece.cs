using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>
    /// One flat coloured piece of victory confetti. It falls at a random speed
    /// with a random spin and a slight sway, and destroys itself once it drops
    /// below the floor.
    /// </summary>
    public sealed class ConfettiPiece : MonoBehaviour
    {
        public float FloorY = 0.05f;

        float _phase;
        float _speed;
        Vector3 _spin;

        void Awake()
        {
            // Random phase, roughly one full sine period, so pieces sway out of step.
            _phase = Random.Range(0f, 6.28f);
            _speed = Random.Range(1.4f, 2.4f);
            _spin = new Vector3(Random.Range(-240f, 240f), Random.Range(-240f, 240f), Random.Range(-240f, 240f));
        }

        void Update()
        {
            Vector3 p = transform.localPosition;
            p.y -= _speed * Time.deltaTime;
            // Sway speed is the sine of time, so X drifts back and forth by at most 0.8 units per
            // second.
            p.x += Mathf.Sin(Time.time * 3f + _phase) * 0.8f * Time.deltaTime;
            transform.localPosition = p;
            transform.Rotate(_spin * Time.deltaTime, Space.Self);
            // Compared against the local Y after moving, so the piece is destroyed on the first
            // frame it passes below the floor.
            if (p.y < FloorY) Object.Destroy(gameObject);
        }
    }
}
