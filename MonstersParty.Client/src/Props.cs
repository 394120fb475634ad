using System.Collections.Generic;
using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>
    /// Modelos 3D "enfeite" da cena, carregados de Resources/Models e
    /// guardados em cache; o prefab já vem pronto com o material dele.
    /// </summary>
    public static class Props
    {
        static readonly Dictionary<string, GameObject> _cache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Loads and caches the prefab as a side effect of the check.
        /// </summary>
        public static bool Has(string name) => Load(name) != null;

        public static GameObject Load(string name)
        {
            if (_cache.TryGetValue(name, out var g)) return g;
            g = Resources.Load<GameObject>("Models/" + name);
            // Missing models are cached as null too, so repeated lookups of an absent name do not
            // hit Resources again.
            _cache[name] = g;
            return g;
        }

        /// <summary>
        /// Instancia um enfeite como filho de <paramref name="parent"/>.
        /// Sem collider por padrão.
        /// </summary>
        public static GameObject Spawn(string name, Transform parent, Vector3 localPos,
                                       float scale = 1f, float yaw = 0f, bool collider = false)
        {
            var prefab = Load(name);
            if (prefab == null) return null;
            // worldPositionStays false makes localPos, yaw and scale below be relative to parent.
            var go = Object.Instantiate(prefab, parent, false);
            go.name = name;
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            go.transform.localScale = Vector3.one * scale;
            if (collider)
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
                    mf.gameObject.AddComponent<MeshCollider>().sharedMesh = mf.sharedMesh;
            return go;
        }

        /// <summary>
        /// Troca a cor de todo material cujo nome começa com o prefixo.
        /// </summary>
        public static void Tint(GameObject go, string materialPrefix, Color color)
        {
            if (go == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                // Reading materials gives this renderer its own copies, so tinting one instance
                // leaves the prefab and other instances unchanged.
                var mats = r.materials;   // instância por peça (não contamina o prefab)
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i].name.StartsWith(materialPrefix))
                    {
                        // Both the URP-style _BaseColor and the legacy color property are set, so
                        // the tint works with either shader.
                        if (mats[i].HasProperty("_BaseColor")) mats[i].SetColor("_BaseColor", color);
                        mats[i].color = color;
                    }
            }
        }
    }
}
