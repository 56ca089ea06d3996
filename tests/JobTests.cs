// One test a job of ../shared/jobs.md, run through the example host as a player runs it. The tests
// share the host's world, the plug-in's static Entries and its Harmony patches, so they run one at a
// time in name order, each in a world of its own; Job11 unloads and reloads the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using Jotunn.Managers;
using MadTraders;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Sorts test cases by method name using ordinal character comparison, so the two-digit numbers
/// make Job01 to Job12 run in numeric order. A name like "Job2_" would sort after "Job10_".
/// </summary>
public sealed class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
        cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>
/// xUnit finds the orderer by this type-name string and assembly name, so both must match ByName's
/// namespace and the test assembly's name, or the ordering is not applied.
/// </summary>
[TestCaseOrderer("Tests.ByName", "Tests")]
public class JobTests
{
    /// <summary>
    /// The path is relative to the working directory. The static constructor writes this file
    /// before the host starts, so the plug-in reads it on load.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/CalvaVia.MadTraders.cfg";
    /// <summary>
    /// Holds the console output of the single Host.Start call, because the load-time messages that
    /// Job01 and Job02 assert on are printed only once.
    /// </summary>
    private static readonly string StartLog;

    static JobTests()
    {
        Directory.CreateDirectory("BepInEx/config");
        // Only the Building section and one key are written here. The other keys that Job01
        // expects in the file therefore have to appear during Host.Start.
        File.WriteAllText(ConfigPath, "[Building]\nAdditional trader prefabs = Shopkeeper, fire_pit_haldor\n");
        StartLog = Capture(() => Host.Start());
    }

    /// <summary>
    /// Swaps Console.Out for a buffer while the action runs and returns everything written. The
    /// finally restores the previous writer even when the action throws, but the exception then
    /// propagates and the captured text is lost.
    /// </summary>
    private static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>
    /// Sends each line to the host in order inside one capture, so the returned text joins the
    /// output of all lines. An assertion on it cannot tell which line printed a message.
    /// </summary>
    private static string Run(params string[] lines) => Capture(() => { foreach (string line in lines) Host.Run(line); });

    private static Plugin.Entry Entry(string name) => Plugin.Entries[name];

    /// <summary>
    /// The answer depends on Host.Player and the world currently loaded, so it changes after any
    /// "world" command.
    /// </summary>
    private static bool Unlocked(string name) => Plugin.Unlocked(Host.Player, Entry(name));

