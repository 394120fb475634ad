using UnityEngine;

namespace MonstersParty.Client
{
    /// <summary>Mantém o objeto virado para a câmera principal.</summary>
    public sealed class Billboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Looking from the camera toward the object, not the other way, keeps TextMesh text
            // readable instead of mirrored.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
        }
    }
}
