// The host's part, as BepInEx's loader and the game play it: load the plug-in, wake the game's
// MetaManager, dress a player, run frames, quit.
using System.Reflection;
using UnityEngine;
using VillageOfFools;

var plugin = new GameObject("BepInEx plug-in");
plugin.AddComponent<PeasantWardrobe>();

var meta = new GameObject("Meta manager").AddComponent<MetaManager>();
var unlocks = (List<int>)typeof(MetaManager).GetField("cosmeticUnlocks", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(meta)!;
// Runs at most ten frames, stopping once cosmeticUnlocks holds as many entries as there are
// registered cosmetics; Count includes repeated ids, so the report below counts only the distinct
// ones.
for (var frame = 0; frame < 10 && unlocks.Count < meta.cosmeticAssets.Count; frame++) MonoBehaviour.RunFrame();
Console.WriteLine($"Unlocked {unlocks.Distinct().Count()} of {meta.cosmeticAssets.Count} registered cosmetics.");

var player = new GameObject("Player");
var avatar = player.AddComponent<PlayerAvatarVisuals>();
var cosmetics = player.AddComponent<PlayerCosmetics>();
foreach (var slot in Enum.GetValues<SemiFunc.CosmeticType>()) {
    var parent = new GameObject(slot.ToString()).transform;
    parent.SetParent(player.transform, false);
    // Each slot sits 0.1 higher than the one before it in the enum, so every slot has its own
    // world position: HEAD_MOUTH (index 1) is at y 1.1 and PELVIS (index 3) is at y 1.3.
    parent.localPosition = new Vector3(0f, 1f + (int)slot * 0.1f, 0f);
    cosmetics.cosmeticParents.Add(new() { cosmeticType = slot, parent = parent });
}
// InstantiateCosmetic gives null when no slot matches asset.type; the loop above adds a slot for
// every type.
var worn = meta.cosmeticAssets.Select(asset => (asset, garment: cosmetics.InstantiateCosmetic(asset)!)).ToList();
foreach (var (asset, garment) in worn) {
    var bones = garment.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(body => body.gameObject.name + " on " + string.Join(" and ", body.bones.Select(bone => bone.name)));
    Console.WriteLine($"{asset.assetName} ({asset.type}) hangs under {garment.transform.parent!.name}" + (bones.Any() ? "; skinned: " + string.Join("; ", bones) : ""));
}

void ShowPose(PlayerAvatarVisuals.Pose pose) {
    avatar.currentPose = pose;
    MonoBehaviour.RunFrame();
    var showing = player.GetComponentsInChildren<Transform>(true).Where(part => part.name is "Standing" or "Crouching" && part.gameObject.activeSelf);
    Console.WriteLine($"{pose}: " + string.Join(", ", showing.Select(part => part.parent!.parent!.name + " " + part.name)));
}
ShowPose(PlayerAvatarVisuals.Pose.SQUATTING);
ShowPose(PlayerAvatarVisuals.Pose.STANDING);

// Moves and turns the mouth slot, then runs one frame so LateUpdate work can take place before the
// face paint's pose is read.
var jaw = cosmetics.cosmeticParents.Find(entry => entry.cosmeticType == SemiFunc.CosmeticType.HEAD_MOUTH)!.parent!;
jaw.localPosition += new Vector3(0f, -0.05f, 0.02f);
jaw.rotation = new Quaternion(0.2f, 0f, 0f, 0.98f);
MonoBehaviour.RunFrame();
var paint = player.GetComponentsInChildren<Transform>(true).First(part => part.name == "Lower face paint");
Console.WriteLine($"Jaw moved to {jaw.position} {jaw.rotation}; face paint at {paint.position} {paint.rotation}");

// The stub's Destroy acts at once, sending OnDestroy to the plug-in before the next line runs.
GameObject.Destroy(plugin);
var (mounted, _) = worn.First(entry => entry.garment.transform.parent!.name != entry.asset.type.ToString());
Console.WriteLine($"Plug-in unloaded; {mounted.assetName} worn again hangs under {cosmetics.InstantiateCosmetic(mounted)!.transform.parent!.name}");
