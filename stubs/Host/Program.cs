// The example host, standing in for the game that loads the plug-in. It builds the game's scene,
// loads the plug-in the way BepInEx's chainloader does, then runs one command a line from a script
// or standard input. It holds no expression logic: what it shows is computed by the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// Reads the commands and drives the engine stand-in. See the README for the command list.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Unlike Unity, where frame time varies from frame to frame, every frame here advances by
    /// exactly this step; "wait 0.5" is therefore exactly 30 frames.
    /// </summary>
    private const float FrameTime = 1f / 60f;
    private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private static readonly int TalkSprite = Shader.PropertyToID("_TalkSprite");
    private static readonly int UseTalkSprites = Shader.PropertyToID("_UseTalkSprites");
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int Opacity = Shader.PropertyToID("_Opacity");
    private static int nextViewId = 1001;
    private static bool pluginLoaded;

    private static int Main(string[] args)
    {
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        bool echo = args.Length > 0 || Console.IsInputRedirected;

        GameScene.Load();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            if (echo)
                Console.WriteLine("> " + line);
            if (line.StartsWith("#", StringComparison.Ordinal))
                continue;
            try
            {
                List<string> words = Tokenize(line);
                // Mods loaded before any other command start before the plug-in, as BepInEx may
                // load them first.
                if (words[0] != "load")
                    LoadPlugin();
                if (!Run(words))
                    return 0;
            }
            catch (Exception exception)
            {
                Exception cause = exception is TargetInvocationException ? exception.InnerException : exception;
                Console.WriteLine("[Host] error: " + cause.Message);
            }
        }
        Quit();
        return 0;
    }

    /// <summary>
    /// Runs one command; false ends the session.
    /// </summary>
    private static bool Run(List<string> words)
    {
        string command = words[0];
        switch (command)
        {
            case "scout":
                Spawn(words);
                return true;
            case "new":
                GameObject created = new GameObject(words[1]);
                if (words.Count > 2)
                    created.transform.SetParent(FindObject(words[2]).transform, false);
                return true;
            case "add":
                FindObject(words[1]).AddComponent(FindType(words[2]));
                return true;
            case "set":
                SetPath(words[1], words[2]);
                return true;
            case "get":
                Console.WriteLine(words[1] + " = " + Format(GetPath(words[1])));
                return true;
            case "call":
                Call(words);
                return true;
            case "wait":
                int frames = (int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) / FrameTime);
                for (int i = 0; i < frames; i++)
                    Engine.RunFrame(FrameTime);
                return true;
            case "face":
                Console.WriteLine(Face(FindObject(words[1])));
                return true;
            case "room":
                SetRoom(words);
                return true;
            case "load":
                Chainloader.LoadAssembly(Path.Combine(AppContext.BaseDirectory, words[1] + ".dll"));
                Console.WriteLine("[Host] Loaded " + words[1] + ".");
                return true;
            case "quit":
                Quit();
                return false;
            default:
                throw new ArgumentException("unknown command '" + command + "'");
        }
    }

    private static void Spawn(List<string> words)
    {
        bool local = words.Count < 3 || words[2] != "remote";
        int viewId = words.Count > 3 ? int.Parse(words[3], CultureInfo.InvariantCulture) : nextViewId;
        nextViewId = Math.Max(nextViewId, viewId) + 1;
        ScoutPrefab.Spawn(words[1], local, viewId);
        Console.WriteLine("[Host] Spawned " + words[1] + " (" + (local ? "local" : "remote") + ", view " + viewId + ").");
    }

    private static void SetRoom(List<string> words)
    {
        if (words[1] == "off")
        {
            // In Photon PUN, CurrentRoom and a room's PlayerCount are read-only and follow the
            // room actually joined; here the host sets both directly, and null stands for not
            // being in a room.
            PhotonNetwork.CurrentRoom = null;
            return;
        }
        if (PhotonNetwork.CurrentRoom == null)
            PhotonNetwork.CurrentRoom = new Room();
        PhotonNetwork.CurrentRoom.PlayerCount = words.Count > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1;
    }

    private static void LoadPlugin()
    {
        if (pluginLoaded)
            return;
        pluginLoaded = true;
        Chainloader.LoadAssembly(Path.Combine(AppContext.BaseDirectory, "ScoutMouthAnimation.dll"));
        Console.WriteLine("[Host] Plug-in loaded; methods patched: " + CountPatchedMethods() + ".");
    }

    private static void Quit()
    {
        LoadPlugin();
        if (Chainloader.ManagerObject != null)
            UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject);
        Console.WriteLine("[Host] Plug-in destroyed; methods still patched: " + CountPatchedMethods() + ".");
    }

    private static int CountPatchedMethods()
    {
        int count = 0;
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
        {
            if (Harmony.GetPatchInfo(method).Owners.Count > 0)
                count++;
        }
        return count;
    }

    /// <summary>
    /// One line: the mouth's talk sprite and flag, each eye slot's texture override, the sweat
    /// overlay's opacity and the cameras that drew it in the last frame.
    /// </summary>
    private static string Face(GameObject scout)
    {
        Character character = scout.GetComponent<Character>();
        Material mouth = scout.GetComponent<AnimatedMouth>().mouthRenderer.sharedMaterial;
        Texture sprite = mouth.GetTexture(TalkSprite);
        List<string> eyes = new List<string>();
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (Renderer eye in character.refs.customization.refs.EyeRenderers)
        {
            eye.GetPropertyBlock(block, 0);
            Texture texture = block.GetTexture(MainTex);
            eyes.Add(texture != null ? texture.name : "native");
        }

        float opacity = 0f;
        List<string> cameras = new List<string>();
        foreach (Renderer renderer in scout.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.name != "ExpressiveScouts_SweatOverlay")
                continue;
            renderer.GetPropertyBlock(block);
            opacity = block.GetFloat(Opacity);
            foreach (Camera camera in renderer.DrawnBy)
                cameras.Add(camera.name);
            break;
        }

        return scout.name +
            " mouth=" + (sprite != null ? sprite.name : "none") +
            " use=" + mouth.GetFloat(UseTalkSprites).ToString("0", CultureInfo.InvariantCulture) +
            " eyes=" + string.Join(",", eyes) +
            " sweat=" + opacity.ToString("0.00", CultureInfo.InvariantCulture) +
            " seen-by=" + (cameras.Count > 0 ? string.Join(",", cameras) : "none");
    }

    private static void Call(List<string> words)
    {
        (object target, Type type) = ResolveTarget(words[1]);
        string methodName = words[2];
        List<string> arguments = words.GetRange(3, words.Count - 3);
        for (Type current = type; current != null; current = current.BaseType)
        {
            foreach (MethodInfo method in current.GetMethods(AnyMember | BindingFlags.DeclaredOnly))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name != methodName || parameters.Length != arguments.Count || (target == null) != method.IsStatic)
                    continue;
                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                    values[i] = Parse(arguments[i], parameters[i].ParameterType);
                object result = method.Invoke(target, values);
                if (method.ReturnType != typeof(void))
                    Console.WriteLine("-> " + Format(result));
                return;
            }
        }
        throw new ArgumentException(type.Name + " has no method " + methodName + " taking " + arguments.Count + " argument(s)");
    }

    /// <summary>
    /// TARGET is an object name, OBJ:TYPE for a component, or a type name for static members.
    /// </summary>
    private static (object, Type) ResolveTarget(string text)
    {
        int colon = text.IndexOf(':');
        if (colon > 0)
        {
            Type componentType = FindType(text.Substring(colon + 1));
            Component component = FindObject(text.Substring(0, colon)).GetComponent(componentType);
            if (component == null)
                throw new ArgumentException(text.Substring(0, colon) + " has no " + componentType.Name);
            return (component, componentType);
        }
        GameObject found = TryFindObject(text);
        if (found != null)
            return (found, typeof(GameObject));
        return (null, FindType(text));
    }

    private static object GetPath(string path)
    {
        string[] parts = path.Split('.');
        (object current, Type type) = ResolveTarget(parts[0]);
        for (int i = 1; i < parts.Length; i++)
        {
            current = GetMember(current, type, parts[i]);
            type = current?.GetType();
            if (current == null && i < parts.Length - 1)
                throw new ArgumentException(parts[i] + " is null");
        }
        return current;
    }

    private static void SetPath(string path, string valueText)
    {
        string[] parts = path.Split('.');
        (object target, Type type) = ResolveTarget(parts[0]);
        SetMember(target, type, parts, 1, valueText);
    }

    /// <summary>
    /// Sets the last member of the path; value-type members on the way are written back.
    /// </summary>
    private static void SetMember(object target, Type type, string[] parts, int index, string valueText)
    {
        MemberInfo member = FindMember(type, parts[index]);
        if (index == parts.Length - 1)
        {
            WriteMember(member, target, Parse(valueText, MemberType(member)));
            return;
        }
        object child = ReadMember(member, target);
        if (child == null)
            throw new ArgumentException(parts[index] + " is null");
        SetMember(child, child.GetType(), parts, index + 1, valueText);
        if (child.GetType().IsValueType)
            WriteMember(member, target, child);
    }

    /// <summary>
    /// On a renderer, a shader property name (starting with '_') reads the value it draws with:
    /// the first slot's property block, else the renderer's block, else its material.
    /// </summary>
    private static object GetMember(object target, Type type, string name)
    {
        if (target is Renderer renderer && name.StartsWith("_", StringComparison.Ordinal))
        {
            int id = Shader.PropertyToID(name);
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, 0);
            object value = block.GetTexture(id);
            renderer.GetPropertyBlock(block);
            value ??= block.GetTexture(id) ?? renderer.sharedMaterial?.GetTexture(id);
            return value ?? (object)(block.isEmpty ? renderer.sharedMaterial?.GetFloat(id) : block.GetFloat(id));
        }
        return ReadMember(FindMember(type, name), target);
    }

    private static MemberInfo FindMember(Type type, string name)
    {
        for (Type current = type; current != null; current = current.BaseType)
        {
            FieldInfo field = current.GetField(name, AnyMember | BindingFlags.DeclaredOnly);
            if (field != null)
                return field;
            PropertyInfo property = current.GetProperty(name, AnyMember | BindingFlags.DeclaredOnly);
            if (property != null)
                return property;
        }
        throw new ArgumentException(type.Name + " has no member " + name);
    }

    private static Type MemberType(MemberInfo member)
    {
        return member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;
    }

    private static object ReadMember(MemberInfo member, object target)
    {
        return member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target);
    }

    private static void WriteMember(MemberInfo member, object target, object value)
    {
        if (member is FieldInfo field)
            field.SetValue(target, value);
        else
            ((PropertyInfo)member).SetValue(target, value);
    }

    /// <summary>
    /// A number, true/false, an enum member name, x,y,z, null, an object (or its component of the
    /// wanted type) by name, else a string.
    /// </summary>
    private static object Parse(string text, Type type)
    {
        if (text == "null")
            return null;
        if (type == typeof(string))
            return text;
        if (type == typeof(bool))
            return bool.Parse(text);
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        if (type == typeof(Vector3) || type == typeof(Vector2))
        {
            string[] parts = text.Split(',');
            float[] values = Array.ConvertAll(parts, part => float.Parse(part, CultureInfo.InvariantCulture));
            return type == typeof(Vector2) ? (object)new Vector2(values[0], values[1]) : new Vector3(values[0], values[1], values[2]);
        }
        if (type == typeof(GameObject))
            return FindObject(text);
        if (typeof(Component).IsAssignableFrom(type))
        {
            (object component, Type unused) = ResolveTarget(text.Contains(":") ? text : text + ":" + type.Name);
            return component;
        }
        if (type.IsPrimitive)
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        if (type == typeof(object))
        {
            if (bool.TryParse(text, out bool flag))
                return flag;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                return number;
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real))
                return real;
        }
        return text;
    }

    private static string Format(object value)
    {
        switch (value)
        {
            case null:
                return "null";
            case UnityEngine.Object unityObject:
                return unityObject ? unityObject.name : "null";
            case bool flag:
                return flag ? "true" : "false";
            case float real:
                return real.ToString("0.###", CultureInfo.InvariantCulture);
            case string text:
                return text;
            case IEnumerable items:
                List<string> shown = new List<string>();
                foreach (object item in items)
                    shown.Add(Format(item));
                return "[" + string.Join(", ", shown) + "]";
            default:
                return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    private static GameObject FindObject(string name)
    {
        return TryFindObject(name) ?? throw new ArgumentException("no object named " + name);
    }

    /// <summary>
    /// The first live object with that name, a root object before a child; a path "A/B" looks for
    /// B under A.
    /// </summary>
    private static GameObject TryFindObject(string name)
    {
        string[] path = name.Split(new[] { '/' }, 2);
        foreach (GameObject candidate in Engine.AllGameObjects.OrderBy(gameObject => gameObject.transform.parent != null))
        {
            if (candidate == null || candidate.name != path[0])
                continue;
            if (path.Length == 1)
                return candidate;
            Transform child = candidate.transform.Find(path[1]);
            if (child != null)
                return child.gameObject;
        }
        return null;
    }

    /// <summary>
    /// A type by name from the engine, game, plug-in and mod assemblies (the runtime's own
    /// assemblies are not searched).
    /// </summary>
    private static Type FindType(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string assemblyName = assembly.GetName().Name;
            if (assemblyName.StartsWith("System", StringComparison.Ordinal) || assemblyName.StartsWith("Microsoft", StringComparison.Ordinal) || assemblyName == "netstandard")
                continue;
            foreach (Type type in assembly.GetTypes())
            {
                if (type.Name == name || type.FullName == name)
                    return type;
            }
        }
        throw new ArgumentException("no type named " + name);
    }

    /// <summary>
    /// Splits on spaces; double quotes keep a name with spaces together.
    /// </summary>
    private static List<string> Tokenize(string line)
    {
        List<string> words = new List<string>();
        StringBuilder current = new StringBuilder();
        bool quoted = false;
        foreach (char character in line)
        {
            if (character == '"')
            {
                quoted = !quoted;
            }
            else if (char.IsWhiteSpace(character) && !quoted)
            {
                if (current.Length > 0)
                    words.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }
        if (current.Length > 0)
            words.Add(current.ToString());
        return words;
    }
}
