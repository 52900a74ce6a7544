using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir;

/// <summary>
/// The Captain's Table as a built piece: the cartography table kept for its model and collider,
/// the map interface stripped off, the fleet window hung on it, ship miniatures and props on top,
/// and Captain Mossbeard standing behind it.
///
/// Built once, the first time the database loads. If anything goes wrong the piece is simply never
/// registered, which leaves the game as if the mod were absent.
/// </summary>
internal static class Stall
{
    public const string PrefabName = "HafvisirStall";

    private static GameObject _holder;
    private static GameObject _prefab;

    private const float CaptainSize = 1.3f;

    // The height of the table top, where the miniatures and props stand.
    private const float TableTop = 1.03f;

    // The front edge of the table, where the nets hang over.
    private const float FrontEdge = 1.27f;

    /// <summary>
    /// Builds the table if it is not built yet, then adds it to the scene's prefabs and to the
    /// hammer's build pieces, each only once.
    /// </summary>
    public static void Register(ZNetScene scene)
    {
        // The item prefabs for the costs, the hammer and the prop material all come from ObjectDB,
        // so nothing happens until it exists. Both Awake patches call this, and whichever runs
        // once both instances exist does the work.
        if (ObjectDB.instance == null) { return; }

        // Built only once. Later calls only register the piece that already exists.
        if (_prefab == null)
        {
            // A build that throws leaves no half-made piece: the holder is destroyed and the
            // prefab cleared, so the next call tries again. A missing cartography table also
            // leaves the prefab null, so that case is retried too.
            try { Build(scene); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Could not build the Captain's Table: " + e);
                if (_holder != null) { Object.Destroy(_holder); }
                _prefab = null;
            }
        }

        if (_prefab == null) { return; }

        // Keyed by the hash of the prefab's name, so repeated Awake calls never add it twice.
        int hash = _prefab.name.GetStableHashCode();
        if (!scene.m_namedPrefabs.ContainsKey(hash))
        {
            scene.m_prefabs.Add(_prefab);
            scene.m_namedPrefabs.Add(hash, _prefab);
        }

        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        // With no hammer there is no piece table, and the piece is only added to the scene.
        PieceTable pieces = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        if (pieces != null && !pieces.m_pieces.Contains(_prefab)) { pieces.m_pieces.Add(_prefab); }
    }

    private static void Build(ZNetScene scene)
    {
        // Take the real cartography table: its model and collider.
        GameObject original = scene.GetPrefab("piece_cartographytable");
        if (original == null)
        {
            Plugin.Log.LogWarning("No cartography table to build the stall from");
            return;
        }

        // The holder is inactive, so the copy under it stays inactive and its components do not
        // wake. DontDestroyOnLoad keeps it across scene loads.
        _holder = new GameObject("HafvisirStallPrefab");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);
        // ZNetView's force-disable flag is set only around the copy, and its old value is put back
        // even when Instantiate throws.
        bool wasForced = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { _prefab = Object.Instantiate(original, _holder.transform); }
        finally { ZNetView.m_forceDisableInit = wasForced; }
        // Register hashes this name, so it must stay PrefabName.
        _prefab.name = PrefabName;

        // The map table's use and map display, and its picker, all go.
        foreach (Switch stripped in _prefab.GetComponentsInChildren<Switch>(true)) { Object.DestroyImmediate(stripped); }
        foreach (MapTable stripped in _prefab.GetComponentsInChildren<MapTable>(true)) { Object.DestroyImmediate(stripped); }
        foreach (GuidePoint stripped in _prefab.GetComponentsInChildren<GuidePoint>(true)) { Object.DestroyImmediate(stripped); }

        _prefab.AddComponent<FleetTableUse>();

        Piece piece = _prefab.GetComponent<Piece>();
        piece.m_name = "Captain's Table";
        piece.m_description = "Captain Mossbeard and his fleet table. He sells beacons and ship modules, and sends ships to sea with no one aboard.";

        // The mod's own drawing of the table, where it can be had.
        Texture2D drawing = Recolor.Possible ? UIKit.Embedded("icon_table") : null;
        if (drawing != null)
        {
            piece.m_icon = Sprite.Create(drawing, new Rect(0f, 0f, drawing.width, drawing.height), new Vector2(0.5f, 0.5f), 100f);
        }

