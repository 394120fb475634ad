/*
 * Moves a shard by hand each frame with gravity-driven velocity, spin and shrinking scale, then
 * destroys it once Life runs out.
 */
using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>Cubinho do dado que estoura: voa, gira, encolhe e some.</summary>
    public sealed class Debris : MonoBehaviour
    {
        public Vector3 Velocity;
        public float Life = 0.9f;
        Vector3 _spin;

        void Start() => _spin = Random.insideUnitSphere * 720f;

        void Update()
        {
            Velocity += Physics.gravity * Time.deltaTime;
            transform.position += Velocity * Time.deltaTime;
            transform.Rotate(_spin * Time.deltaTime);
            Life -= Time.deltaTime;
            // At 0.025 s per frame, the scale is multiplied by 0.98 each frame.
            transform.localScale *= 1f - Time.deltaTime * 0.8f;
            if (Life <= 0) Destroy(gameObject);
        }
    }
}
