// Replacement for REPOLib's two registries: network prefabs by id, and cosmetics, which it adds to
// the game's MetaManager as REPOLib does in the game.
using HarmonyLib;
using UnityEngine;
namespace REPOLib.Modules;
public static class NetworkPrefabs {
    static readonly Dictionary<string, PrefabRef> prefabs = [];
    public static PrefabRef? RegisterNetworkPrefab(string prefabId, GameObject prefab) => prefabs.TryAdd(prefabId, new PrefabRef(prefab)) ? prefabs[prefabId] : null;
}
public static class Cosmetics {
    static readonly List<CosmeticAsset> registered = [];
    static Cosmetics() => new Harmony("REPOLib").Patch(AccessTools.Method(typeof(MetaManager), "Awake"), postfix: new HarmonyMethod(typeof(Cosmetics), nameof(AddRegistered)));
    static void AddRegistered(MetaManager __instance) => __instance.cosmeticAssets.AddRange(registered);
    public static CosmeticAsset? RegisterCosmetic(CosmeticAsset asset) {
        if (asset.prefab == null || registered.Exists(other => other.name == asset.name)) return null;
        registered.Add(asset);
        MetaManager.instance?.cosmeticAssets.Add(asset);
        return asset;
    }
}
