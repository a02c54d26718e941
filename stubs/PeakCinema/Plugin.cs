// Stand-in for the PeakCinema camera mod, written for this project from what the plug-in reads by
// reflection; it is not the mod's code.
using BepInEx;
using UnityEngine;

namespace PeakCinema
{
    /// <summary>
    /// The mod adds a free cinema camera, which it exposes as CinemaCamComponent. It is placed at
    /// the local scout's head height, where a plain distance check would take it for first person.
    /// </summary>
    [BepInPlugin("standin.peakcinema", "PeakCinema", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Camera CinemaCamComponent { get; private set; }

        private void Awake()
        {
            GameObject cameraObject = new GameObject("CinemaCam", typeof(Camera));
            cameraObject.transform.position = new Vector3(0f, 1.5f, 0.3f);
            CinemaCamComponent = cameraObject.GetComponent<Camera>();
        }
    }
}
