using UnityEngine;
using UnityEngine.Rendering;

namespace NewLabyrinth
{
    // Marks a scene Volume as the modern or the horror look. The graphics rig
    // enables the one matching the current mode; without any, it keeps its
    // own profiles.
    [RequireComponent(typeof(Volume))]
    public class SceneVolume : MonoBehaviour
    {
        public enum Look { Modern, Horror }
        public Look look;
    }
}
