using UnityEngine;

namespace NewLabyrinth
{
    // Faces the camera about the vertical axis only, so the sprite stands upright in the corridor.
    public class Billboard : MonoBehaviour
    {
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 toCam = transform.position - cam.transform.position;
            toCam.y = 0;
            // Skip when the camera is almost directly above or below, where LookRotation would
            // have no usable direction.
            if (toCam.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(toCam);
        }
    }

    // Faces the camera and takes the camera's up as its own, so the sprite rolls along with the view.
    public class RollWithCamera : MonoBehaviour
    {
        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 n = cam.transform.up;
            // Projecting onto the camera's up plane keeps the sprite facing the view even while
            // the view is rolled upside down.
            Vector3 toMe = Vector3.ProjectOnPlane(transform.position - cam.transform.position, n);
            if (toMe.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(toMe, n);
        }
    }

    public class Spinner : MonoBehaviour
    {
        /// <summary>
        /// Not serialized, so the inspector never overrides it; the default is a quarter turn per
        /// second about local Y.
        /// </summary>
        [System.NonSerialized] public Vector3 DegreesPerSecond = new Vector3(0, 90, 0);

        void Update()
        {
            transform.Rotate(DegreesPerSecond * Time.deltaTime, Space.Self);
        }
    }
}