        // Requirement throws on an item the database lacks. Register's catch then drops the whole
        // piece.
        piece.m_resources = new[] { Requirement("Wood", WoodCost), Requirement("Coins", CoinCost) };

        // The dressing on the table answers neither hover nor use.
        GameObject dressing = new GameObject("Dressing");
        dressing.transform.SetParent(_prefab.transform, false);
        dressing.AddComponent<NoUse>();
        Transform table = dressing.transform;

        Miniature("VikingShip", table, new Vector3(-0.95f, TableTop, 0.15f), 25f, 0.055f);
        Miniature("Karve", table, new Vector3(0.75f, TableTop, -0.25f), -40f, 0.07f);
        Miniature("Karve", table, new Vector3(1.45f, TableTop, 0.45f), 110f, 0.07f);

        Prop(table, "beacon", new Vector3(0.25f, TableTop, 0.35f), 20f, 1.55f, 0.3f);
        Prop(table, "antenna", new Vector3(-1.5f, TableTop, -0.35f), -30f, 1.45f, 0.3f);
        // Prop sets a yaw only. The regulator's lean replaces that rotation, and only when its
        // model loaded.
        GameObject regulator = Prop(table, "regulator", new Vector3(-2.2f, 0.56f, 0.09f), 0f, 2.3f);
        if (regulator != null) { regulator.transform.localRotation = RegulatorLean; }
        Prop(table, "nets_draped", new Vector3(1.25f, 1.04f, FrontEdge), 9f, 1f);

        // The captain stands behind the table, with a collider of his own to talk to.
        GameObject captain = new GameObject("Captain");
        captain.transform.SetParent(_prefab.transform, false);
        // Behind the table, on the piece's local -Z.
        captain.transform.localPosition = new Vector3(0f, 0f, -1.75f);
        captain.layer = LayerMask.NameToLayer("piece");

        CapsuleCollider touch = captain.AddComponent<CapsuleCollider>();
        touch.center = new Vector3(0f, 0.9f, 0f);
        touch.height = 1.8f;
        touch.radius = 0.45f;
        // The captain has his own collider and Keeper, so hovering him finds Keeper rather than
        // the table's FleetTableUse.
        captain.AddComponent<Keeper>();

