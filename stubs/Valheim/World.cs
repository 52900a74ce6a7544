// Stand-in for the game's world generation and terrain (WorldGenerator, Heightmap, ZoneSystem), shaped as the host's test world.
using System.Collections.Generic;
using UnityEngine;

/// The relief and biomes of the test world, a pure function of position (safe from the plug-in's charting threads).
public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly int m_seed;

    public WorldGenerator(int seed) { m_seed = seed; }

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);
    public static void Deinitialize() => instance = null;

    public int GetSeed() => m_seed;

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (Distance(wx, wy, 800f, 0f) < 700f) return Heightmap.Biome.Meadows;
        if (Distance(wx, wy, -1200f, 0f) < 700f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Ocean;
    }

    /// The test world's relief does not depend on the biome, so every biome gives the same height.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shoreMask = false)
    {
        mask = Color.black;
        return GetHeight(wx, wy);
    }

    /// Sea floor at 10, two islands and a shoal.
    public float GetHeight(float wx, float wy)
    {
        float height = 10f;
        height = Mathf.Max(height, 90f - 0.2f * Distance(wx, wy, 800f, 0f));
        float d = Distance(wx, wy, -1200f, 0f);
        // Inside 120 m the island holds a lake 5 m deep, its floor at 25.
        height = Mathf.Max(height, d < 120f ? 25f : 30f + 0.2f * (400f - d));
        if (Distance(wx, wy, 0f, 400f) < 60f) height = Mathf.Max(height, 29f);
        return height;
    }

    private static float Distance(float x, float z, float cx, float cz) => Mathf.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
}

/// Terrain; only the parts near the local player count as loaded.
public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512,
    }

    public const float LoadedRadius = 500f;

    /// False where the terrain is not loaded: farther than 500 m from the local player.
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        Player player = Player.m_localPlayer;
        if (player == null || WorldGenerator.instance == null) return false;
        Vector3 off = worldPos - player.transform.position;
        if (off.x * off.x + off.z * off.z > LoadedRadius * LoadedRadius) return false;
        height = WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z);
        return true;
    }
}

/// Zones: the water level, ground heights and global keys.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static float WaterLevel => instance != null ? instance.m_waterLevel : 30f;
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public static class DUtils
{
    public static float SmoothStep(float p_Min, float p_Max, float p_X)
    {
        float t = Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min));
        return t * t * (3f - 2f * t);
    }

    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
