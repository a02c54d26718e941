// Stand-in for the Unity engine's UI, animation, audio, asset-bundle and TextMeshPro types that
// the plug-in touches, written for this project; it is not Unity's or TextMeshPro's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class Animator : Behaviour
    {
    }

    public sealed class Animation : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
        public void Stop()
        {
        }
    }

    /// <summary>
    /// Reads this project's placeholder bundle: a text file with one asset a line, "Texture2D NAME"
    /// or "Material NAME SHADER [PROPERTY=VALUE ...]", where '#' starts a comment. Every texture is
    /// blank. A file in any other form is not a bundle, and LoadFromFile returns null.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
            try
            {
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts[0] == "Texture2D" && parts.Length == 2)
                        bundle.assets.Add(new Texture2D(1, 1) { name = parts[1] });
                    else if (parts[0] == "Material" && parts.Length >= 3)
                        bundle.assets.Add(ReadMaterial(parts));
                    else
                        return null;
                }
            }
            catch (Exception exception) when (exception is IOException || exception is FormatException || exception is UnauthorizedAccessException)
            {
                return null;
            }
            return bundle;
        }

        private static Material ReadMaterial(string[] parts)
        {
            List<string> propertyNames = new List<string>();
            List<float> values = new List<float>();
            for (int i = 3; i < parts.Length; i++)
            {
                string[] pair = parts[i].Split('=');
                propertyNames.Add(pair[0]);
                values.Add(float.Parse(pair[1], CultureInfo.InvariantCulture));
            }
            Material material = new Material(new Shader(parts[2], propertyNames.ToArray())) { name = parts[1] };
            for (int i = 0; i < propertyNames.Count; i++)
                material.SetFloat(Shader.PropertyToID(propertyNames[i]), values[i]);
            return material;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object asset in assets)
            {
                if (asset is T typed)
                    result.Add(typed);
            }
            return result.ToArray();
        }

        /// <summary>
        /// With false the loaded assets stay usable; only the bundle itself is released.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in assets)
                    asset.destroyed = true;
            }
            assets.Clear();
            destroyed = true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace TMPro
{
    /// <summary>
    /// A UI text: the string and its colour.
    /// </summary>
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = string.Empty;

        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    }
}
