// Stand-in for the Unity engine's rendering types (textures, shaders, materials, property blocks,
// renderers, cameras and the render-pipeline events), written for this project; it is not
// Unity's code. Nothing is drawn: a camera's render notes which renderers it would draw.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
    }

    /// <summary>
    /// A blank texture: only its name and size matter here.
    /// </summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }
    }

    public class Mesh : Object
    {
    }

    /// <summary>
    /// A shader is known by its name and the set of properties it declares.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();
        private readonly HashSet<int> properties = new HashSet<int>();

        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            foreach (string propertyName in propertyNames)
                properties.Add(PropertyToID(propertyName));
        }

        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out int id))
            {
                id = PropertyIds.Count + 1;
                PropertyIds[name] = id;
            }
            return id;
        }

        internal bool HasProperty(int id)
        {
            return properties.Contains(id);
        }
    }

    /// <summary>
    /// Textures and floats by property id, kept like a property block. SetInt stores a float, so
    /// GetFloat reads it back.
    /// </summary>
    public class Material : Object
    {
        private readonly MaterialPropertyBlock values = new MaterialPropertyBlock();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values.CopyFrom(source.values);
        }

        public Shader shader { get; set; }

        public bool HasProperty(int nameID)
        {
            return shader != null && shader.HasProperty(nameID);
        }

        public Texture GetTexture(int nameID) => values.GetTexture(nameID);

        public void SetTexture(int nameID, Texture value) => values.SetTexture(nameID, value);

        public float GetFloat(int nameID) => values.GetFloat(nameID);

        public void SetFloat(int nameID, float value) => values.SetFloat(nameID, value);

        public void SetInt(int nameID, int value) => values.SetFloat(nameID, value);
    }

    /// <summary>
    /// Per-renderer overrides. Renderers keep their own copy on every get and set.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public bool isEmpty => textures.Count == 0 && floats.Count == 0;

        public void Clear()
        {
            textures.Clear();
            floats.Clear();
        }

        public void SetTexture(int nameID, Texture value)
        {
            textures[nameID] = value;
        }

        public Texture GetTexture(int nameID)
        {
            return textures.TryGetValue(nameID, out Texture texture) ? texture : null;
        }

        public void SetFloat(int nameID, float value)
        {
            floats[nameID] = value;
        }

        public float GetFloat(int nameID)
        {
            return floats.TryGetValue(nameID, out float value) ? value : 0f;
        }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Clear();
            if (source == null)
                return;
            foreach (KeyValuePair<int, Texture> pair in source.textures)
                textures[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, float> pair in source.floats)
                floats[pair.Key] = pair.Value;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Draws its materials. Renderer.material makes a per-renderer copy of the first material on
    /// first use, as Unity does. Property blocks are kept for the whole renderer and per slot.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private bool hasInstanceMaterial;
        private MaterialPropertyBlock rendererBlock;
        private Dictionary<int, MaterialPropertyBlock> slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
        private List<Camera> drawnBy = new List<Camera>();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; }

        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); }
        }

        public Material material
        {
            get
            {
                if (!hasInstanceMaterial && materials.Length > 0 && materials[0] != null)
                {
                    materials[0] = new Material(materials[0]) { name = materials[0].name + " (Instance)" };
                    hasInstanceMaterial = true;
                }
                return sharedMaterial;
            }
        }

        /// <summary>
        /// A unit box around the renderer's position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);

        /// <summary>
        /// The cameras that drew this renderer in the last rendered frame.
        /// </summary>
        public IReadOnlyList<Camera> DrawnBy => drawnBy;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(rendererBlock);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            slotBlocks.TryGetValue(materialIndex, out MaterialPropertyBlock block);
            properties.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            rendererBlock = Copy(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock copy = Copy(properties);
            if (copy == null)
                slotBlocks.Remove(materialIndex);
            else
                slotBlocks[materialIndex] = copy;
        }

        private static MaterialPropertyBlock Copy(MaterialPropertyBlock source)
        {
            if (source == null || source.isEmpty)
                return null;
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(source);
            return copy;
        }

        internal override Component CloneForCopy(GameObject newOwner)
        {
            Renderer copy = (Renderer)base.CloneForCopy(newOwner);
            // Property blocks and instance materials belong to the original renderer, as in Unity.
            copy.materials = (Material[])materials.Clone();
            copy.hasInstanceMaterial = false;
            copy.rendererBlock = null;
            copy.slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
            copy.drawnBy = new List<Camera>();
            return copy;
        }

        internal void ClearDrawn()
        {
            drawnBy.Clear();
        }

        internal void MarkDrawn(Camera camera)
        {
            drawnBy.Add(camera);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    /// <summary>
    /// A camera renders in each frame while enabled and active, raising the begin and end events
    /// around noting the renderers it draws. Camera.main is the first such camera tagged
    /// MainCamera.
    /// </summary>
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public static Camera main
        {
            get
            {
                foreach (Object found in Engine.FindComponents(typeof(Camera), false))
                {
                    Camera camera = (Camera)found;
                    if (camera.enabled && camera.tag == "MainCamera")
                        return camera;
                }
                return null;
            }
        }

        internal static void RenderAll()
        {
            List<Object> renderers = Engine.FindComponents(typeof(Renderer), true);
            foreach (Object renderer in renderers)
                ((Renderer)renderer).ClearDrawn();

            foreach (Object found in Engine.FindComponents(typeof(Camera), false))
            {
                Camera camera = (Camera)found;
                if (!camera.isActiveAndEnabled)
                    continue;
                RenderPipelineManager.RaiseBegin(camera);
                onPreCull?.Invoke(camera);
                foreach (Object item in Engine.FindComponents(typeof(Renderer), false))
                {
                    Renderer renderer = (Renderer)item;
                    if (renderer.enabled)
                        renderer.MarkDrawn(camera);
                }
                onPostRender?.Invoke(camera);
                RenderPipelineManager.RaiseEnd(camera);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    /// <summary>
    /// The scriptable pipeline's per-camera events.
    /// </summary>
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(Camera camera)
        {
            beginCameraRendering?.Invoke(default(ScriptableRenderContext), camera);
        }

        internal static void RaiseEnd(Camera camera)
        {
            endCameraRendering?.Invoke(default(ScriptableRenderContext), camera);
        }
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum LightProbeUsage
    {
        Off,
        BlendProbes
    }

    public enum ReflectionProbeUsage
    {
        Off,
        BlendProbes
    }
}
