/*
 * Defines the buyable ship modules and turns each one into a game item. Build clones the first
 * template item it finds in ObjectDB under a hidden holder that survives scene loads. It gives the
 * clone the module's name, description and item settings. New art then comes from embedded icon
 * and mesh files, or from a tinted copy of the template's own looks. AddTo runs this from the
 * ObjectDB and ZNetScene patches and registers the result, and the scene patch also adds each
 * prefab to the network scene. Other code checks a ship's storage by item name through Has,
 * Stretch and Catch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Hafvisir
{
    /// <summary>
    /// One buyable module. Object is null until Build has made its prefab, and the shop calls Price
    /// each time it opens.
    /// </summary>
    internal sealed class Module
    {
        public string Prefab;
        public string Name;
        public string Description;
        /// <summary>
        /// Item names tried in order; the first one found in ObjectDB is cloned.
        /// </summary>
        public string[] Templates;
        public Func<int> Price;
        public GameObject Object;
        /// <summary>
        /// Colour used to repaint the template's icon or model when no embedded art replaces it.
        /// </summary>
        public Color Tint;
        public string IconAsset;   // a Recolor.Possible item given fresh art
        public string MeshAsset;   // a Recolor.Possible item given a new shape
    }

    // Items that modify the ship they are loaded onto: each one counts for as
    // long as it stays in the ship's storage, and a ship can hold any of them
    internal static class Modules
    {
        /// <summary>
        /// Storage checks count items by these display names, which Build writes into each item's
        /// shared name.
        /// </summary>
        public const string AntennaPrefab = "HafvisirAntenna";
        public const string AntennaName = "Sonar Antenna";
        public const string RegulatorPrefab = "HafvisirRegulator";
        public const string RegulatorName = "Fuel Regulator";
        public const string NetsPrefab = "HafvisirNets";
        public const string NetsName = "Fishing Nets";

        /// <summary>
        /// The captain's shop lists the modules in this order.
        /// </summary>
        public static readonly List<Module> All = new List<Module>
        {
            new Module
            {
                Prefab = "HafvisirBeacon",
                Name = "Hafvisir Beacon",
                Templates = new[] { "Thunderstone", "SurtlingCore" },
                Tint = new Color(0.25f, 1.0f, 0.8f),
                IconAsset = "icon_beacon",
                MeshAsset = "beacon",
                Price = () => Plugin.BeaconPrice.Value,
                Description = "Mossbeard's own make. Stow it in a ship's storage and that ship can be sent to sea with no one aboard from a Captain's Table. A ship with no crew is an insult to Aegir, the old sea jotunn. Now and then he stops one dead and keeps its fuel.",
            },
            new Module
            {
                Prefab = AntennaPrefab,
                Name = AntennaName,
                Templates = new[] { "MechanicalSpring", "DvergrNeedle", "Thunderstone" },
                Tint = new Color(1.0f, 0.72f, 0.15f),
                IconAsset = "icon_antenna",
                MeshAsset = "antenna",
                Price = () => Plugin.AntennaPrice.Value,
                Description = "A brass aerial that sounds out the coast. While it sits in a ship's storage, everyone aboard uncovers the map much farther around the ship.",
            },
            new Module
            {
                Prefab = RegulatorPrefab,
                Name = RegulatorName,
                Templates = new[] { "BlackCore", "SurtlingCore", "Thunderstone" },
                Tint = new Color(1.0f, 0.3f, 0.2f),
                IconAsset = "icon_regulator",
                MeshAsset = "regulator",
                Price = () => Plugin.RegulatorPrice.Value,
                Description = "A valve that feeds the firebox evenly. While it sits in a ship's storage, Hafvisir burns a quarter less fuel on every trip, with a crew or without.",
            },
            new Module
            {
                Prefab = NetsPrefab,
                Name = NetsName,
                Templates = new[] { "LinenThread", "FishingRod", "Chain" },
                Tint = new Color(0.85f, 0.6f, 0.3f),
                IconAsset = "icon_nets",
                MeshAsset = "nets",
                Price = () => Plugin.NetsPrice.Value,
                Description = "Nets trailed behind a ship. While they sit in its storage, a ship sailing under Hafvisir lands a fish every so often. The catch depends on the waters it crosses, and each fish uses up the bait it takes on a rod, which must be in the storage too.",
            },
        };

        /// <summary>
        /// Inactive parent of every built prefab, kept across scene loads, so the clones sit
        /// inactive in the hierarchy.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Speckle textures, cached by colour.
        /// </summary>
        private static readonly Dictionary<Color, Texture2D> Paints = new Dictionary<Color, Texture2D>();
        /// <summary>
        /// Brightness factors picked at random for each pixel. 0.86 is listed twice, so it comes up
        /// twice as often.
        /// </summary>
        private static readonly float[] Shades = { 0.55f, 0.68f, 0.78f, 0.86f, 0.86f, 0.93f, 1f };

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbAwake
        {
            /// <summary>
            /// ObjectDB can be built by Awake or filled by copying another database, so both paths
            /// get the modules.
            /// </summary>
            private static void Postfix(ObjectDB __instance) => AddTo(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDbCopy
        {
            private static void Postfix(ObjectDB __instance) => AddTo(__instance);
        }

        // A server-side module never sees ObjectDB.Awake
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneAwake
        {
            /// <summary>
            /// After adding the items, registers each prefab in the scene's prefab list and
            /// name-hash table unless its hash is already there. Repeated scene loads therefore add
            /// it only once, and networked copies can be found by name hash.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                if (ObjectDB.instance != null) AddTo(ObjectDB.instance);
                foreach (Module module in All)
                {
                    if (module.Object == null) continue;
                    int hash = module.Object.name.GetStableHashCode();
                    if (!__instance.m_namedPrefabs.ContainsKey(hash))
                    {
                        __instance.m_prefabs.Add(module.Object);
                        __instance.m_namedPrefabs.Add(hash, module.Object);
                    }
                }
            }
        }

        // How much farther the fuel goes on a ship carrying the regulator.
        public static float Stretch(bool regulated)
            => regulated ? 1f / (1f - Mathf.Clamp(Plugin.RegulatorSaving.Value, 0f, 0.9f)) : 1f;

        /// <summary>
        /// False for a null hold; otherwise true when at least one item with that display name is
        /// stored.
        /// </summary>
        public static bool Has(Inventory hold, string module)
            => hold != null && hold.CountItems(module) > 0;

        // The fish a ship's nets can land in each biome's waters
        private static string[] Waters(Heightmap.Biome biome)
        {
            // Any biome not listed here, such as Ocean, falls to the default pair.
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new[] { "Fish1", "Fish2" };
                case Heightmap.Biome.BlackForest: return new[] { "Fish5", "Fish2" };
                case Heightmap.Biome.Swamp: return new[] { "Fish6" };
                case Heightmap.Biome.Mountain: return new[] { "Fish2" };
                case Heightmap.Biome.Plains: return new[] { "Fish7" };
                case Heightmap.Biome.Mistlands: return new[] { "Fish9", "Fish12" };
                case Heightmap.Biome.DeepNorth: return new[] { "Fish10" };
                case Heightmap.Biome.AshLands: return new[] { "Fish11" };
                default: return new[] { "Fish3", "Fish8" };
            }
        }

        // Lands one fish into the hold, spending its bait when bait is
        // required; lacking tells that only the bait was missing.
        public static GameObject Catch(Inventory hold, Heightmap.Biome biome, System.Random chance, out bool lacking)
        {
            lacking = false;
            if (hold == null || ObjectDB.instance == null) return null;
            string[] fish = Waters(biome);
            // With two or more kinds, one draw in three starts at the second kind, and the rest
            // follow in order, wrapping round. Meadows with a draw of 0 tries Fish2, then Fish1.
            int first = fish.Length > 1 && chance.Next(3) == 0 ? 1 : 0;
            // Bait spent per fish, at least 1 even if the option is set lower.
            int bait = Mathf.Max(1, Plugin.BaitPerFish.Value);
            for (int i = 0; i < fish.Length; i++)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(fish[(first + i) % fish.Length]);
                if (prefab == null) continue;
                string used = null;
                // Bait is needed only when the option is on and the fish's prefab lists bait
                // settings; a kind with none is landed for free.
                if (Plugin.NetsNeedBait.Value)
                {
                    Fish kind = prefab.GetComponent<Fish>();
                    if (kind != null && kind.m_baits != null && kind.m_baits.Count > 0)
                    {
                        foreach (Fish.BaitSetting setting in kind.m_baits)
                        {
                            string name = setting.m_bait != null ? setting.m_bait.m_itemData.m_shared.m_name : null;
                            // The first listed bait that is stored in at least the needed count is
                            // the one chosen.
                            if (name != null && hold.CountItems(name) >= bait) { used = name; break; }
                        }
                        // Missing bait moves on to the next kind. lacking stays true unless a
                        // later kind is landed or the hold is full; a later kind whose prefab is
                        // missing leaves it set.
                        if (used == null) { lacking = true; continue; }
                    }
                }
                // A full hold ends the attempt with nothing landed and lacking false. Bait is
                // taken only after the fish has been added.
                if (!hold.AddItem(prefab, 1)) { lacking = false; return null; }
                if (used != null) hold.RemoveItem(used, bait);
                lacking = false;
                return prefab;
            }
            return null;
        }

        private static GameObject Build(ObjectDB db, Module module)
        {
            // The cached prefab is returned once it is built, so every ObjectDB gets the same
            // object.
            if (module.Object != null) return module.Object;
            GameObject template = null;
            foreach (string name in module.Templates)
            {
                // Templates are looked up by prefab name in this database's item list.
                template = db.m_items.Find(item => item != null && item.name == name);
                if (template != null) break;
            }
            if (template == null) return null;
            if (_holder == null)
            {
                _holder = new GameObject("HafvisirPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject prefab = UnityEngine.Object.Instantiate(template, _holder.transform);
            prefab.name = module.Prefab;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // The item data and its shared data each get a fresh copy before any edits.
            // MemberwiseClone is protected on object, so it is reached by reflection. Its new
            // object takes the settings below, and whatever the template's item data points to is
            // left unchanged.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = module.Name;
            shared.m_description = module.Description;
            shared.m_maxStackSize = 1;
            shared.m_weight = 4f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxQuality = 1;
            shared.m_useDurability = false;
            // Embedded icon art is used only when Recolor.Possible holds. Otherwise the template's
            // first icon is tinted, and a template without icons keeps what it had.
            Texture2D icon = module.IconAsset != null && Recolor.Possible ? UIKit.Embedded(module.IconAsset) : null;
            if (icon != null)
            {
                icon.filterMode = FilterMode.Bilinear;
                shared.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f) };
            }
            else if (shared.m_icons != null && shared.m_icons.Length != 0)
            {
                shared.m_icons = new[] { Recolor.Icon(shared.m_icons[0], module.Tint) };
            }
            // Recolor.Model is the fallback when there is no mesh asset or Remodel could not build
            // one.
            if (module.MeshAsset == null || !Remodel(prefab, module.MeshAsset))
                Recolor.Model(prefab, module.Tint);
            // Dropped copies spawn from this clone.
            drop.m_itemData.m_dropPrefab = prefab;
            module.Object = prefab;
            return prefab;
        }

        // Builds a model from an embedded mesh file: "c" starts a coloured
        // part (with an optional glow), "v" adds a vertex, "t" a triangle.
        public static GameObject Model(string asset, Material like, int layer, float glow = 1f)
        {
            // Returns null when recolouring isn't possible, there is no material to copy, or the
            // resource "Hafvisir.assets.<asset>.mesh" is absent.
            if (!Recolor.Possible || like == null) return null;
            Stream stream = typeof(Modules).Assembly.GetManifestResourceStream("Hafvisir.assets." + asset + ".mesh");
            if (stream == null) return null;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colours = new List<Color>();
            var glows = new List<float>();
            var parts = new List<List<int>>();
            int start = 0;
            using (var reader = new StreamReader(stream))
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Fields are split on single spaces, so they must be separated by exactly one.
                    string[] f = line.Split(' ');
                    if (f[0] == "c")
                    {
                        colours.Add(new Color(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv)));
                        glows.Add(f.Length > 4 ? float.Parse(f[4], inv) : 0f);
                        parts.Add(new List<int>());
                        // Triangle indices in a part count from the first vertex after its c line.
                        // For a part starting after 12 vertices, t 0 1 2 maps to 12 13 14.
                        start = vertices.Count;
                    }
                    else if (f[0] == "v")
                    {
                        vertices.Add(new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv)));
                        normals.Add(new Vector3(float.Parse(f[4], inv), float.Parse(f[5], inv), float.Parse(f[6], inv)));
                        // Texture coordinates are read only when a line has nine fields; shorter
                        // lines get zero.
                        uvs.Add(f.Length > 8 ? new Vector2(float.Parse(f[7], inv), float.Parse(f[8], inv)) : Vector2.zero);
                    }
                    else if (f[0] == "t")
                    {
                        // Triangles always join the most recently started part.
                        List<int> part = parts[parts.Count - 1];
                        part.Add(start + int.Parse(f[1]));
                        part.Add(start + int.Parse(f[2]));
                        part.Add(start + int.Parse(f[3]));
                    }
                }
            }
            var mesh = new Mesh { name = "Hafvisir_" + asset };
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit.
            if (vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // One submesh per part, matched by index to one material below.
            mesh.subMeshCount = parts.Count;
            for (int i = 0; i < parts.Count; i++) mesh.SetTriangles(parts[i], i);
            mesh.RecalculateBounds();
            var materials = new Material[colours.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = new Material(like);
                // Glowing parts get a plain white texture, the part colour as _Color, and emission
                // of that colour times the glow, capped at 3, times the caller's glow factor.
                // Other parts get the speckle texture under a white _Color. With a glow of 5 and a
                // factor of 1, the colour is emitted at strength 3.
                materials[i].mainTexture = glows[i] > 0f ? Texture2D.whiteTexture : Paint(colours[i]);
                // The template material's normal and metallic maps are cleared so they don't show
                // through the new colours.
                if (materials[i].HasProperty("_BumpMap")) materials[i].SetTexture("_BumpMap", null);
                if (materials[i].HasProperty("_MetallicGlossMap")) materials[i].SetTexture("_MetallicGlossMap", null);
                if (materials[i].HasProperty("_Color")) materials[i].SetColor("_Color", glows[i] > 0f ? colours[i] : Color.white);
                // _Cull set to 0 turns back-face culling off, so both sides of each triangle are
                // drawn.
                if (materials[i].HasProperty("_Cull")) materials[i].SetFloat("_Cull", 0f);
                if (glows[i] > 0f && materials[i].HasProperty("_EmissionColor"))
                {
                    materials[i].EnableKeyword("_EMISSION");
                    materials[i].SetColor("_EmissionColor", colours[i] * (Mathf.Min(glows[i], 3f) * glow));
                }
            }
            var model = new GameObject("HafvisirModel") { layer = layer };
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return model;
        }

        // A small speckled texture in the given colour, made once per colour
        private static Texture2D Paint(Color colour)
        {
            // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
            if (Paints.TryGetValue(colour, out Texture2D cached) && cached != null) return cached;
            // Seeded from the colour's hash, so the same colour gets the same speckle pattern.
            var random = new System.Random(colour.GetHashCode());
            var pixels = new Color32[256];
            for (int i = 0; i < pixels.Length; i++)
            {
                float shade = Shades[random.Next(Shades.Length)];
                // A tilt of up to 0.04 either way moves red and blue in opposite directions,
                // giving each pixel a slight warm or cool cast.
                float tilt = (float)(random.NextDouble() - 0.5) * 0.08f;
                pixels[i] = new Color(Mathf.Clamp01(colour.r * shade + tilt), Mathf.Clamp01(colour.g * shade), Mathf.Clamp01(colour.b * shade - tilt), 1f);
            }
            // 16 by 16 pixels with point filtering and repeat wrap, so the speckles stay sharp and
            // tile.
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false);
            Paints[colour] = texture;
            return texture;
        }

        // Hides the template's own looks and mounts the embedded model instead
        private static bool Remodel(GameObject prefab, string asset)
        {
            // The new model copies the material and layer of the template's first mesh renderer,
            // inactive ones included.
            MeshRenderer look = prefab.GetComponentInChildren<MeshRenderer>(true);
            GameObject model = Model(asset, look != null ? look.sharedMaterial : null, look != null ? look.gameObject.layer : 0);
            if (model == null) return false;
            // These are turned off after the model is built but before it is parented, so the new
            // model's renderer is not among them.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (Light light in prefab.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
            }
            // The clone is set active itself; it stays inactive in the hierarchy while it sits
            // under the holder.
            if (!prefab.activeSelf) prefab.SetActive(true);
            model.transform.SetParent(prefab.transform, false);
            model.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            return true;
        }

        private static void AddTo(ObjectDB db)
        {
            // A missing or empty item list is skipped, so a database not yet filled gets nothing
            // until a later call.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            bool added = false;
            foreach (Module module in All)
            {
                GameObject prefab = Build(db, module);
                // A prefab already in this database is not added again.
                if (prefab == null || db.m_items.Contains(prefab)) continue;
                db.m_items.Add(prefab);
                added = true;
            }
            // Registers are rebuilt once, and only when something was added, so item lookups by
            // name find the modules.
            if (added) db.UpdateRegisters();
        }
    }
}
