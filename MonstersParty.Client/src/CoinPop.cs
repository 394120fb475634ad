/*
 * Spawns a small burst of coin props that each climb and spin for just over a second and then
 * destroy themselves.
 */
using UnityEngine;

namespace MonstersParty.Client
{
    // Spinning coins that pop up from a spot, rise and vanish.
    public sealed class CoinPop : MonoBehaviour
    {
        private float _t;

        public static void Burst(Vector3 pos, int count)
        {
            // A count of 0 or less still gives one coin, and anything above 6 gives six. Each coin
            // starts 0.15 higher than the one before, with up to 0.3 of random horizontal scatter.
            count = Mathf.Clamp(count, 1, 6);
            for (int i = 0; i < count; i++)
            {
                GameObject coin = Props.Spawn("coin", null, pos + new Vector3(Random.Range(-0.3f, 0.3f), 0.2f + i * 0.15f, Random.Range(-0.3f, 0.3f)), 0.5f, 0f, false);
                // If the coin prop cannot be spawned, the rest of the burst is skipped.
                if (coin == null) return;
                coin.AddComponent<CoinPop>();
            }
        }

        private void Update()
        {
            _t += Time.deltaTime;
            transform.position += Vector3.up * Time.deltaTime * 1.6f;
            transform.Rotate(0f, 360f * Time.deltaTime, 0f, Space.World);
            // Each coin rises 1.6 units per second and turns once per second until it is 1.1
            // seconds old.
            if (_t > 1.1f) Destroy(gameObject);
        }
    }
}