        Captain(scene, captain.transform);
    }

    private static void Captain(ZNetScene scene, Transform parent)
    {
        GameObject greydwarf = scene.GetPrefab("Greydwarf");
        Transform original = greydwarf != null ? greydwarf.transform.Find("Visual") : null;
        if (original == null)
        {
            Plugin.Log.LogWarning("No greydwarf to make the captain from");
            return;
        }

        // Only the renderers, mesh filters, animator and LOD groups are kept; the rest is stripped in
        // three passes, so a component another one requires goes once that one has.
        GameObject body = Object.Instantiate(original.gameObject, parent);
        body.name = "Body";
        body.transform.localPosition = Vector3.zero;
        body.transform.localRotation = Quaternion.identity;

        for (int pass = 0; pass < 3; pass++)
        {
            foreach (Component foreign in body.GetComponentsInChildren<Component>(true))
            {
                // A component destroyed earlier in the same pass compares equal to null, hence the
                // !foreign check.
                if (!foreign || foreign is Transform || foreign is Renderer
                    || foreign is MeshFilter || foreign is Animator || foreign is LODGroup) { continue; }
                Object.DestroyImmediate(foreign);
            }
        }

        Animator animator = body.GetComponentInChildren<Animator>(true);
        if (animator != null)
        {
            // The components that could receive animation events are stripped, so events are not
            // fired. AlwaysAnimate keeps him moving when off screen. Root motion is off so the
            // clips cannot walk him off his spot.
            animator.fireEvents = false;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // Multiplied rather than set, so the greydwarf's own proportions are kept: a scale of 1
        // becomes 1.3.
        body.transform.localScale *= CaptainSize;

        // Only "Plane.001" takes the captain's colours, on a material of its own so the greydwarf
        // prefab keeps its own.
        foreach (Renderer worn in body.GetComponentsInChildren<Renderer>(true))
        {
            if (worn.name != "Plane.001") { continue; }
            Material paint = new Material(worn.sharedMaterial);
            Color red = new Color(1f, 0.12f, 0.06f);
            if (paint.HasProperty("_Color")) { paint.SetColor("_Color", red); }
            if (paint.HasProperty("_EmissionColor")) { paint.SetColor("_EmissionColor", red * 3f); }
            if (paint.HasProperty("_TintColor")) { paint.SetColor("_TintColor", red); }
            worn.sharedMaterial = paint;
        }

        // The greydwarf's own skin "Cube" is what the hat follows.
        SkinnedMeshRenderer skin = null;
        // If several renderers are named "Cube", the last one found is used. If none is, the skin
        // stays null and HatFit falls back to its fixed point.
        foreach (SkinnedMeshRenderer candidate in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (candidate.name == "Cube") { skin = candidate; }
        }

        GameObject hat = Modules.Model("hat", ItemMaterial(), LayerMask.NameToLayer("piece"), 1f);
        if (hat != null)
        {
            hat.transform.SetParent(parent, false);
            HatFit fit = hat.AddComponent<HatFit>();
            fit.Skin = skin;
            // Body is the Captain object, not the copied Visual, so the fallback point and the
            // seat follow his own frame.
            fit.Body = parent;
        }
    }

    // The material of the first of these items that has a mesh.
    private static Material ItemMaterial()
    {
        // Returns null when none of the three has a mesh renderer. It is looked up again for every
        // prop.
        foreach (string item in new[] { "LinenThread", "Wood", "Coal" })
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            MeshRenderer renderer = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            if (renderer != null) { return renderer.sharedMaterial; }
        }
        return null;
    }

    private static GameObject Prop(Transform parent, string asset, Vector3 position, float yaw, float scale, float glow = 1f)
    {
        GameObject prop = Modules.Model(asset, ItemMaterial(), LayerMask.NameToLayer("piece"), glow);
        if (prop == null) { return null; }

        prop.name = asset;
        prop.transform.SetParent(parent, false);
        prop.transform.localPosition = position;
        prop.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        prop.transform.localScale = Vector3.one * scale;
        return prop;
    }

    // A copy of a game prefab as scenery: no colliders, particles or lights.
    private static void Miniature(string prefab, Transform parent, Vector3 position, float yaw, float scale)
    {
        GameObject copy = Assets.Decor.Copy(prefab, parent, position, yaw, scale);
        if (copy == null) { return; }

        // Colliders go so the miniatures block nothing on the table. Particle systems go with
        // their whole objects.
        foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) { Object.DestroyImmediate(collider); }
        foreach (ParticleSystem particles in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particles != null) { Object.DestroyImmediate(particles.gameObject); }
        }
        foreach (Light light in copy.GetComponentsInChildren<Light>(true)) { Object.DestroyImmediate(light); }
    }

    /// <summary>Cost of the table, in wood and in coins, from the configuration.</summary>
    public static int WoodCost => Mathf.Max(0, Plugin.TableWood.Value);
    public static int CoinCost => Mathf.Max(0, Plugin.TableCoins.Value);

    private static Piece.Requirement Requirement(string item, int amount)
    {
        return new Piece.Requirement
        {
            m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(),
            m_amount = amount,
            m_recover = true,
        };
    }

    /// <summary>
    /// (0.94, -0.342, 0) is cos 20° and -sin 20°: pointing 20° below the horizontal along +X, with
    /// its up toward +Z.
    /// </summary>
    private static readonly Quaternion RegulatorLean = Quaternion.LookRotation(new Vector3(0.94f, -0.342f, 0f), Vector3.forward);

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class SceneAwake
    {
        /// <summary>
        /// Low priority: runs after the normal-priority postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance) { Register(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDbAwake
    {
        [HarmonyPriority(Priority.Low)]
        private static void Postfix()
        {
            // Covers the order where the scene woke before the object database.
            if (ZNetScene.instance != null) { Register(ZNetScene.instance); }
        }
    }
}
