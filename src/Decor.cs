using UnityEngine;

namespace Hafvisir.Assets;

/// Copies of the game's own prefabs used as scenery.
internal static class Decor
{
    /// A copy of the scene's prefab of that name under parent, at that local position, yaw and
    /// scale, with its network identity and every game behaviour removed, so it takes no part in
    /// the game; null when the scene has no such prefab.
    public static GameObject Copy(string prefab, Transform parent, Vector3 position, float yaw, float scale)
    {
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (source == null) return null;

        // The flag keeps the copy's ZNetView from creating a record for it; the old value is put
        // back even when Instantiate throws.
        bool wasForced = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        GameObject copy;
        try { copy = Object.Instantiate(source, parent); }
        finally { ZNetView.m_forceDisableInit = wasForced; }
        copy.name = prefab;

        // Behaviours first (the Ship and the rest lean on the ZNetView and the Rigidbody), then
        // the ZNetView, then the bodies, so nothing is removed while another still needs it.
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            if (!(behaviour is ZNetView)) Object.DestroyImmediate(behaviour);
        foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(view);
        foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(body);

        copy.transform.localPosition = position;
        copy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        copy.transform.localScale = Vector3.one * scale;
        return copy;
    }
}
