// Plain stand-in for the Unity engine, which is not rebuilt: a hierarchy of game objects whose
// behaviours get Awake, Start, coroutines, LateUpdate and OnDestroy, a copying Instantiate, and the
// value types and assets the plug-in touches. Nothing is rendered, so render data is not kept.
using System.Buffers.Binary;
using System.Collections;
using System.Reflection;
namespace UnityEngine;
public class Object {
    public string name = "";
    public static void DontDestroyOnLoad(Object target) { }
    /// <summary>
    /// Copies the hierarchy and its components; references into the original point at the copy,
    /// anything outside it, such as meshes and materials, is shared.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform parent) {
        var copies = new Dictionary<Object, object>();
        // Every field, including private and non-serialized ones, is copied, and the clone keeps
        // the original's name; Unity copies only serialized fields and adds "(Clone)" to the
        // root's name.
        void Copy(GameObject source) { copies[source] = source.MemberwiseClone(); foreach (var component in source.components) copies[component] = component.MemberwiseClone(); foreach (var child in source.transform.children) Copy(child.gameObject); }
        Copy(original);
        foreach (var copy in copies.Values) {
            for (var type = copy.GetType(); type != null; type = type.BaseType) foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) field.SetValue(copy, Map(field.GetValue(copy), copies));
            // Copies join the frame loop without Awake, whereas Unity sends Awake to active
            // behaviours it instantiates.
            if (copy is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
        }
        var result = (GameObject)copies[original];
        result.transform.SetParent(parent, false);
        return result;
    }
    static object? Map(object? value, Dictionary<Object, object> copies) {
        switch (value) {
            case Object original: return copies.GetValueOrDefault(original, original);
            case Array array: { var copy = (Array)array.Clone(); for (var i = 0; i < copy.Length; i++) copy.SetValue(Map(copy.GetValue(i), copies), i); return copy; }
            case IList list: { var copy = (IList)Activator.CreateInstance(list.GetType())!; foreach (var item in list) copy.Add(Map(item, copies)); return copy; }
            default: return value;
        }
    }
    public static void Destroy(GameObject target) {
        // Acts immediately: behaviours get OnDestroy and the object is detached, but it stays
        // usable and does not compare equal to null; Unity defers destruction to the end of the
        // frame.
        foreach (var behaviour in target.GetComponentsInChildren<MonoBehaviour>(true)) { MonoBehaviour.live.Remove(behaviour); behaviour.Send("OnDestroy"); }
        target.transform.SetParent(null, false);
    }
}
public sealed class GameObject : Object {
    internal readonly List<Component> components = [];
    public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only sets the flag; Unity also sends OnEnable or OnDisable, and Awake on first activation.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component, new() {
        var component = new T { gameObject = this };
        components.Add(component);
        if (component is MonoBehaviour behaviour) { MonoBehaviour.live.Add(behaviour); if (activeInHierarchy) behaviour.Send("Awake"); }
        return component;
    }
    public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()!) != null;
    /// <summary>
    /// includeInactive is ignored: inactive objects are always searched, while Unity skips them
    /// when the argument is false.
    /// </summary>
    public T? GetComponentInChildren<T>(bool includeInactive) => InChildren<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>().ToArray();
    IEnumerable<T> InChildren<T>() => components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.InChildren<T>()));
}
public class Component : Object {
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public new string name => gameObject.name;
    public T? GetComponentInParent<T>() { for (var parent = transform; parent != null; parent = parent.parent) if (parent.gameObject.GetComponent<T>() is T found) return found; return default; }
}
public class Behaviour : Component;
public class MonoBehaviour : Behaviour {
    internal static readonly List<MonoBehaviour> live = [];
    bool started;
    IEnumerator? routine;
    internal object? Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    /// <summary>
    /// One frame, for the host's use: Start on new active behaviours (an IEnumerator Start runs on
    /// as a coroutine, each yield waiting a frame), then LateUpdate on every active behaviour.
    /// </summary>
    public static void RunFrame() {
        // There is no Update, and a coroutine's yielded value is ignored, so every yield lasts
        // exactly one frame; Unity honours yield instructions such as waits.
        foreach (var behaviour in live.ToArray()) if (behaviour.gameObject.activeInHierarchy) {
            if (!behaviour.started) { behaviour.started = true; if (behaviour.Send("Start") is IEnumerator routine && routine.MoveNext()) behaviour.routine = routine; }
            else if (behaviour.routine?.MoveNext() == false) behaviour.routine = null;
        }
        foreach (var behaviour in live.ToArray()) if (behaviour.gameObject.activeInHierarchy) behaviour.Send("LateUpdate");
    }
}
public sealed class Transform : Component {
    internal readonly List<Transform> children = [];
    public Transform? parent { get; private set; }
    public Vector3 localPosition;
    public Quaternion rotation;
    /// <summary>
    /// World position only adds up the parents' local positions; parent rotation affects neither
    /// children's positions nor their rotations, unlike Unity.
    /// </summary>
    Vector3 origin => parent == null ? default : parent.position;
    public Vector3 position => origin + localPosition;
    /// <summary>
    /// worldPositionStays is ignored: localPosition is kept, so the world position changes, as in
    /// Unity only when the flag is false.
    /// </summary>
    public void SetParent(Transform? parent, bool worldPositionStays) { this.parent?.children.Remove(this); this.parent = parent; parent?.children.Add(this); }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { localPosition = position - origin; this.rotation = rotation; }
    public Transform GetChild(int index) => children[index];
}
public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}
[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute;
public record struct Vector2(float x, float y);
public record struct Vector3(float x, float y, float z) {
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
    public static Vector3 operator *(Vector3 a, float scale) => new(a.x * scale, a.y * scale, a.z * scale);
}
public record struct Quaternion(float x, float y, float z, float w);
public record struct Color(float r, float g, float b, float a);
public record struct Color32(byte r, byte g, byte b, byte a) {
    public static implicit operator Color(Color32 color) => new(color.r / 255f, color.g / 255f, color.b / 255f, color.a / 255f);
}
public record struct Rect(float x, float y, float width, float height);
public record struct Bounds(Vector3 center, Vector3 size) {
    public void Expand(float amount) => size += new Vector3(amount, amount, amount);
}
public record struct Matrix4x4(Vector3 translation) {
    public static Matrix4x4 identity => default;
    public static Matrix4x4 Translate(Vector3 vector) => new(vector);
}
public struct BoneWeight { public int boneIndex0, boneIndex1; public float weight0, weight1; }
public static class Mathf {
    public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Math.Clamp((value - a) / (b - a), 0f, 1f);
    public static float SmoothStep(float from, float to, float t) { t = Math.Clamp(t, 0f, 1f); t = t * t * (3f - 2f * t); return from + (to - from) * t; }
}
public sealed class Shader : Object {
    public bool isSupported => true;
    /// <summary>
    /// Never returns null; Unity gives null for a shader it cannot find.
    /// </summary>
    public static Shader? Find(string name) => new() { name = name };
}
public sealed class Material(Shader shader) : Object {
    public Color color;
    public Texture2D? mainTexture;
    public void SetFloat(string name, float value) { }
}
public enum TextureFormat { RGBA32 }
public sealed class Texture2D(int width, int height, TextureFormat format, bool mipChain) : Object {
    public int width { get; internal set; } = width;
    public int height { get; internal set; } = height;
}
public static class ImageConversion {
    static readonly byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Takes the size from the PNG header; no pixels are kept.
    /// </summary>
    public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable) {
        // Accepts only data of at least 24 bytes that starts with the PNG signature; Unity's
        // LoadImage also takes JPG data.
        if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
        texture.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)); texture.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
        return true;
    }
}
public sealed class Sprite : Object {
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
}
/// <summary>
/// Stands for the UnityEngine.Rendering namespace.
/// </summary>
public static class Rendering {
    public enum IndexFormat { UInt16, UInt32 }
}
public sealed class Mesh : Object {
    int[][] triangles = [];
    public Rendering.IndexFormat indexFormat;
    public Vector3[] vertices { get; private set; } = [];
    public int vertexCount => vertices.Length;
    public int subMeshCount { set => triangles = new int[value][]; }
    public Matrix4x4[] bindposes = [];
    public BoneWeight[] boneWeights = [];
    public Bounds bounds;
    public void SetVertices(List<Vector3> positions) => vertices = [.. positions];
    /// <summary>
    /// Normals and UVs are discarded, and RecalculateBounds below does nothing.
    /// </summary>
    public void SetNormals(List<Vector3> normals) { }
    public void SetUVs(int channel, List<Vector2> uvs) { }
    public void SetTriangles(int[] indices, int submesh, bool calculateBounds) => triangles[submesh] = indices;
    public int[] GetTriangles(int submesh) => triangles[submesh];
    public void RecalculateBounds() { }
}
public sealed class MeshFilter : Component { public Mesh? sharedMesh; }
public class Renderer : Component { public Material[] sharedMaterials = []; }
public sealed class MeshRenderer : Renderer;
public enum SkinQuality { Bone2 }
public sealed class SkinnedMeshRenderer : Renderer {
    public Mesh sharedMesh = null!;
    public SkinQuality quality;
    public Transform[] bones = [];
    public Transform? rootBone;
    public Bounds localBounds;
}
