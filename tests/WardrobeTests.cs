/*
 * Tests the wardrobe plug-in against the stub engine through one shared LoadedWardrobe, which
 * xUnit creates once for the whole WardrobeTests class. The fixture loads the plug-in while
 * capturing its console output, then adds a MetaManager and runs one frame. It then builds a
 * player with one slot per CosmeticType and instantiates every registered cosmetic. The tests read
 * catalogue data, unlock ids, bone bindings, pose switching, jaw tracking and bone weights from
 * that state. Several tests change it for good: they set the pose, move the jaw or destroy the
 * plug-in, and any test reading the state afterwards sees those changes.
 */
using System.Reflection;
using UnityEngine;
using VillageOfFools;
using Xunit;
namespace VillageOfFools.Tests;
/// <summary>
/// The plug-in loaded once, as BepInEx and the game join it: REPOLib refuses a second registration.
/// </summary>
public sealed class LoadedWardrobe {
    /// <summary>
    /// Holds the console text written while the plug-in component was being added.
    /// </summary>
    public readonly string log;
    public readonly GameObject plugin = new("BepInEx plug-in");
    public readonly MetaManager meta;
    /// <summary>
    /// This is the MetaManager's own private list, not a copy, so later additions show up here.
    /// </summary>
    public readonly List<int> unlocks;
    public readonly GameObject player = new("Player");
    public readonly PlayerAvatarVisuals avatar;
    public readonly PlayerCosmetics cosmetics;
    /// <summary>
    /// Keyed by asset.name, not assetName; ToDictionary throws if two assets share a name.
    /// </summary>
    public readonly Dictionary<string, GameObject> worn;
    public LoadedWardrobe() {
        // Console output is captured only around the plug-in's addition and restored before
        // anything else prints.
        var console = Console.Out; var output = new StringWriter(); Console.SetOut(output);
        // The stub sends Awake inside AddComponent, so anything the plug-in prints from Awake
        // lands in log; anything printed from Start comes in RunFrame below, after the console is
        // restored.
        plugin.AddComponent<PeasantWardrobe>();
        Console.SetOut(console); log = output.ToString();
        // Created after the plug-in so that REPOLib's postfix on MetaManager.Awake copies the
        // cosmetics already registered into cosmeticAssets.
        meta = new GameObject("Meta manager").AddComponent<MetaManager>();
        unlocks = (List<int>)typeof(MetaManager).GetField("cosmeticUnlocks", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(meta)!;
        // Seeds id 0 before any frame runs. UnlocksEveryRegisteredCosmeticOnce then requires the
        // ids 0 to Count-1 exactly once each, so with three cosmetics, adding 0 again would give
        // 0, 0, 1, 2 and fail.
        unlocks.Add(0);
        // Only one frame runs, so only what a Start does, up to a coroutine's first yield, is
        // reflected in unlocks.
        MonoBehaviour.RunFrame();
        avatar = player.AddComponent<PlayerAvatarVisuals>();
        cosmetics = player.AddComponent<PlayerCosmetics>();
        foreach (var slot in Enum.GetValues<SemiFunc.CosmeticType>()) {
            var parent = new GameObject(slot.ToString()).transform;
            parent.SetParent(player.transform, false);
            parent.localPosition = new Vector3(0f, 1f + (int)slot * 0.1f, 0f);
            cosmetics.cosmeticParents.Add(new() { cosmeticType = slot, parent = parent });
        }
        worn = meta.cosmeticAssets.ToDictionary(asset => asset.name, asset => cosmetics.InstantiateCosmetic(asset)!);
    }
    /// <summary>
    /// Matches names ending in "_" plus the id; Single throws when none or several match.
    /// </summary>
    public CosmeticAsset Asset(string id) => meta.cosmeticAssets.Single(asset => asset.name.EndsWith("_" + id));
    public GameObject Worn(string id) => worn[Asset(id).name];
    public Transform Slot(SemiFunc.CosmeticType slot) => cosmetics.cosmeticParents.Find(entry => entry.cosmeticType == slot)!.parent!;
    /// <summary>
    /// Searches depth-first from the root itself, including inactive parts, and returns the first
    /// match.
    /// </summary>
    public static Transform Part(GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(part => part.name == name);
}
public sealed class WardrobeTests(LoadedWardrobe wardrobe) : IClassFixture<LoadedWardrobe> {
    [Fact]
    public void RegistersEveryCatalogueLineAsANamedCosmeticWithItsTemplate() {
        Assert.Contains($"Registered {wardrobe.meta.cosmeticAssets.Count} cosmetics across five costumes.", wardrobe.log);
        Assert.Equal(("Peasant Kokoshnik", SemiFunc.CosmeticType.HEAD), (wardrobe.Asset("headband").assetName, wardrobe.Asset("headband").type));
        Assert.Equal(["Peasant Braided Hair", "Peasant Upper Lip", "Peasant Lower Lip", "Fool Makeup", "Sailor Shirt"], new[] { "braid", "lip-upper", "lip-lower", "fool-makeup", "sailor-shirt" }.Select(id => wardrobe.Asset(id).assetName));
        var bodice = wardrobe.Asset("bodice").prefab!.Prefab;
        // The catalogue template keeps this part inactive; only the instantiated copies are
        // dressed on the player.
        Assert.False(LoadedWardrobe.Part(bodice, "Flat garment").gameObject.activeSelf);
        Assert.Equal(2, bodice.GetComponent<Cosmetic>()!.meshParents.Count);
        var sickle = wardrobe.Asset("sickle").prefab!.Prefab;
        Assert.False(LoadedWardrobe.Part(sickle, "Crouching").gameObject.activeSelf);
        Assert.NotNull(LoadedWardrobe.Part(LoadedWardrobe.Part(sickle, "Standing").gameObject, "Waist lining").gameObject.GetComponent<SkinnedMeshRenderer>());
        Assert.NotNull(LoadedWardrobe.Part(wardrobe.Asset("fool-makeup").prefab!.Prefab, "Lower face paint"));
        var crown = wardrobe.Asset("headband").prefab!.Prefab.GetComponent<CosmeticPlayerCrown>()!.targetMain!;
        Assert.Equal(new Vector3(0f, 0.385f, 0.254f), crown.localPosition);
    }
    [Fact]
    public void UnlocksEveryRegisteredCosmeticOnce() => Assert.Equal(Enumerable.Range(0, wardrobe.meta.cosmeticAssets.Count), wardrobe.unlocks.Order());
    [Fact]
    public void DressesThePlayerUntilThePluginIsUnloaded() {
        var pelvis = wardrobe.Slot(SemiFunc.CosmeticType.PELVIS);
        var makeup = wardrobe.Worn("fool-makeup");
        // The makeup hangs under the HEAD slot, yet its lower face paint is expected to sit at the
        // mouth slot's position.
        Assert.Same(wardrobe.Slot(SemiFunc.CosmeticType.HEAD), makeup.transform.parent);
        var coat = wardrobe.Worn("fool-coat").GetComponentInChildren<SkinnedMeshRenderer>(true)!;
        Assert.Equal([coat.transform, pelvis], coat.bones);
        var lining = wardrobe.Worn("sickle").GetComponentInChildren<SkinnedMeshRenderer>(true)!;
        Assert.Equal([pelvis], lining.bones);
        Assert.Same(pelvis, lining.rootBone);
        Assert.Equal(wardrobe.Slot(SemiFunc.CosmeticType.HEAD_MOUTH).position, LoadedWardrobe.Part(makeup, "Lower face paint").position);
        // Destroys the fixture's shared plug-in, so every test that runs after this one sees it
        // unloaded.
        GameObject.Destroy(wardrobe.plugin);
        // With the plug-in gone, the game's own lookup places the copy by asset.type, so this
        // expects the makeup's type to be HEAD_MOUTH.
        Assert.Same(wardrobe.Slot(SemiFunc.CosmeticType.HEAD_MOUTH), wardrobe.cosmetics.InstantiateCosmetic(wardrobe.Asset("fool-makeup"))!.transform.parent);
    }
    [Fact]
    public void ShowsTheCrouchingMeshesWhileSquattingOrStruggling() {
        var braid = wardrobe.Worn("braid");
        // STANDING sits between the two crouching poses, so the switch is checked in both
        // directions.
        foreach (var pose in new[] { PlayerAvatarVisuals.Pose.SQUATTING, PlayerAvatarVisuals.Pose.STANDING, PlayerAvatarVisuals.Pose.STRUGGLING }) {
            wardrobe.avatar.currentPose = pose;
            MonoBehaviour.RunFrame();
            var crouching = pose != PlayerAvatarVisuals.Pose.STANDING;
            Assert.Equal((!crouching, crouching), (LoadedWardrobe.Part(braid, "Standing").gameObject.activeSelf, LoadedWardrobe.Part(braid, "Crouching").gameObject.activeSelf));
        }
    }
    [Fact]
    public void FacePaintFollowsTheJaw() {
        var jaw = wardrobe.Slot(SemiFunc.CosmeticType.HEAD_MOUTH);
        jaw.localPosition += new Vector3(0f, -0.05f, 0.02f);
        jaw.rotation = new Quaternion(0.2f, 0f, 0f, 0.98f);
        MonoBehaviour.RunFrame();
        var paint = LoadedWardrobe.Part(wardrobe.Worn("fool-makeup"), "Lower face paint");
        // Both position and rotation must equal the jaw's after a single frame.
        Assert.Equal((jaw.position, jaw.rotation), (paint.position, paint.rotation));
    }
    [Fact]
    public void LiftsOnlyTheLowerOuterFabricOntoTheWaist() {
        // Only meshes with exactly two bind poses are checked.
        var garments = wardrobe.meta.cosmeticAssets.SelectMany(asset => asset.prefab!.Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)).Where(body => body.sharedMesh.bindposes.Length == 2).ToList();
        Assert.NotEmpty(garments);
        foreach (var body in garments) for (var m = 0; m < body.sharedMaterials.Length; m++) {
            var lining = body.sharedMaterials[m].name.StartsWith("lining-") || body.sharedMaterials[m].name == "cream";
            foreach (var v in body.sharedMesh.GetTriangles(m)) {
                var y = body.sharedMesh.vertices[v].y;
                // Lining, or any vertex at y of 0.18 or above, expects weight1 of 0, and a vertex
                // at y of -0.16 or below expects 1; so outer fabric at y 0.2 gives 0 and at y -0.2
                // gives 1, each compared to three decimal places.
                Assert.Equal(lining || y >= 0.18f ? 0f : y <= -0.16f ? 1f : 0.5f, body.sharedMesh.boneWeights[v].weight1, 3);
                // For every vertex, the two weights must add up to 1.
                Assert.Equal(1f, body.sharedMesh.boneWeights[v].weight0 + body.sharedMesh.boneWeights[v].weight1, 3);
            }
        }
    }
    [Fact]
    public void RefusesASecondLoadThatREPOLibWillNotRegister() {
        // REPOLib's registry is static, so the names from the fixture's load are still taken.
        // RegisterCosmetic returns null for them, and the plug-in is expected to throw during its
        // Awake, inside AddComponent.
        var error = Assert.Throws<InvalidOperationException>(() => new GameObject("Second plug-in").AddComponent<PeasantWardrobe>());
        Assert.StartsWith("Could not register", error.Message);
    }
}
