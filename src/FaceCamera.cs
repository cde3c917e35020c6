using UnityEngine;

namespace KeelToOrbit {
    /// <summary>Billboard: keeps the object at the map camera's facing rotation every frame.</summary>
    public class FaceCamera : MonoBehaviour {
        /// <summary>
        /// LateUpdate runs after the camera has moved that frame, so the sprite does not lag a
        /// frame behind.
        /// </summary>
        void LateUpdate() => transform.rotation = MapCamera.Facing;
    }
}
