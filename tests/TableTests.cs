/*
 * Exercises the Captain's Table, its shop and the four ship modules in two ways. Full host runs
 * start from a settings file that Settings writes, and their log output is searched with Count,
 * Storage and Coal. In-process tests call Shop.Open and Modules.Catch directly: Bind first points
 * the plug-in's static settings at a fresh temporary file, and Waters builds an ObjectDB of bait
 * and fish. Those statics are shared, so each in-process test calls Bind again to reset anything
 * an earlier test changed.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Hafvisir.Tests;

// The plug-in's statics and the stand-ins' scene are shared by every in-process test, so these run alone.
[CollectionDefinition("TableTests in-process", DisableParallelization = true)]
public class TableTestsInProcess { }

/// The Captain's Table, his shop and the four ship modules.
[Collection("TableTests in-process")]
public class TableTests
{
    /// <summary>
    /// Writes the settings text to the host's config path, creating its folder, so the run starts
    /// from these values instead of the defaults.
    /// </summary>
    private static HostRun Settings(string settings)
    {
        var host = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(host.Config)!);
        File.WriteAllText(host.Config, settings);
        return host;
    }

    /// <summary>
    /// Counts literal occurrences. Regex.Escape keeps characters such as '[' or '(' in the part
    /// from being read as pattern syntax.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    /// The last `look` line of the ship's storage.
    private static string Storage(string output) => output.Split('\n').Last(l => l.StartsWith("Ship VikingShip"));

    /// <summary>
    /// Reads the number after "Coal x", e.g. "Coal x42" gives 42; the line must list coal for the
    /// parse to succeed.
    /// </summary>
    private static int Coal(string storageLine) => int.Parse(Regex.Match(storageLine, @"Coal x(\d+)").Groups[1].Value);

    [Fact]
    public void TableIsBuiltForItsConfiguredCostsAndRefusedShort()
    {
        // Costs are 7 wood and 13 coins, against 6 wood and 12 coins given. The first build fails
        // on wood and the second, after one more wood, fails on coins. The third, after 3 more
        // coins, succeeds and leaves 15 - 13 = 2 coins.
        var host = Settings("[Fleet]\nTable wood cost = 7\nTable coin cost = 13\n");
        string output = host.Run("goto 700 0; build nothing 0 0; give Wood 6; give Coins 12; build Captain's Table 690 0; "
            + "give Wood 1; build Captain's_Table 690 0; look; give Coins 3; build Captain's Table 690 0; look");
        Assert.Contains("its pieces: Cartography Table, Captain's Table", output);
        Assert.Contains("[Center] Missing requirements: 7 Wood", output);
        Assert.Contains("[Center] Missing requirements: 13 Coins", output);
        // Refused twice with nothing taken, then built for exactly its costs.
        Assert.Contains("Inventory: Wood x7, Coins x12;", output);
        // Exactly one build line proves the two refused attempts placed nothing.
        Assert.Equal(1, Count(output, "Built Captain's Table at (690, 0)"));
        Assert.Contains("Inventory: Coins x2;", output);
    }

    [Fact]
    public void CaptainTalksAndSellsAModule()
    {
        // Only the antenna price is overridden, to 321; the Button lines check that the other
        // three wares keep their own prices.
        var host = Settings("[Modules]\nSonar Antenna price = 321\n");
        string output = host.Run("goto 700 0; give Wood 20; give Coins 700; build Captain's Table 690 0; wait 1; "
            + "goto 690 -4; wait 3; use Captain Mossbeard; screen; wait 3; buy Sonar Antenna; look; use Captain Mossbeard; "
            + "buy Fuel Regulator; look; key Escape; wait 3; goto 700 10; wait 3; use Captain's Table; screen");
        string[] lines = output.Split('\n');
        // Indices of the echoed commands bound the sounds. The alert must play between walking up
        // and talking, and the idle sound only after walking away.
        int near = System.Array.FindIndex(lines, l => l == "> goto 690 -4");
        int talk = System.Array.FindIndex(lines, l => l == "> use Captain Mossbeard");
        Assert.Contains(lines.Skip(near).Take(talk - near), l => l == "[Sound] sfx_greydwarf_alerted");
        Assert.Contains("[Chat] Captain Mossbeard: Hrrk. Ye want a ship that sails herself?", output);
        Assert.Contains("[Chat] Captain Mossbeard: Mind this. A ship with no crew angers Aegir", output);
        foreach (string ware in new[] { "Hafvisir Beacon 500", "Sonar Antenna 321", "Fuel Regulator 900", "Fishing Nets 600" })
            Assert.Contains("Button: " + ware, output);
        Assert.Contains("[TopLeft] Bought Sonar Antenna", output);
        // The bought antenna is in the player's inventory, shown with its description.
        Assert.Contains("Inventory: Coins x329, Sonar Antenna x1 (A brass aerial that sounds out the coast.", output);
        // Too few coins for the regulator: nothing changes.
        Assert.Contains("[Center] Not enough coins", output);
        // Two identical inventory lines, from the looks before and after the refused regulator
        // purchase, show that neither coins nor items changed.
        Assert.Equal(2, Count(output, "Inventory: Coins x329, Sonar Antenna x1 ("));
        Assert.DoesNotContain("Fuel Regulator x1", output);
        int away = System.Array.FindIndex(lines, l => l == "> goto 700 10");
        Assert.Contains(lines.Skip(away), l => l == "[Sound] sfx_greydwarf_idle");
        // Using the table itself, not the captain, brings up the fleet screen.
        Assert.Contains("Text: Your Fleet", output);
    }

    [Fact]
    public void AntennaWidensTheMapWhileInTheStorage()
    {
        var host = Settings("[Modules]\nSonar Antenna map radius = 250\n");
        string output = host.Run("wait 2; look; stow Sonar Antenna 1; wait 2; look; use Longship; click Take all; wait 2; look; "
            + "key Escape; stow Sonar Antenna 1; wait 2; look; goto 0 60; wait 2; look");
        // Each look prints one radius in script order. It is 100 before stowing, 250 with the
        // antenna stowed, and 100 after Take all empties the storage. It is 250 again once
        // restowed, and 100 after the player has moved to (0, 60).
        string[] radii = Regex.Matches(output, @"map explore radius (\d+)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "100", "250", "100", "250", "100" }, radii);
    }

    [Fact]
    public void RegulatorLowersTheFuelNeededAndBurnsEachItemLonger()
    {
        // A saving of 0.5 is expected to halve both the coal a charted route is shown to need and
        // the rate at which coal burns.
        var host = Settings("[Modules]\nFuel Regulator saving = 0.5\n");
        string output = host.Run("until Sea chart 300; key N; click Map 0 220; wait 3; screen; key N; stow Fuel Regulator 1; key N; wait 1; screen; "
            + "key N; use Longship; click Take all; key Escape; helm; stow Coal 50; key H; wait 40; look; stow Fuel Regulator 1; wait 40; look");
        // Each screen shows "Coal" followed by the amount needed: first without the regulator,
        // then with it stowed.
        int[] needed = Regex.Matches(output, @"Text: Coal\nText: (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        Assert.Equal(2, needed.Length);
        // Halving rounds up, e.g. 15 needed becomes (15 + 1) / 2 = 8.
        Assert.Equal((needed[0] + 1) / 2, needed[1]);
        string[] looks = output.Split('\n').Where(l => l.StartsWith("Ship VikingShip")).ToArray();
        // plain is what burned from the 50 stowed in the first 40 s. regulated is what burned in
        // the next 40 s after the regulator went in.
        int plain = 50 - Coal(looks[0]), regulated = Coal(looks[0]) - Coal(looks[1]);
        // 40 s at 5 s an item, then at 10 s an item.
        Assert.InRange(plain, 7, 9);
        Assert.InRange(regulated, 3, 5);
    }

    [Fact]
    public void NetsLandAFishEveryStretchWhileBaitLasts()
    {
        // One fish is due for every 100 metres sailed.
        var host = Settings("[Modules]\nFishing Nets metres per fish = 100\n");
        string output = host.Run("until Sea chart 300; key N; click Map 0 220; wait 3; key N; helm; stow Coal 50; stow Fishing Nets 1; "
            + "stow Heavy Fishing Bait 2; stow Fishing Bait 3; key H; wait 60; look");
        // About 390 m of open sea: two fish on the two heavy baits, then none.
        Assert.Equal(2, Regex.Matches(output, @"\[TopLeft\] Nets: (Tuna|Coral Cod)").Count);
        // Once the heavy bait is gone, the three plain baits do not suit these waters, so the nets
        // report the lack and catch nothing.
        Assert.Contains("[TopLeft] Nets: no bait aboard for these waters", output);
        string storage = Storage(output);
        Assert.DoesNotContain("Heavy Fishing Bait", storage);
        Assert.Contains("Fishing Bait x3", storage);
        Assert.Contains("Fishing Nets x1", storage);
    }

    [Fact]
    public void HatCommandTurnsTheFittingKeysOnAndOff()
    {
        var host = new HostRun();
        // The first UpArrow comes before fitting is on and the last after it is off. Neither may
        // move the hat, which the count of two Hat lines below proves.
        string output = host.Run("key UpArrow; console hafvisir_hat; key UpArrow; key Equals; console hafvisir_hat; key UpArrow; wait 1");
        Assert.Contains("[Console] Hat fitting ON.", output);
        Assert.Contains("[Console] Hat fitting OFF. The fit is saved in the config.", output);
        // Two keys while on, each one frame (0.05 s at 0.15 a second; size twice that).
        Assert.Equal(2, Count(output, "[Center] Hat: size"));
        // The display rounds to two places: a size of 1.165 shows as 1.17 and a height of -0.0425
        // as -0.04. The file keeps the unrounded values.
        Assert.Contains("[Center] Hat: size 1.17  height -0.04", output);
        string settings = File.ReadAllText(host.Config);
        Assert.Contains("Hat height = -0.0425", settings);
        Assert.Contains("Hat size = 1.165", settings);
    }

    // In-process: the rules, with the plug-in's settings bound to a file of the test's own.
    private static ConfigFile Bind()
    {
        // A new temporary folder on every call, so each test gets an empty settings file and the
        // defaults bound below.
        var config = new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory("hafvisir").FullName, "test.cfg"), true);
        // Reassigning these statics resets values an earlier test changed, such as BaitPerFish or
        // NetsNeedBait.
        Plugin.BeaconPrice = config.Bind("Modules", "Beacon price", 500, "");
        Plugin.AntennaPrice = config.Bind("Modules", "Sonar Antenna price", 750, "");
        Plugin.RegulatorPrice = config.Bind("Modules", "Fuel Regulator price", 900, "");
        Plugin.NetsPrice = config.Bind("Modules", "Fishing Nets price", 600, "");
        Plugin.NetsNeedBait = config.Bind("Modules", "Fishing Nets need bait", true, "");
        Plugin.BaitPerFish = config.Bind("Modules", "Fishing Nets bait per fish", 1, "");
        return config;
    }

    private static GameObject Item(string name, int stack)
    {
        var go = new GameObject(name, typeof(ItemDrop));
        go.SetActive(false);
        // The item name becomes "$item_" plus the lower-cased name, e.g. "FishingBait" gives
        // "$item_fishingbait", which CountItems looks up later.
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        go.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = stack;
        return go;
    }

    [Fact]
    public void ShopReadsThePricesEachTimeItOpens()
    {
        Bind();
        // ??= keeps a module object an earlier test already set and creates one only where none
        // exists.
        foreach (Module module in Modules.All) module.Object ??= Item(module.Prefab, 1);
        new GameObject("Store").AddComponent<StoreGui>();
        Keeper keeper = new GameObject("Captain").AddComponent<Keeper>();
        // The offered wares are read back from StoreGui.instance's trader after each open.
        Shop.Open(keeper);
        Assert.Equal(new[] { 500, 750, 900, 600 }, StoreGui.instance.m_trader.m_items.Select(i => i.m_price));
        // Changed after the first open, so the second open must read the new values rather than
        // reuse prices fixed earlier.
        Plugin.AntennaPrice.Value = 123;
        Plugin.NetsPrice.Value = 45;
        Shop.Open(keeper);
        Assert.Equal(new[] { 500, 123, 900, 45 }, StoreGui.instance.m_trader.m_items.Select(i => i.m_price));
    }

    /// The fish of the test world, with Fish8 on plain bait and Fish12 on none, so each branch can be reached.
    private static void Waters()
    {
        // Plain and heavy bait stack to 50; Fish3 is the only fish that takes heavy bait.
        GameObject plain = Item("FishingBait", 50), heavy = Item("FishingBaitOcean", 50);
        var db = new GameObject("ObjectDB");
        db.SetActive(false);
        ObjectDB objects = db.AddComponent<ObjectDB>();
        objects.m_items.AddRange(new[] { plain, heavy });
        for (int i = 1; i <= 12; i++)
        {
            GameObject fish = Item("Fish" + i, 20);
            if (i != 12) fish.AddComponent<Fish>().m_baits.Add(new Fish.BaitSetting { m_bait = (i == 3 ? heavy : plain).GetComponent<ItemDrop>() });
            objects.m_items.Add(fish);
        }
        // Activated only after all fourteen items (two baits, twelve fish) are in its list.
        db.SetActive(true);
    }

    private static Inventory Hold(int plain, int heavy, int width = 4)
    {
        // One row of width slots, four by default. A width of 1 leaves room for just one stack,
        // which the full-hold case relies on.
        var hold = new Inventory("hold", null, width, 1);
        if (plain > 0) hold.AddItem(ObjectDB.instance.GetItemPrefab("FishingBait"), plain);
        if (heavy > 0) hold.AddItem(ObjectDB.instance.GetItemPrefab("FishingBaitOcean"), heavy);
        return hold;
    }

    [Fact]
    public void NetsCatchTheFishOfEachBiomesWaters()
    {
        Bind();
        Waters();
        var expected = new (Heightmap.Biome, string[])[]
        {
            (Heightmap.Biome.Meadows, new[] { "Fish1", "Fish2" }), (Heightmap.Biome.BlackForest, new[] { "Fish2", "Fish5" }),
            (Heightmap.Biome.Swamp, new[] { "Fish6" }), (Heightmap.Biome.Mountain, new[] { "Fish2" }), (Heightmap.Biome.Plains, new[] { "Fish7" }),
            (Heightmap.Biome.Mistlands, new[] { "Fish12", "Fish9" }), (Heightmap.Biome.DeepNorth, new[] { "Fish10" }),
            (Heightmap.Biome.AshLands, new[] { "Fish11" }), (Heightmap.Biome.Ocean, new[] { "Fish3", "Fish8" }),
        };
        // Seed 7 with 30 draws per biome, each from a fresh hold of 9 plain and 9 heavy bait, so
        // bait never runs out. The sorted distinct names must equal the listed fish exactly: every
        // one reachable and no other caught.
        foreach ((Heightmap.Biome biome, string[] fish) in expected)
        {
            var chance = new System.Random(7);
            var caught = Enumerable.Range(0, 30).Select(n => Modules.Catch(Hold(9, 9), biome, chance, out _).name).Distinct().OrderBy(n => n);
            Assert.Equal(fish.OrderBy(n => n), caught);
        }
    }

    [Fact]
    public void NetsSpendBaitOnlyOnAFishThatFitsTheHold()
    {
        Bind();
        Waters();
        // A fixed seed makes the draws, and so the test, repeat.
        var chance = new System.Random(3);
        bool lacking;

        // No bait for either ocean fish: none, told so, nothing taken.
        Inventory empty = Hold(0, 0);
        Assert.Null(Modules.Catch(empty, Heightmap.Biome.Ocean, chance, out lacking));
        Assert.True(lacking);
        Assert.Empty(empty.GetAllItems());

        // Bait for one of them: that one, every time, for one bait each.
        Inventory plainOnly = Hold(5, 0);
        for (int i = 0; i < 5; i++)
        {
            // Ocean offers Fish3 on heavy bait and Fish8 on plain; with only plain aboard it is
            // always Fish8.
            Assert.Equal("Fish8", Modules.Catch(plainOnly, Heightmap.Biome.Ocean, chance, out lacking).name);
            Assert.False(lacking);
        }
        // Five catches spent all five baits, one each, and each fish went into the hold.
        Assert.Equal(0, plainOnly.CountItems("$item_fishingbait"));
        Assert.Equal(5, plainOnly.CountItems("$item_fish8"));

        // A fish that takes no bait lands free where the other lacks it.
        Assert.Equal("Fish12", Modules.Catch(Hold(0, 0), Heightmap.Biome.Mistlands, chance, out lacking).name);
        Assert.False(lacking);

        // Two baits a fish, one aboard: none.
        Plugin.BaitPerFish.Value = 2;
        Inventory one = Hold(1, 1);
        // With two baits needed per fish, one plain and one heavy pay for neither ocean fish.
        Assert.Null(Modules.Catch(one, Heightmap.Biome.Ocean, chance, out lacking));
        Assert.True(lacking);
        // Both baits remain: 1 + 1 = 2.
        Assert.Equal(2, one.GetAllItems().Sum(i => i.m_stack));
        // Restored so the full-hold case below costs one bait, as before.
        Plugin.BaitPerFish.Value = 1;

        // A full hold ends the catch with its bait kept, and is not told as lacking bait.
        Inventory full = Hold(3, 0, 1);
        Assert.Null(Modules.Catch(full, Heightmap.Biome.Meadows, chance, out lacking));
        // Bait was aboard and the lack was room, so lacking stays false.
        Assert.False(lacking);
        Assert.Equal(3, full.CountItems("$item_fishingbait"));

        // Bait turned off: a fish with none aboard.
        Plugin.NetsNeedBait.Value = false;
        // Bait turned off: the same empty hold that caught nothing in ocean waters above now lands
        // a fish.
        Assert.NotNull(Modules.Catch(Hold(0, 0), Heightmap.Biome.Ocean, chance, out lacking));
        Assert.False(lacking);
    }
}
