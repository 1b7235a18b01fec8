/*
 * Builds costume cosmetics at load time from embedded resources. WardrobeModels decodes a gzip
 * mesh bundle, and Awake reads a tab-separated catalogue, turning each row into a hidden template
 * prefab and a CosmeticAsset. A Harmony postfix on PlayerCosmetics.InstantiateCosmetic, declared
 * on GarmentMount, moves marked garments to another body slot, binds skinned pieces to the pelvis
 * and binds face paint to the mouth slot. GarmentPose swaps standing and crouching meshes from the
 * avatar pose. Start waits until MetaManager lists every registered asset, then marks each one
 * unlocked through a private list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
namespace VillageOfFools;
[BepInPlugin("VillageOfFools.Costumes", "Village of Fools Costumes", "0.3.1")]
[BepInDependency("REPOLib", "4.5.1")]
public sealed class PeasantWardrobe : BaseUnityPlugin {
    readonly List<CosmeticAsset> outfit = new();
    Harmony? harmony;
    void Awake() {
        // The sprite is written into this private field by SetValue during registration, so it is
        // looked up once here.
        var iconField = typeof(CosmeticAsset).GetField("icon", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        var standard = Shader.Find("Standard");
        // Fails before anything is built if the icon field is absent or not a Sprite, or if the
        // Standard shader is unusable; every WardrobeModels material uses that shader.
        if (iconField?.FieldType != typeof(Sprite) || standard == null || !standard.isSupported) throw new NotSupportedException("Missing cosmetic icon field or Standard shader.");
        var models = new WardrobeModels(standard);
        // Register runs only in the catalogue loop, after this root has been deactivated, so the
        // templates' own LateUpdate components stay dormant.
        var templates = new GameObject("Village of Fools wardrobe");
        // slot is the cosmetic type; mount, when given, is the body slot that the postfix
        // reparents the spawned instance to.
        void Register(string set, string id, string label, SemiFunc.CosmeticType slot, SemiFunc.CosmeticType? mount) {
            var assetName = "VillageOfFools_" + set + "_" + id;
            var asset = new GameObject(assetName);
            asset.transform.SetParent(templates.transform, false);
            var cosmetic = asset.AddComponent<Cosmetic>();
            cosmetic.type = slot;
            cosmetic.meshParents = [];
            var garment = new GameObject("Garment");
            garment.transform.SetParent(asset.transform, false);
            if (mount == null) cosmetic.meshParents.Add(garment.transform);
            // Unmounted torso and mouth pieces keep the posed mesh under Garment and put a flat
            // variant on an inactive sibling. Both are listed as mesh parents.
            if (mount == null && slot is SemiFunc.CosmeticType.TORSO or SemiFunc.CosmeticType.HEAD_MOUTH) {
                models.Attach(garment, id, false);
                var flat = new GameObject("Flat garment");
                flat.transform.SetParent(asset.transform, false);
                models.Attach(flat, id, true);
                flat.SetActive(false);
                cosmetic.meshParents.Add(flat.transform);
            } else if (id == "braid" || slot is SemiFunc.CosmeticType.RIGHT_LOWER_ARM or SemiFunc.CosmeticType.LEFT_LOWER_ARM or SemiFunc.CosmeticType.HOLD || mount is SemiFunc.CosmeticType.RIGHT_LOWER_ARM or SemiFunc.CosmeticType.LEFT_LOWER_ARM or SemiFunc.CosmeticType.HOLD) {
                var standing = new GameObject("Standing");
                standing.transform.SetParent(garment.transform, false);
                models.Attach(standing, id, false);
                // Held items also need an id-lining entry in the bundle with the flag set to
                // false.
                if (slot == SemiFunc.CosmeticType.HOLD) models.AttachWaist(standing.transform, id);
                var crouching = new GameObject("Crouching");
                crouching.transform.SetParent(garment.transform, false);
                models.Attach(crouching, id, true);
                crouching.SetActive(false);
                garment.AddComponent<GarmentPose>();
            } else models.Attach(garment, id, false);
            // The chin piece sits on its own child so that JawPaint can move it with the mouth
            // slot.
            if (id == "fool-makeup") {
                var paint = new GameObject("Lower face paint");
                paint.transform.SetParent(asset.transform, false);
                models.Attach(paint, "fool-chin", false);
                paint.AddComponent<JawPaint>();
            }
            if (mount != null) asset.AddComponent<GarmentMount>().target = mount.Value;
            // A skinned renderer, whether from Attach or AttachWaist, marks the instance for
            // rebinding to the pelvis after it spawns.
            if (asset.GetComponentInChildren<SkinnedMeshRenderer>(true) != null) asset.AddComponent<WaistGarment>();
            if (slot == SemiFunc.CosmeticType.HEAD) {
                var anchor = new GameObject("Crown anchor").transform;
                anchor.SetParent(asset.transform, false);
                anchor.localPosition = new Vector3(0f, 0.385f, 0.254f);
                asset.AddComponent<CosmeticPlayerCrown>().targetMain = anchor;
            }
            var registered = ScriptableObject.CreateInstance<CosmeticAsset>();
            registered.name = assetName;
            registered.assetName = set + " " + label;
            registered.type = slot;
            registered.rarity = SemiFunc.Rarity.COMMON;
            registered.status = CosmeticAsset.Status.DEFAULT_UNLOCKED;
            registered.customTypeList = [];
            // Each id needs an embedded id.png preview; a missing file throws
            // FileNotFoundException from Resource.
            var preview = WardrobeModels.Texture(id + ".png");
            iconField.SetValue(registered, Sprite.Create(preview, new Rect(0f, 0f, preview.width, preview.height), new Vector2(0.5f, 0.5f)));
            // A null network prefab or a failed cosmetic registration aborts Awake.
            registered.prefab = NetworkPrefabs.RegisterNetworkPrefab("Cosmetics/" + assetName, asset);
            if (registered.prefab == null || Cosmetics.RegisterCosmetic(registered) == null) throw new InvalidOperationException("Could not register " + assetName);
            outfit.Add(registered);
        }
        templates.SetActive(false);
        DontDestroyOnLoad(templates);
        harmony = new Harmony("VillageOfFools.Costumes");
        // Only the postfix declared on GarmentMount is applied. OnDestroy removes it through this
        // same instance.
        harmony.CreateClassProcessor(typeof(GarmentMount)).Patch();
        using var stream = new StreamReader(WardrobeModels.Resource("costumes.tsv"));
        var text = CultureInfo.InvariantCulture.TextInfo;
        // Each line needs exactly four tab-separated fields: set, piece id, slot and an optional
        // mount. An empty line yields one field and throws.
        for (var line = stream.ReadLine(); line != null; line = stream.ReadLine()) {
            var parts = line.Split('\t');
            if (parts.Length != 4) throw new InvalidDataException(line);
            // Except on peasant rows, the set name and its hyphen are cut from the id. For
            // example, fool with fool-coat gives coat, while peasant with headband stays headband.
            var source = parts[1]; var key = parts[0] == "peasant" ? source : source[(parts[0].Length + 1)..];
            // Other keys have hyphens turned into spaces and are title-cased, so coat becomes
            // Coat. The set name is title-cased as well, giving the display name Fool Coat.
            var label = key switch { "headband" => "Kokoshnik", "braid" => "Braided Hair", "lip-upper" => "Upper Lip", "lip-lower" => "Lower Lip", _ => text.ToTitleCase(key.Replace('-', ' ')) };
            // Slot and mount must name CosmeticType members or Enum.Parse throws. An empty fourth
            // field means no mount.
            Register(text.ToTitleCase(parts[0]), source, label, Enum.Parse<SemiFunc.CosmeticType>(parts[2]), parts[3].Length == 0 ? null : Enum.Parse<SemiFunc.CosmeticType>(parts[3]));
        }
        // Six ids in the bundle have no catalogue line of their own.
        if (models.IdCount != outfit.Count + 6) throw new InvalidDataException("Catalog and fitted attachment count differ.");
        Logger.LogInfo($"Registered {outfit.Count} cosmetics across five costumes.");
    }
    /// <summary>
    /// Waits one frame at a time until MetaManager exists and contains every registered asset, so
    /// the indices taken below are valid.
    /// </summary>
    IEnumerator Start() {
        if (outfit.Count == 0) yield break;
        MetaManager? meta;
        while ((meta = MetaManager.instance) == null || !outfit.TrueForAll(meta.cosmeticAssets.Contains)) yield return null;
        // If the private unlock list is missing or is not a List<int>, the cosmetics stay
        // registered but locked and only a warning is logged.
        if (typeof(MetaManager).GetField("cosmeticUnlocks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(meta) is not List<int> unlocks) { Logger.LogWarning("Cosmetics registered, could not unlock immediately."); yield break; }
        // Each asset's index is added at most once.
        foreach (var garment in outfit) { var index = meta.cosmeticAssets.IndexOf(garment); if (!unlocks.Contains(index)) unlocks.Add(index); }
    }
    void OnDestroy() => harmony?.UnpatchSelf();
}
/// <summary>
/// The same class also serves as the marker component that records the target slot.
/// </summary>
[HarmonyPatch(typeof(PlayerCosmetics), nameof(PlayerCosmetics.InstantiateCosmetic))]
sealed class GarmentMount : MonoBehaviour {
    [SerializeField] internal SemiFunc.CosmeticType target;
    [HarmonyPostfix]
    static void Mount(PlayerCosmetics __instance, GameObject? __result) {
        if (__result == null) return;
        if (__result.TryGetComponent(out GarmentMount marker)) {
            var parent = __instance.cosmeticParents.Find(p => p.cosmeticType == marker.target);
            // SetParent with false keeps the template's local offsets. If no slot matches, the
            // instance stays where the game placed it.
            if (parent?.parent != null) __result.transform.SetParent(parent.parent, false);
        }
        var wears = __result.GetComponent<WaistGarment>();
        // marker is null when TryGetComponent fails, so instances with neither component skip all
        // further work.
        if (marker == null && wears == null) return;
        var waist = wears == null ? null : __instance.cosmeticParents.Find(p => p.cosmeticType == SemiFunc.CosmeticType.PELVIS)?.parent;
        if (waist != null) foreach (var body in __result.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            // One bindpose means an AttachWaist lining, which follows the pelvis entirely. Two
            // bindposes come from Attach: bone 0 stays on the garment, and bone 1, the lower edge,
            // is switched from the rest transform to the pelvis.
            if (body.sharedMesh.bindposes.Length == 1) { body.bones = [waist]; body.rootBone = waist; }
            else body.bones = [body.transform, waist];
        }
        var paint = __result.GetComponentInChildren<JawPaint>(true);
        if (paint != null) {
            var jaw = __instance.cosmeticParents.Find(p => p.cosmeticType == SemiFunc.CosmeticType.HEAD_MOUTH);
            if (jaw?.parent != null) paint.Bind(jaw.parent);
        }
    }
}
sealed class WaistGarment : MonoBehaviour;
sealed class JawPaint : MonoBehaviour {
    Transform? jaw;
    /// <summary>
    /// Copies the jaw's pose immediately, so the paint is placed before its first LateUpdate.
    /// </summary>
    internal void Bind(Transform target) { jaw = target; LateUpdate(); }
    void LateUpdate() { if (jaw != null) transform.SetPositionAndRotation(jaw.position, jaw.rotation); }
}
sealed class GarmentPose : MonoBehaviour {
    PlayerAvatarVisuals? avatar;
    void Start() => avatar = GetComponentInParent<PlayerAvatarVisuals>();
    void LateUpdate() {
        if (avatar == null) return;
        var squatting = avatar.currentPose is PlayerAvatarVisuals.Pose.SQUATTING or PlayerAvatarVisuals.Pose.STRUGGLING;
        var standing = transform.GetChild(0).gameObject;
        // standing.activeSelf equals squatting only when the shown child contradicts the pose, so
        // the two children are switched once per change.
        if (standing.activeSelf == squatting) { standing.SetActive(!squatting); transform.GetChild(1).gameObject.SetActive(squatting); }
    }
}
sealed class WardrobeModels {
    readonly Shader shader;
    readonly Dictionary<(string, bool), (Mesh, Material[])> pieces = [];
    readonly Dictionary<string, Material> fabrics = [];
    /// <summary>
    /// The constructor ensures each id appears with both flag values, so half the entries equals
    /// the number of ids.
    /// </summary>
    internal int IdCount => pieces.Count / 2;
    internal WardrobeModels(Shader shader) {
        this.shader = shader;
        using var gz = new GZipStream(Resource("ensembles.bin.gz"), CompressionMode.Decompress);
        using var reader = new BinaryReader(gz);
        if (reader.ReadUInt32() != 0x31434656u) throw new InvalidDataException("Unknown garment format.");
        // The count is a single byte and must be even and non-zero, because each id needs both a
        // flat and a non-flat entry.
        var count = reader.ReadByte(); if (count == 0 || count % 2 != 0) throw new InvalidDataException("Expected two poses per garment.");
        // A repeated id and flag pair throws from Dictionary.Add.
        for (var i = 0; i < count; i++) { var id = reader.ReadString(); var flat = reader.ReadBoolean(); pieces.Add((id, flat), ReadMesh(reader, id)); }
        if (gz.ReadByte() != -1) throw new InvalidDataException("Extra garment data.");
        // The exception message is the id that lacks its pair.
        foreach (var key in pieces.Keys) if (!pieces.ContainsKey((key.Item1, !key.Item2))) throw new InvalidDataException(key.Item1);
    }
    internal static Stream Resource(string name) => typeof(WardrobeModels).Assembly.GetManifestResourceStream("VillageOfFools." + name) ?? throw new FileNotFoundException(name);
    /// <summary>
    /// LoadImage replaces the 2x2 placeholder, builds mipmaps and marks the texture non-readable.
    /// Data that cannot be decoded throws.
    /// </summary>
    internal static Texture2D Texture(string file) { using var stream = Resource(file); using var memory = new MemoryStream(); stream.CopyTo(memory); var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true); if (!texture.LoadImage(memory.ToArray(), true)) throw new InvalidDataException(file); texture.name = file; return texture; }
    (Mesh, Material[]) ReadMesh(BinaryReader reader, string id) {
        // Layout is a material count byte, then for each submesh: a fabric key, RGB bytes, vertex
        // and index counts, eight floats per vertex, and 16-bit indices local to that submesh.
        var materials = new Material[reader.ReadByte()];
        var positions = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var submeshes = new List<int[]>();
        for (var m = 0; m < materials.Length; m++) {
            var key = reader.ReadString(); var color = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), 255);
            // Materials are cached by key, so the first piece that uses a key fixes its color.
            // Colors read later for the same key are ignored.
            if (!fabrics.TryGetValue(key, out var material)) {
                material = new Material(shader) { name = key, color = color };
                if (key == "brocade" || key.StartsWith("meshy-", StringComparison.Ordinal)) material.mainTexture = Texture(key + ".png");
                if (key == "beads") material.SetFloat("_Glossiness", 0.5f);
                else material.SetFloat("_Glossiness", key == "cream" || key == "sailcloth" ? 0.04f : 0.16f);
                fabrics.Add(key, material);
            }
            materials[m] = material;
            var vertices = reader.ReadInt32(); var indices = reader.ReadInt32();
            // 16-bit local indices cap each submesh at 65535 vertices. The index count must be a
            // positive multiple of three.
            if (vertices <= 0 || vertices > 0xffff || indices <= 0 || indices % 3 != 0) throw new InvalidDataException(id);
            // A second submesh after 100 vertices turns local index 5 into 105.
            var offset = positions.Count;
            for (var v = 0; v < vertices; v++) { positions.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())); normals.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())); uvs.Add(new Vector2(reader.ReadSingle(), reader.ReadSingle())); }
            var triangles = new int[indices];
            for (var t = 0; t < triangles.Length; t++) { var local = reader.ReadUInt16(); if (local >= vertices) throw new InvalidDataException(id); triangles[t] = offset + local; }
            submeshes.Add(triangles);
        }
        // All submeshes share one vertex list, so the total can pass 65535 and then needs 32-bit
        // indices.
        var mesh = new Mesh { name = id, indexFormat = positions.Count > 0xffff ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
        mesh.SetVertices(positions); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.subMeshCount = submeshes.Count;
        for (var m = 0; m < submeshes.Count; m++) mesh.SetTriangles(submeshes[m], m, false);
        mesh.RecalculateBounds();
        return (mesh, materials);
    }
    /// <summary>
    /// The listed non-flat body garments become two-bone skinned meshes. Every other piece becomes
    /// a plain MeshFilter and MeshRenderer.
    /// </summary>
    internal void Attach(GameObject geometry, string id, bool flat) {
        var (mesh, materials) = pieces[(id, flat)];
        if (!flat && id is "bodice" or "skirt" or "fool-coat" or "fool-hips" or "fool-scarf" or "bear-fur" or "bee-body" or "sailor-shirt" or "sailor-collar") {
            // The postfix later swaps this rest bone for the pelvis.
            var rest = new GameObject("Waist rest").transform; rest.SetParent(geometry.transform, false); rest.localPosition = Vector3.down * 0.2908f;
            var vertices = mesh.vertices; var weights = new BoneWeight[vertices.Length];
            for (var m = 0; m < materials.Length; m++) {
                var lining = materials[m].name.StartsWith("lining-", StringComparison.Ordinal) || materials[m].name == "cream";
                // Lift rises from 0 at y 0.18 to 1 at y -0.16 with smooth easing; y 0.01 gives an
                // InverseLerp of 0.5 and equal weights. Lining and cream materials stay fully on
                // bone 0. A vertex shared by several submeshes keeps the weight written by the
                // last one.
                foreach (var v in mesh.GetTriangles(m)) { var lift = lining ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.18f, -0.16f, vertices[v].y)); weights[v] = new BoneWeight { boneIndex0 = 0, weight0 = 1f - lift, boneIndex1 = 1, weight1 = lift }; }
            }
            // Bone 1's bindpose cancels the rest offset, so the mesh keeps its shape until that
            // bone moves. The cached mesh itself is modified here.
            mesh.bindposes = [Matrix4x4.identity, Matrix4x4.Translate(-rest.localPosition)]; mesh.boneWeights = weights;
            var body = geometry.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = mesh; body.sharedMaterials = materials; body.quality = SkinQuality.Bone2; body.bones = [geometry.transform, rest]; body.rootBone = geometry.transform;
            // Expand(0.58) adds 0.29 on each side, about the rest offset, so the bounds still
            // cover the lower edge when it moves.
            var bounds = mesh.bounds; bounds.Expand(0.58f); body.localBounds = bounds;
        } else { geometry.AddComponent<MeshFilter>().sharedMesh = mesh; geometry.AddComponent<MeshRenderer>().sharedMaterials = materials; }
    }
    internal void AttachWaist(Transform standing, string id) {
        var (mesh, materials) = pieces[(id + "-lining", false)];
        var waist = new GameObject("Waist lining"); waist.transform.SetParent(standing, false); waist.transform.localPosition = Vector3.down * 0.291f;
        // boneIndex0 defaults to 0, so every vertex follows the single bone fully; the postfix
        // rebinds that bone to the pelvis.
        var weights = new BoneWeight[mesh.vertexCount]; for (var v = 0; v < weights.Length; v++) weights[v].weight0 = 1f;
        mesh.boneWeights = weights; mesh.bindposes = [Matrix4x4.identity];
        var body = waist.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = mesh; body.sharedMaterials = materials; body.bones = [waist.transform]; body.rootBone = waist.transform; body.localBounds = mesh.bounds;
    }
}
