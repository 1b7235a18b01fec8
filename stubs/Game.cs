// Plain stand-in for the game's own classes that the plug-in uses.
using System.Runtime.CompilerServices;
using UnityEngine;
public static class SemiFunc {
    public enum CosmeticType { HEAD, HEAD_MOUTH, TORSO, PELVIS, RIGHT_LOWER_ARM, LEFT_LOWER_ARM, HOLD }
    public enum Rarity { COMMON }
}
public sealed class PrefabRef(GameObject prefab) {
    public GameObject Prefab { get; } = prefab;
}
public sealed class Cosmetic : MonoBehaviour {
    public SemiFunc.CosmeticType type;
    public List<Transform> meshParents = [];
}
public sealed class CosmeticAsset : ScriptableObject {
    public enum Status { DEFAULT_UNLOCKED }
    public string assetName = "";
    public SemiFunc.CosmeticType type;
    public SemiFunc.Rarity rarity;
    public Status status;
    public List<SemiFunc.CosmeticType> customTypeList = [];
    public PrefabRef? prefab;
    [SerializeField] Sprite? icon;
}
public sealed class CosmeticPlayerCrown : MonoBehaviour { public Transform? targetMain; }
public sealed class MetaManager : MonoBehaviour {
    public static MetaManager? instance;
    public List<CosmeticAsset> cosmeticAssets = [];
    readonly List<int> cosmeticUnlocks = [];
    void Awake() => instance = this;
}
public sealed class PlayerCosmetics : MonoBehaviour {
    public sealed class CosmeticParent { public SemiFunc.CosmeticType cosmeticType; public Transform? parent; }
    public List<CosmeticParent> cosmeticParents = [];
    // Not inlined, so callers always reach the patched method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject? InstantiateCosmetic(CosmeticAsset asset) {
        var parent = cosmeticParents.Find(entry => entry.cosmeticType == asset.type)?.parent;
        return parent == null ? null : Instantiate(asset.prefab!.Prefab, parent);
    }
}
public sealed class PlayerAvatarVisuals : MonoBehaviour {
    public enum Pose { STANDING, SQUATTING, STRUGGLING }
    public Pose currentPose;
}
