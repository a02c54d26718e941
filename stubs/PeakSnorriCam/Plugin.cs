// Stand-in for the PeakSnorriCam camera mod, written for this project from what the plug-in reads
// by reflection; it is not the mod's code.
using BepInEx;
using UnityEngine;

namespace PeakSnorriCam
{
    /// <summary>
    /// The mod adds its own camera, driven by a SnorriCamController.
    /// </summary>
    [BepInPlugin("standin.peaksnorricam", "PeakSnorriCam", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            GameObject cameraObject = new GameObject("SnorriCam", typeof(Camera));
            cameraObject.transform.position = new Vector3(0f, 3f, -4f);
            cameraObject.AddComponent<SnorriCamController>().cam = cameraObject.GetComponent<Camera>();
        }
    }

    /// <summary>
    /// While active, the camera swings between the shoulder view (swingT 0) and first person
    /// (swingT 1).
    /// </summary>
    public class SnorriCamController : MonoBehaviour
    {
        public bool isActive;
        public float swingT;
        public Camera cam;
    }
}