    /// <summary>
    /// For example, Haldor's requirements give "Coins x100, FineWood x10", which matches the
    /// configured "Coins:100,FineWood:10".
    /// </summary>
    private static string Costs(string name) =>
        string.Join(", ", Entry(name).Piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));

    /// <summary>
    /// Looks across all Harmony-patched methods in the process and keeps those that list
    /// Plugin.Guid among their owners, formatted as "Type.Method".
    /// </summary>
    private static IEnumerable<string> PatchedByPlugin() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.DeclaringType.Name + "." + m.Name);

    /// <summary>
    /// First throws if the camp is not among the zone system's locations. Tests expect a count of 1
    /// while the plug-in is loaded, 0 after it unloads, and 0 for camps it does not hold.
    /// </summary>
    private static int LoadCount(string camp) => ZoneSystem.instance.m_locations.First(l => l.m_prefab.name == camp).m_prefab.LoadCount;

    /// <summary>
    /// These are the camps the plug-in keeps loaded. Job12 also expects the plug-in's scanned set
    /// to include all three.
    /// </summary>
    private static readonly string[] Camps = { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };

    [Fact]
    public void Job01_LoadBindsTheConfigPatchesAndRegistersTheCommand()
    {
        Assert.Contains("[Info   :Mad Traders] Mad Traders 0.1.3 loaded; discovery is per character and world.", StartLog);
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("[Building]", config);
        Assert.Contains("Trader cost = Coins:100,FineWood:10", config);
        Assert.Contains("Camp piece cost = Wood:4,Stone:2", config);
        Assert.Contains("Additional trader prefabs = Shopkeeper, fire_pit_haldor", config);
        Assert.True(Terminal.commands.ContainsKey("madtraders"));
        // Assert.Subset takes the superset first. Every listed method must therefore be patched by
        // the plug-in, and extra patches do not fail the test.
        Assert.Subset(PatchedByPlugin().ToHashSet(), new HashSet<string> { "Trader.Say", "Trader.Start", "Player.FindHoverObject",
            "PieceTable.UpdateAvailable", "Player.TryPlacePiece", "Player.HaveRequirements", "Player.OnSpawned", "ZNetScene.Shutdown",
            "ZoneSystem.Start", "Piece.Awake", "Piece.SetCreator", "SnapToGround.Snap" });
    }

    [Fact]
    public void Job02_TradersBecomePiecesAndTheOthersAreWarnedOrSkipped()
    {
        // The names are sorted so that the comparison does not depend on the registry's
        // enumeration order.
        string[] traders = Plugin.Entries.Values.Where(e => e.IsTrader).Select(e => e.Prefab.name).OrderBy(n => n).ToArray();
        // Shopkeeper comes from the extra-prefab line written in the static constructor. The
        // fire_pit_haldor entry from that same line is not a trader.
        Assert.Equal(new[] { "BogWitch", "Haldor", "Hildir", "MWL_PlainsTavern1_Vendor", "Shopkeeper" }, traders);
        Assert.Equal("Bog Witch", Entry("BogWitch").Piece.m_name);
        Assert.Equal("$npc_haldor", Entry("Haldor").Piece.m_name);
        foreach (string name in traders)
        {
            Assert.Equal(PieceManager.Instance.PieceCategories["Traders"], Entry(name).Piece.m_category);
            Assert.True(Entry(name).Piece.m_icon);
            Assert.Contains(Entry(name).Prefab, Host.Hammer.m_pieces);
        }
        Assert.Contains("Custom trader TravellingMerchant requires an adapter", StartLog);
        // An extra prefab that is not a trader is taken quietly as a camp piece; only the
        // unadapted trader gets a warning.
        Assert.DoesNotContain("fire_pit_haldor requires", StartLog);
        Assert.False(Entry("fire_pit_haldor").IsTrader);
        // The three named hearths and the six wrappers checked in Job03 add up to the nine camp
        // pieces.
        Assert.Contains("Registered 5 traders and 9 camp pieces.", StartLog);
    }

    [Fact]
    public void Job03_CampFurnishingsBecomeWrappedPieces()
    {
        Assert.Equal("Haldor's Campfire", Entry("fire_pit_haldor").Piece.m_name);
        Assert.Equal("Hildir's Firepit", Entry("fire_pit_hildir").Piece.m_name);
        Assert.Equal("Bog Witch's Hearth", Entry("BogWitch_Fire_Pit").Piece.m_name);
        Plugin.Entry[] wrappers = Plugin.Entries.Values.Where(e => e.Prefab.name.StartsWith("MadTraders_")).ToArray();
        Assert.Equal(6, wrappers.Length);
        // Six wrappers means three camps times a tent and a lamp each.
        Assert.All(wrappers, w => Assert.Matches(@"^MadTraders_(Haldor|Hildir|BogWitch)_Trader(Tent|Lamp)_[0-9a-f]{8}$", w.Prefab.name));
        Assert.All(wrappers, w => Assert.Equal(PieceManager.Instance.PieceCategories["Trader Furniture"], w.Piece.m_category));
        // The search includes inactive children, and each wrapper needs a BoxCollider that is not
        // a trigger.
        Assert.All(wrappers, w => Assert.Contains(w.Prefab.GetComponentsInChildren<Collider>(true), c => c is BoxCollider && !c.isTrigger));
        Assert.All(wrappers, w => Assert.True(w.Prefab.GetComponent<ZNetView>().m_persistent));
        GameObject tent = wrappers.First(w => w.Prefab.name.StartsWith("MadTraders_Haldor_TraderTent_")).Prefab;
        Assert.Equal("Trader's Tent", tent.GetComponent<Piece>().m_name);
        // This compares Vector3.ToString's two-decimal text rather than floats, so the check
        // depends on that format.
        Assert.Equal("(-1.00, -0.50, 2.00)", tent.transform.Cast<Transform>().First().localPosition.ToString());
        Assert.Equal("Trader's Lamp", wrappers.First(w => w.Prefab.name.Contains("_TraderLamp_")).Piece.m_name);
        Assert.DoesNotContain(Plugin.Entries.Keys, k => k.Contains("shrub") || k.Contains("chest") || k.Contains("Runestone"));
        Assert.Equal(0, LoadCount("Runestone_Ruins"));
        Assert.All(Camps, camp => Assert.Equal(1, LoadCount(camp)));
    }

    [Fact]
    public void Job04_CostsComeFromTheConfigAndFollowTheServer()
    {
        Assert.Equal("Coins x100, FineWood x10", Costs("Haldor"));
        Assert.Equal("Wood x4, Stone x2", Costs("fire_pit_haldor"));
        // The finally restores the default cost so that the later tests see Coins x100, FineWood
        // x10.
        try
        {
            // A zero amount is rejected and disables the trader pieces, while the camp pieces keep
            // their own cost and stay enabled.
            Assert.Contains("[Error  :Mad Traders] Invalid build cost: Coins:0", Run("sync Trader cost Coins:0"));
            Assert.False(Entry("Haldor").Piece.m_enabled);
            Assert.True(Entry("fire_pit_haldor").Piece.m_enabled);
            // An unknown item disables every trader, Hildir included.
            Assert.Contains("Missing cost item: Gold", Run("sync Trader cost Gold:1"));
            Assert.False(Entry("Hildir").Piece.m_enabled);
            // A valid value enables the traders again and replaces the whole list, leaving only
            // Coins x5.
            Run("sync Trader cost Coins:5");
            Assert.True(Entry("Haldor").Piece.m_enabled);
            Assert.Equal("Coins x5", Costs("Haldor"));
        }
        finally { Run("sync Trader cost Coins:100,FineWood:10"); }
    }

    [Fact]
    public void Job05_MeetingATraderUnlocksItsPiecesOnceAndOnlyWithinRange()
    {
        // Each test loads a world of its own, so unlocks from earlier tests do not carry over.
        Run("world Job05");
        // Hovering over or using a trader does not unlock anything; only coming within range
        // through goto does.
        Assert.DoesNotContain("Build unlocked", Run("hover Haldor", "use Hildir"));
        Assert.False(Unlocked("Haldor"));
        string met = Run("goto Haldor");
        Assert.Contains("Haldor (Greet)", met);
        Assert.Contains("[Center] Build unlocked: Haldor", met);
        // Meeting Haldor also unlocks his hearth and tent wrapper, but none of Hildir's pieces.
        Assert.True(Unlocked("fire_pit_haldor") && Unlocked(Plugin.Entries.Keys.First(k => k.StartsWith("MadTraders_Haldor_TraderTent_"))));
        Assert.False(Unlocked("Hildir") || Unlocked("fire_pit_hildir"));
        // A second meeting prints no message, because the unlock happens only once.
        Assert.DoesNotContain("Build unlocked", Run("goto Haldor"));

        Assert.DoesNotContain("Build unlocked", Run("hover Shopkeeper"));
        Assert.False(Unlocked("Shopkeeper"));
        Assert.Contains("Build unlocked: Shopkeeper", Run("goto Shopkeeper"));

        // A BogWitch with a creator set is placed two units from the player. It greets the player
        // but must not unlock, so a built copy cannot serve as a discovery.
        GameObject copy = ZNetScene.instance.CreateObject(new ZDO { m_prefab = "BogWitch", m_position = new Vector3(100, 0, 100), m_creator = 1 });
        Host.Player.transform.position = new Vector3(100, 0, 98);
        string built = Capture(Engine.Frame);
        UnityEngine.Object.Destroy(copy);
        Assert.Contains("(Greet)", built);
        Assert.DoesNotContain("Build unlocked", built);
        Assert.False(Unlocked("BogWitch"));
    }

    [Fact]
    public void Job06_LockedPiecesAreHiddenAndRefused()
    {
        Run("world Job06");
        Assert.DoesNotContain("PIECE Haldor |", Run("pieces"));
        // While the piece is locked, both the requirement check and the placement fail.
        Assert.Contains("Build Haldor: requirements=False placed=False", Run("build Haldor"));
        Run("goto Haldor");
        Assert.Contains("PIECE Haldor | Haldor | Traders | enabled=True | Coins x100, FineWood x10", Run("pieces"));
        Assert.Contains("Build Haldor: requirements=True placed=True", Run("build Haldor 5 2 5"));
    }

    [Fact]
    public void Job07_PlacedCopiesAreRemovablePersistentAndKeepTheirHeight()
    {
        Run("world Job07", "goto Haldor");
        Piece piece = Entry("Haldor").Piece;
        Host.Player.SetSelectedPiece(piece);
        Engine.Frame();
        // The placement ghost is private and is read by reflection. Its Trader component has to be
        // disabled.
        GameObject ghost = (GameObject)AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Host.Player);
        Assert.False(ghost.GetComponentInChildren<Trader>().enabled);
        Host.Player.SetSelectedPiece(null);

        // Switching to Job07b and back reloads the world, so the loop checks copies restored from
        // the save rather than the freshly placed one.
        Run("build Haldor 5 2 5", "world Job07b", "world Job07");
        // This covers both the built copy at (5, 2, 5) and the camp Haldor at (40, 0, 0). Only the
        // built copy is removable, uses layer 10 and keeps its height of 2.
        foreach (Piece haldor in ZNetScene.instance.m_instances.Select(v => v.GetComponent<Piece>()).Where(p => Plugin.Name(p) == "Haldor"))
        {
            bool built = haldor.IsPlacedByPlayer();
            Assert.Equal(built, haldor.m_canBeRemoved);
            Assert.True(haldor.GetComponent<ZNetView>().GetZDO().Persistent);
            Assert.Equal(built ? 10 : 0, haldor.GetComponent<Collider>().gameObject.layer);
            Assert.Equal(built ? "(5.00, 2.00, 5.00)" : "(40.00, 0.00, 0.00)", haldor.transform.position.ToString());
        }
        Assert.Contains("NPC Haldor built=True position=(5.00, 2.00, 5.00)", Run("madtraders"));
        // The remove command tries every Haldor, so it reports once for each copy.
        string removed = Run("remove Haldor");
        Assert.Contains("Haldor at (40.00, 0.00, 0.00): cannot be removed.", removed);
        Assert.Contains("Haldor at (5.00, 2.00, 5.00): removed.", removed);
    }

    [Fact]
    public void Job08_SpawningRestoresTheUnlockedPieces()
    {
        Run("world Job08", "goto Haldor");
        ((HashSet<string>)AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(Host.Player)).Clear();
        Assert.DoesNotContain("PIECE Haldor |", Run("pieces"));
        Assert.Contains("PIECE Haldor |", Run("respawn", "pieces"));
    }

    [Fact]
    public void Job09_TheConsoleCommandListsUnlocksAndLogsCamps()
    {
        Run("world Job09");
        // The devcommands command toggles the setting, so the finally runs it once more to switch
        // it back off.
        Assert.Contains("Enable devcommands to unlock traders for testing.", Run("madtraders unlockall"));
        Assert.False(Unlocked("Haldor"));
        try
        {
            Assert.Contains("Unlocked all 5 registered traders and their furnishings for this character and world.",
                Run("devcommands", "madtraders unlockall"));
        }
        finally { Run("devcommands"); }
        // The unlock covers every entry, including the hearths and the wrappers.
        Assert.All(Plugin.Entries.Keys, name => Assert.True(Unlocked(name)));
        Assert.Contains("PIECE BogWitch_Fire_Pit |", Run("pieces"));
        Assert.Contains("TRADER BogWitch | Bog Witch | Vanilla or directly registered | unlocked=True", Run("madtraders traders"));
        string listing = Run("madtraders");
        Assert.Contains("Haldor: unlocked=True trader=True icon=True", listing);
        Assert.Contains("NPC Haldor built=False position=(40.00, 0.00, 0.00) rotation=(0.00, 0.00, 0.00) parent= shop=FineWood:20,Stone:5", listing);
        string camps = Run("madtraders camps");
        Assert.Contains("FURNISHINGRENDER MadTraders_Haldor_TraderTent_", camps);
        Assert.Contains("CAMP Vendor_BlackForest: traders=Haldor", camps);
        Assert.Contains("CAMPCHILD Vendor_BlackForest/TraderLamp (2): Transform,MeshFilter,Renderer,Collider", camps);
        // Listing the camps must not change how often they are loaded.
        Assert.All(Camps, camp => Assert.Equal(1, LoadCount(camp)));
    }

    [Fact]
    public void Job10_ListedVendorsWearDyedClothAndShareTheCopies()
    {
        Renderer body = Entry("MWL_PlainsTavern1_Vendor").Prefab.GetComponentInChildren<Renderer>(true);
        Material dyed = body.sharedMaterials[0];
        Assert.Equal("MadTraders_Outfit_MWL_PlainsTavern1_Vendor", dyed.name);
        // The live vendor shares the prefab's dyed copy, so the host's look line reads its pixels.
        ZNetView live = ZNetScene.instance.m_instances.First(v => Plugin.Name(v) == "MWL_PlainsTavern1_Vendor");
        Assert.Same(dyed, live.GetComponentInChildren<Renderer>().sharedMaterials[0]);
        Assert.Contains("LOOK Body: MadTraders_Outfit_MWL_PlainsTavern1_Vendor / MadTraders_Cloth_923B50 cloth=#C5506C detail=#CC1A1A plain=#808080",
            Run("look MWL_PlainsTavern1_Vendor"));
        Assert.Contains("LOOK Body: HaldorMat / Haldor_d cloth=#808080", Run("look Haldor"));

        // Applying the outfit again keeps the same material instance. A Haldor clone renamed to
        // the vendor's name then gets the shared dyed copy after one frame, while Haldor's prefab
        // keeps HaldorMat.
        TraderOutfits.Apply(Entry("MWL_PlainsTavern1_Vendor").Prefab);
        Assert.Same(dyed, body.sharedMaterials[0]);
        GameObject vendor = UnityEngine.Object.Instantiate(Entry("Haldor").Prefab, new Vector3(60, 0, 0), Quaternion.identity);
        vendor.name = "MWL_PlainsTavern1_Vendor";
        Engine.Frame();
        Assert.Same(dyed, vendor.GetComponentInChildren<Renderer>().sharedMaterials[0]);
        Assert.Equal("HaldorMat", Entry("Haldor").Prefab.GetComponentInChildren<Renderer>(true).sharedMaterials[0].name);
        UnityEngine.Object.Destroy(vendor);
    }

    [Fact]
    public void Job11_UnloadingUndoesThePlugIn()
    {
        // The unlock gained in Job11 does not show in Job11b, and this is checked before the
        // plug-in is unloaded.
        Run("world Job11", "goto Haldor", "world Job11b");
        Assert.DoesNotContain("PIECE Haldor |", Run("pieces"));
        Material dyed = Entry("MWL_PlainsTavern1_Vendor").Prefab.GetComponentInChildren<Renderer>(true).sharedMaterials[0];
        // Quitting unloads the plug-in. The checks below expect its patches removed, the camps
        // released, cost syncing ignored, and pieces enabled and listed without any unlock.
        Host.Quit();
        try
        {
            Assert.Empty(PatchedByPlugin());
            Assert.All(Camps, camp => Assert.Equal(0, LoadCount(camp)));
            // Unity's bool conversion is false for a destroyed object, so the dyed copy must have
            // been destroyed.
            Assert.False(dyed);
            Assert.DoesNotContain("Invalid build cost", Run("sync Trader cost Coins:0"));
            Assert.True(Entry("Haldor").Piece.m_enabled);
            Assert.Contains("PIECE Haldor |", Run("pieces"));
        }
        finally
        {
            // The default cost is restored first, and then the plug-in is loaded again from its
            // assembly with a fresh world. This rebuilds the static state that Job12 needs.
            Run("sync Trader cost Coins:100,FineWood:10");
            Capture(() => Chainloader.LoadPlugins(typeof(Plugin).Assembly));
            Run("world Job11c");
        }
    }

    [Fact]
    public void Job12_AnotherWorldHasItsOwnDiscoveriesAndScansTheCampsAgain()
    {
        Run("world Job12", "goto Haldor");
        // The private scanned-camp set is read by reflection and given a sentinel entry. This
        // shows whether a world switch rebuilds the set.
        HashSet<string> scanned = Traverse.Create(Plugin.Self).Field("scannedCamps").GetValue<HashSet<string>>();
        scanned.Add("left over");
        Assert.DoesNotContain("PIECE Haldor |", Run("world Job12b", "pieces"));
        Assert.DoesNotContain("left over", scanned);
        // With the superset given first, all three camps must have been scanned again after the
        // switch.
        Assert.Subset(scanned, Camps.ToHashSet());
        // Going back to Job12 brings Haldor's unlock back, because discoveries are stored per
        // world.
        Assert.Contains("PIECE Haldor |", Run("world Job12", "pieces"));
    }
}
