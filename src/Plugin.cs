/*
 * Turns trader NPC prefabs and trader-camp furnishings into hammer build pieces that unlock per
 * character and per world. Register can run several times: on Jotunn's prefab and piece events and
 * after ZoneSystem.Start. Each run records pieces in the static Entries table, keyed by prefab
 * name, and adds them to the hammer. Meeting a trader writes a world-scoped key into the player's
 * m_customData; Unlocked reads those keys back. Harmony patches read that state to hide and block
 * locked pieces and to fix up placed copies. Costs are parsed from admin-only config and applied
 * again after each config sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using UnityEngine;

namespace MadTraders;

/// <summary>
/// Jotunn requires every peer to run this plugin with a matching minor version, so piece lists and
/// discovery checks agree across the server and clients.
/// </summary>
[BepInPlugin(Guid, "Mad Traders", "0.1.3")]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also serves as the Harmony ID, so OnDestroy's UnpatchID removes only the patches added here.
    /// </summary>
    public const string Guid = "CalvaVia.MadTraders";
    /// <summary>
    /// Set in Awake; the static patch classes reach instance state such as Register, scannedCamps
    /// and Logger through it.
    /// </summary>
    internal static Plugin Self;
    /// <summary>
    /// Camp location names already fully scanned in this scene, so repeated Register runs skip
    /// them. ResetScene clears it on ZNetScene shutdown.
    /// </summary>
    private readonly HashSet<string> scannedCamps = new(StringComparer.Ordinal);
    /// <summary>
    /// Camps found to contain a registered trader stay loaded here, skipping the release in
    /// RegisterCampPieces, until OnDestroy releases them.
    /// </summary>
    private readonly Dictionary<string, SoftReference<GameObject>> heldCamps = new();
    private ConfigEntry<string> traderCost, campCost, extraTraders;
    private Piece.PieceCategory traderCategory, traderFurnitureCategory;
    /// <summary>
    /// Only locations named here are scanned. Each value becomes the unlocker name for that camp's
    /// decorations, so it must equal the trader's prefab name that DiscoveryKey is built from.
    /// </summary>
    private static readonly Dictionary<string, string> VanillaCamps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Vendor_BlackForest"] = "Haldor", ["Hildir_camp"] = "Hildir", ["BogWitch_Camp"] = "BogWitch"
    };
    /// <summary>
    /// Base names, after the " (n)" suffix is stripped and compared ignoring case, that are never
    /// turned into decorations.
    /// </summary>
    private static readonly HashSet<string> ExcludedDecoration = new(StringComparer.OrdinalIgnoreCase)
    {
        "terrain", "ForceField", "Spawners", "Halstein", "HildirsLox"
    };
    /// <summary>
    /// Shared by Register, the console command and every patch; Find maps any component to its
    /// entry through Name.
    /// </summary>
    internal static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);

    /// <summary>
    /// One build piece. Unlockers holds the prefab names whose discovery unlocks it; a piece found
    /// in several camps gathers one name per trader.
    /// </summary>
    internal sealed class Entry
    {
        public GameObject Prefab;
        public Piece Piece;
        public bool IsTrader;
        public readonly HashSet<string> Unlockers = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Walks one camp child recursively. Networked children already in ZNetScene are left to
    /// RegisterCampPieces, and gameplay objects are skipped or searched for visible parts. Anything
    /// else becomes a cloned, inert wrapper prefab.
    /// </summary>
    private void AddCampDecoration(Transform source, string trader, PieceTable hammer, HashSet<string> existing)
    {
        // Strips Unity's duplicate suffix, e.g. "TraderLamp (2)" becomes "TraderLamp".
        string baseName = Regex.Replace(source.name, @"\s*\(\d+\)$", "");
        if (ExcludedDecoration.Contains(baseName) || baseName.StartsWith("Music", StringComparison.OrdinalIgnoreCase)
            || baseName.StartsWith("shrub", StringComparison.OrdinalIgnoreCase)
            || baseName.StartsWith("Rock_", StringComparison.OrdinalIgnoreCase)
            || source.GetComponent<Trader>() || source.GetComponent<Character>()
            || source.GetComponent<Petable>() || source.GetComponent<CreatureSpawner>()
            || source.GetComponent<SpawnArea>() || source.GetComponent<TerrainModifier>()
            || source.GetComponent<Location>() || source.GetComponent<PrivateArea>()
            || source.GetComponent<TreeBase>())
            return;
        ZNetView sourceView = source.GetComponent<ZNetView>();
        // A networked object whose prefab ZNetScene already knows goes through the SafeCampPiece
        // route instead.
        if (sourceView && ZNetScene.instance.GetPrefab(Utils.GetPrefabName(source.gameObject))) return;
        // A plain group holding networked objects is not cloned whole; its children are handled
        // one by one.
        if (source.GetComponentInChildren<ZNetView>(true) && !sourceView)
        {
            foreach (Transform child in source) AddCampDecoration(child, trader, hammer, existing);
            return;
        }

        if (!source.GetComponentInChildren<Renderer>(true)) return;
        // A subtree with any gameplay component is not cloned. Containers, items and pickables are
        // dropped entirely; anything else is searched child by child for purely visual parts.
        if (source.GetComponentsInChildren<MonoBehaviour>(true).Any(c => c &&
                (c is Trader or Character or Petable or Container or ItemDrop or Pickable
                 or CreatureSpawner or SpawnArea or TerrainModifier or PrivateArea)))
        {
            if (!source.GetComponent<Container>() && !source.GetComponent<ItemDrop>()
                && !source.GetComponent<Pickable>())
                foreach (Transform child in source) AddCampDecoration(child, trader, hammer, existing);
            return;
        }

        // The path runs from just below the Location root, so two same-named children in different
        // places get different hashes.
        string sourcePath = source.name;
        for (Transform parent = source.parent; parent && !parent.GetComponent<Location>(); parent = parent.parent)
            sourcePath = parent.name + "/" + sourcePath;
        // 32-bit FNV-1a over the path (offset basis 2166136261, prime 16777619) gives a stable
        // suffix across runs, e.g. "MadTraders_Haldor_TraderLamp_" plus eight hex digits.
        uint hash = 2166136261;
        foreach (char c in sourcePath) hash = (hash ^ c) * 16777619;
        // Characters outside letters, digits and underscore become underscores, e.g. "stuff.001"
        // becomes "stuff_001".
        string name = "MadTraders_" + trader + "_" + Regex.Replace(baseName, @"[^a-zA-Z0-9_]", "_") + "_" + hash.ToString("x8");
        // A wrapper from an earlier Register run is reused rather than cloned again.
        var wrapper = PrefabManager.Instance.GetPrefab(name);
        if (!wrapper)
        {
            GameObject child = PrefabManager.Instance.CreateClonedPrefab(name + "_Visual", source.gameObject);
            if (!child) return;
            Transform parent = child.transform.parent;
            // Kept inactive while it is assembled, so components added to it, such as the ZNetView
            // below, do not run Awake on the template.
            wrapper = new GameObject(name);
            wrapper.SetActive(false);
            // Placed under the same parent Jotunn gave the clone.
            wrapper.transform.SetParent(parent, false);
            child.transform.SetParent(wrapper.transform, false);
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
            child.SetActive(true);
            // Custom prefabs are also rendered for Jotunn icons. Keeping MonoBehaviours
            // would recursively execute moving music/effects during that instantiation.
            foreach (var behaviour in wrapper.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(behaviour);
            // Rigidbodies are removed so placed copies do not move under physics.
            foreach (var body in wrapper.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);
            var bounds = VisualBounds(wrapper);
            // Bounds are measured with the child at the origin, then the child is shifted so the
            // mesh is centred on x and z and its lowest point sits at the pivot. With center (1,
            // 0.5, -2) and min.y -0.3, localPosition becomes (-1, 0.3, 2).
            child.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
            // Turns on every renderer, including ones that were disabled in the camp.
            foreach (Renderer renderer in wrapper.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
            foreach (Collider collider in wrapper.GetComponentsInChildren<Collider>(true))
                if (collider.isTrigger) UnityEngine.Object.DestroyImmediate(collider);
            // Trigger colliders are gone by now; if no solid collider is left, a box from the
            // visual bounds gives the piece something to hit and select.
            if (!wrapper.GetComponentsInChildren<Collider>(true).Any(c => c.enabled)) AddVisualCollider(wrapper);
            // Persistent, so a placed copy's ZDO is saved with the world.
            wrapper.AddComponent<ZNetView>().m_persistent = true;
            wrapper.SetActive(true);
            PrefabManager.Instance.AddPrefab(wrapper);
        }
        // Runs for reused wrappers too, so the current ZNetScene knows the prefab.
        PrefabManager.Instance.RegisterToZNetScene(wrapper);
        Add(wrapper, trader, false, DecorationName(baseName), hammer, existing);
    }

    /// <summary>
    /// Takes the eight corners of each MeshFilter's local mesh bounds into the root's space and
    /// joins them. Only MeshFilter meshes count; with none, the result is a 0.1 cube at the origin.
    /// </summary>
    private static Bounds VisualBounds(GameObject prefab)
    {
        List<Vector3> points = new();
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            Bounds local = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; ++i)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 5 (binary 101) gives the
                // corner (+x, -y, +z).
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                points.Add(prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(corner)));
            }
        }
        Bounds bounds = new(Vector3.zero, Vector3.one * 0.1f);
        if (points.Count > 0)
        {
            // Starts from the first point with zero size, so the 0.1 default box does not widen
            // the result.
            bounds = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 point in points) bounds.Encapsulate(point);
        }
        return bounds;
    }

    private static void AddVisualCollider(GameObject prefab)
    {
        Bounds bounds = VisualBounds(prefab);
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        collider.center = bounds.center;
        // A floor of 0.05 per axis gives flat meshes some thickness.
        collider.size = Vector3.Max(bounds.size, Vector3.one * 0.05f);
    }

    /// <summary>
    /// Known camp parts get fixed labels; the bucket and table checks are case-sensitive substring
    /// checks. Anything else has its camelCase split and is title-cased, e.g. "TraderChair" becomes
    /// "Trader Chair".
    /// </summary>
    private static string DecorationName(string name)
    {
        if (name == "trader_wagon") return "Haldor's Wagon";
        if (name == "hildir_wagon") return "Hildir's Wagon";
        if (name == "TraderTent") return "Trader's Tent";
        if (name == "TraderLamp") return "Trader's Lamp";
        if (name.Contains("bucket")) return "Trader's Wooden Bucket";
        if (name.Contains("tablesmall")) return "Trader's Small Table";
        if (name == "RuneStones") return "Camp Runestones";
        if (name == "stuff") return "Trader's Display";
        return NiceName(Regex.Replace(name, "([a-z])([A-Z])", "$1 $2"));
    }

    /// <summary>
    /// Register may run here from either Jotunn event or later from the ZoneSystem.Start patch. It
    /// returns early until ZNetScene, ObjectDB and the hammer exist.
    /// </summary>
    private void Awake()
    {
        Self = this;
        traderCategory = PieceManager.Instance.AddPieceCategory("Traders");
        traderFurnitureCategory = PieceManager.Instance.AddPieceCategory("Trader Furniture");
        traderCost = Bind("Trader cost", "Coins:100,FineWood:10",
            "Materials for a trader copy (Prefab:amount, comma separated).");
        campCost = Bind("Camp piece cost", "Wood:4,Stone:2",
            "Materials for newly exposed camp pieces. Existing hammer pieces keep their own costs.");
        extraTraders = Bind("Additional trader prefabs", "",
            "Comma separated custom-shop NPC prefabs not using the vanilla Trader component. " +
            "Requires restart; each must have a root ZNetView and an Interactable.");
        PrefabManager.OnPrefabsRegistered += Register;
        PieceManager.OnPiecesRegistered += Register;
        // Clients parse the synchronized server values again, so requirements follow the server.
        SynchronizationManager.OnConfigurationSynchronized += OnSynchronized;
        Harmony harmony = new(Guid);
        harmony.PatchAll();

        // Dispatches on the first argument: "camps", "unlockall" or "traders"; anything else
        // prints the default listing.
        new Terminal.ConsoleCommand("madtraders", "List discovered traders, build pieces and nearby trader copies.", args =>
        {
            if (args.Args.Length > 1 && args.Args[1] == "camps") { LogCampLayouts(); return; }
            if (args.Args.Length > 1 && args.Args[1] == "unlockall")
            {
                Player player = Player.m_localPlayer;
                if (!player || !ZNet.instance || !args.Context.IsCheatsEnabled())
                {
                    args.Context.AddString("Enable devcommands to unlock traders for testing.");
                    return;
                }

                foreach (Entry entry in Entries.Values.Where(e => e.IsTrader))
                    player.m_customData[DiscoveryKey(entry.Prefab.name)] = "1";
                foreach (Entry entry in Entries.Values.Where(e => Unlocked(player, e)))
                    Known(player).Add(entry.Piece.m_name);
                Refresh(player);
                string message = $"Unlocked all {Entries.Values.Count(e => e.IsTrader)} registered traders and their furnishings for this character and world.";
                args.Context.AddString(message);
                Self.Logger.LogInfo(message);
                return;
            }
            if (args.Args.Length > 1 && args.Args[1] == "traders")
            {
                // Reads Jotunn's non-public Prefabs property to name the mod that registered each
                // trader. Traders missing from it are labelled as vanilla or directly registered.
                var prefabs = Traverse.Create(PrefabManager.Instance).Property("Prefabs")
                    .GetValue<Dictionary<string, CustomPrefab>>();
                foreach (Entry entry in Entries.Values.Where(e => e.IsTrader).OrderBy(e => e.Prefab.name))
                {
                    string collection = prefabs != null && prefabs.TryGetValue(entry.Prefab.name, out CustomPrefab custom)
                        ? custom.SourceMod?.Name ?? "Other"
                        : "Vanilla or directly registered";
                    string line = $"TRADER {entry.Prefab.name} | {Localization.instance.Localize(entry.Piece.m_name)} | " +
                                  $"{collection} | unlocked={Unlocked(Player.m_localPlayer, entry)}";
                    args.Context.AddString(line);
                    Self.Logger.LogInfo(line);
                }
                return;
            }
            // The default listing prints every entry, then every active Trader in the scene with
            // its shop items and prices.
            foreach (Entry entry in Entries.Values)
                args.Context.AddString($"{entry.Prefab.name}: unlocked={Unlocked(Player.m_localPlayer, entry)} trader={entry.IsTrader} icon={(bool)entry.Piece.m_icon}");
            foreach (Trader trader in UnityEngine.Object.FindObjectsByType<Trader>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                ZNetView view = trader.GetComponentInParent<ZNetView>();
                args.Context.AddString($"NPC {Name(trader)} built={view?.GetComponent<Piece>()?.IsPlacedByPlayer()} position={trader.transform.position} rotation={trader.transform.eulerAngles} parent={view?.transform.parent?.name} shop={string.Join(",", trader.GetAvailableItems().Select(i => i.m_prefab ? i.m_prefab.name + ":" + i.m_price : i.m_name))}");
            }
        });
        Logger.LogInfo("Mad Traders 0.1.3 loaded; discovery is per character and world.");
    }

    /// <summary>
    /// All settings go under "Building" and are admin-only, so Jotunn syncs the server's values to
    /// clients.
    /// </summary>
    private ConfigEntry<string> Bind(string name, string value, string description) =>
        Config.Bind("Building", name, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    private void OnSynchronized(object sender, ConfigurationSynchronizationEventArgs args) => ApplyCosts();

    private void OnDestroy()
    {
        PrefabManager.OnPrefabsRegistered -= Register;
        PieceManager.OnPiecesRegistered -= Register;
        SynchronizationManager.OnConfigurationSynchronized -= OnSynchronized;
        foreach (SoftReference<GameObject> reference in heldCamps.Values) reference.Release();
        heldCamps.Clear();
        TraderOutfits.Clear();
        Harmony.UnpatchID(Guid);
    }

    /// <summary>
    /// Can run several times per session. Add merges into entries that already exist, and
    /// scannedCamps skips camps already done, so repeat runs only add what is new.
    /// </summary>
    private void Register()
    {
        if (!ZNetScene.instance || !ObjectDB.instance) return;
        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer")
            ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (!hammer) return;
        // Hammer pieces present before this run; Add leaves them untouched so they keep their own
        // settings. Entries is checked first, so pieces added on an earlier run still gain
        // unlockers.
        HashSet<string> existing = new(hammer.m_pieces.Where(p => p).Select(p => p.name), StringComparer.Ordinal);
        // "A, B,,C" yields {A, B, C}; names are case-sensitive.
        HashSet<string> extras = new(extraTraders.Value.Split(',').Select(x => x.Trim())
            .Where(x => x.Length > 0), StringComparer.Ordinal);

        // Iterates over a copy of the list, so changes to m_prefabs during the loop do not disturb
        // enumeration.
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs.ToArray())
        {
            if (!prefab || !prefab.GetComponent<ZNetView>()) continue;
            Trader trader = prefab.GetComponentInChildren<Trader>(true);
            if (!trader && !extras.Contains(prefab.name)) continue;
            // Only a single network root without Character AI can be cloned as a piece.
            if (prefab.GetComponent<Character>() || prefab.GetComponentsInChildren<ZNetView>(true).Length != 1)
            {
                Logger.LogWarning("Custom trader " + prefab.name +
                    " requires an adapter (character AI or multiple network roots); not exposed automatically.");
                continue;
            }
            // Extra prefabs without an Interactable are skipped without a warning.
            if (!trader && !prefab.GetComponentsInChildren<MonoBehaviour>(true).Any(x => x is Interactable)) continue;
            string label = trader ? trader.m_name : prefab.name;
            TraderOutfits.Apply(prefab);
            if (string.IsNullOrWhiteSpace(label))
                label = prefab.name == "BogWitch" ? "Bog Witch" : NiceName(prefab.name);
            Add(prefab, prefab.name, true, label, hammer, existing);
        }
        // Camps come after traders because RegisterCampPieces keeps only traders already in
        // Entries; costs come last so new entries get requirements.
        RegisterCampPieces(hammer, existing);
        ApplyCosts();
        Logger.LogInfo($"Registered {Entries.Values.Count(e => e.IsTrader)} traders and {Entries.Values.Count(e => !e.IsTrader)} camp pieces.");
    }

    /// <summary>
    /// Merges into an existing entry, skips a hammer piece that existed before, or configures a new
    /// Piece and registers it.
    /// </summary>
    private void Add(GameObject prefab, string unlocker, bool trader, string label, PieceTable hammer, HashSet<string> existing)
    {
        if (Entries.TryGetValue(prefab.name, out Entry entry))
        {
            entry.Unlockers.Add(unlocker);
            // A piece shared by two camps ends up with both traders as unlockers; discovering
            // either unlocks it.
            if (!hammer.m_pieces.Contains(prefab)) hammer.m_pieces.Add(prefab);
            return;
        }
        if (existing.Contains(prefab.name)) return;

        Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
        // Preserve familiar camp pieces; vanilla decorations carry technical names.
        piece.m_name = !trader && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : label;
        switch (prefab.name)
        {
            case "fire_pit_haldor": piece.m_name = "Haldor's Campfire"; break;
            case "fire_pit_hildir": piece.m_name = "Hildir's Firepit"; break;
            case "BogWitch_Fire_Pit": piece.m_name = "Bog Witch's Hearth"; break;
        }
        piece.m_description = trader ? "A trader you have encountered. Offers the original shop."
            : "A furnishing from a trader camp you have encountered.";
        piece.m_category = trader ? traderCategory : traderFurnitureCategory;
        piece.m_usage = Piece.UsageTagFlags.None;
        piece.m_enabled = true;
        piece.m_canRotate = true;
        // Removal is off on the template. ConfigurePlaced turns it on only for player-placed
        // copies, so camp objects generated with the world cannot be deconstructed.
        piece.m_canBeRemoved = false;
        piece.m_groundOnly = piece.m_groundPiece = piece.m_notOnWood = piece.m_notOnTiltingSurface = false;
        // Only cloned decoration wrappers get clip-everything.
        if (prefab.name.StartsWith("MadTraders_", StringComparison.Ordinal))
            piece.m_clipEverything = true;
        piece.m_noInWater = false;
        piece.m_allowedInDungeons = true;
        piece.m_craftingStation = null;

        // Icons are rendered only where graphics exist. Trader renders skip the cache; if
        // rendering throws, the warning is logged and the piece stays without an icon.
        if (!piece.m_icon && (!ZNet.instance || !ZNet.instance.IsDedicated()))
        {
            try
            {
                piece.m_icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    UseCache = !trader
                });
            }
            catch (Exception e) { Logger.LogWarning($"Icon rendering deferred for {prefab.name}: {e.Message}"); }
        }

        entry = new Entry { Prefab = prefab, Piece = piece, IsTrader = trader };
        entry.Unlockers.Add(unlocker);
        Entries.Add(prefab.name, entry);
        hammer.m_pieces.Add(prefab);
    }

    /// <summary>
    /// For each listed camp not yet scanned, this loads its asset and finds its traders that are
    /// already registered. Networked children passing SafeCampPiece are added under every such
    /// trader, and plain children are cloned as decorations.
    /// </summary>
    private void RegisterCampPieces(PieceTable hammer, HashSet<string> existing)
    {
        if (!ZoneSystem.instance) return;
        foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
        {
            if (!location.m_prefab.IsValid) continue;
            string camp = location.m_prefab.name;
            if (string.IsNullOrEmpty(camp) || scannedCamps.Contains(camp) || !VanillaCamps.ContainsKey(camp)) continue;
            bool alreadyHeld = heldCamps.ContainsKey(camp);
            // Loads only when this plugin does not already hold the camp, so it takes at most one
            // reference.
            if (!alreadyHeld) location.m_prefab.Load();
            try
            {
                GameObject prefab = location.m_prefab.Asset;
                if (!prefab) continue;
                string[] traders = prefab.GetComponentsInChildren<Trader>(true).Select(t => Utils.GetPrefabName(t.gameObject))
                    .Distinct().Where(Entries.ContainsKey).ToArray();
                // A camp with no registered trader is released and not marked scanned, so a later
                // Register run tries it again.
                if (traders.Length == 0) continue;
                if (!alreadyHeld)
                {
                    heldCamps.Add(camp, location.m_prefab);
                    alreadyHeld = true;
                }
                foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true))
                {
                    GameObject piece = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(view.gameObject));
                    if (!SafeCampPiece(piece)) continue;
                    foreach (string trader in traders)
                        Add(piece, trader, false, NiceName(piece.name), hammer, existing);
                }
                foreach (Transform child in prefab.transform)
                    AddCampDecoration(child, VanillaCamps[camp], hammer, existing);
                scannedCamps.Add(camp);
            }
            finally { if (!alreadyHeld) location.m_prefab.Release(); }
        }
    }

    /// <summary>
    /// Diagnostics only. Logs the renderer state of tent decorations, then loads each listed camp,
    /// logs its children, and releases it again.
    /// </summary>
    private void LogCampLayouts()
    {
        foreach (Entry tent in Entries.Values.Where(e => e.Prefab && e.Prefab.name.Contains("_TraderTent_")))
        {
            Logger.LogInfo($"FURNISHING {tent.Prefab.name}: active={tent.Prefab.activeSelf} bounds={VisualBounds(tent.Prefab)}");
            foreach (Renderer renderer in tent.Prefab.GetComponentsInChildren<Renderer>(true))
                Logger.LogInfo($"FURNISHINGRENDER {renderer.name}: active={renderer.gameObject.activeSelf} enabled={renderer.enabled} forceOff={renderer.forceRenderingOff} staticBatch={renderer.isPartOfStaticBatch} layer={renderer.gameObject.layer} shadows={renderer.shadowCastingMode} bounds={renderer.bounds} materials={string.Join(",", renderer.sharedMaterials.Select(m => m ? m.name + "/" + m.shader.name : "null"))}");
        }
        foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations.Where(l => l.m_prefab.IsValid))
        {
            string camp = location.m_prefab.name;
            if (!VanillaCamps.ContainsKey(camp)) continue;
            location.m_prefab.Load();
            try
            {
                GameObject prefab = location.m_prefab.Asset;
                Logger.LogInfo("CAMP " + camp + ": traders=" + string.Join(",", prefab.GetComponentsInChildren<Trader>(true).Select(t => t.name)));
                foreach (Transform child in prefab.transform)
                    Logger.LogInfo($"CAMPCHILD {camp}/{child.name}: {string.Join(",", child.GetComponents<Component>().Where(c => c).Select(c => c.GetType().Name))}; meshes={child.GetComponentsInChildren<Renderer>(true).Length}; nets={string.Join(",", child.GetComponentsInChildren<ZNetView>(true).Select(v => v.name))}");
            }
            finally { location.m_prefab.Release(); }
        }
    }

    /// <summary>
    /// Accepts one networked root that has a renderer and a collider. Rocks, shrubs, trees, timed
    /// objects and anything with AI, loot, spawning, terrain or location behaviour are refused.
    /// Effect areas and Aoe are allowed only on fireplaces.
    /// </summary>
    private static bool SafeCampPiece(GameObject prefab)
    {
        if (!prefab || !prefab.GetComponent<ZNetView>() || prefab.GetComponentsInChildren<ZNetView>(true).Length != 1) return false;
        if (!prefab.GetComponentInChildren<Renderer>(true) || !prefab.GetComponentInChildren<Collider>(true)) return false;
        if (prefab.name.StartsWith("Rock_", StringComparison.OrdinalIgnoreCase)) return false;
        if (prefab.name.StartsWith("shrub", StringComparison.OrdinalIgnoreCase)) return false;
        if (prefab.GetComponent<TreeBase>()) return false;
        if (prefab.GetComponentInChildren<EffectArea>(true) && !prefab.GetComponent<Fireplace>()) return false;
        if (prefab.GetComponent<TimedDestruction>()) return false;
        // Matched by type name, so types that are never referenced directly can still be excluded.
        HashSet<string> forbidden = new()
        {
            "Trader", "Character", "Humanoid", "MonsterAI", "AnimalAI", "ItemDrop", "Pickable", "PickableItem",
            "Container", "CreatureSpawner", "SpawnArea", "LootSpawner", "TerrainModifier", "TerrainOp",
            "Location", "LocationProxy", "PrivateArea", "DungeonGenerator", "RandomSpawn", "TriggerSpawner"
        };
        return !prefab.GetComponentsInChildren<MonoBehaviour>(true).Any(c => c && (forbidden.Contains(c.GetType().Name)
            || c is Character || c is Trader || c is Aoe && !prefab.GetComponent<Fireplace>()));
    }

    /// <summary>
    /// Turns underscores into spaces and title-cases the result, e.g. "fire_pit" becomes "Fire
    /// Pit".
    /// </summary>
    private static string NiceName(string name) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Replace('_', ' '));

    /// <summary>
    /// Parses "Prefab:amount" pairs, so "Coins:100,FineWood:10" yields two requirements. Blank
    /// parts are skipped, so an empty string makes the piece free. A bad pair, an amount below 1 or
    /// an unknown item throws FormatException; resources are refunded on removal.
    /// </summary>
    private Piece.Requirement[] Cost(string text)
    {
        List<Piece.Requirement> requirements = new();
        foreach (string part in text.Split(','))
        {
            if (string.IsNullOrWhiteSpace(part)) continue;
            string[] value = part.Trim().Split(':');
            if (value.Length != 2 || !int.TryParse(value[1], out int amount) || amount < 1)
                throw new FormatException("Invalid build cost: " + part);
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(value[0])?.GetComponent<ItemDrop>()
                ?? throw new FormatException("Missing cost item: " + value[0]);
            requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount,
                m_amountPerLevel = 0, m_recover = true });
        }
        return requirements.ToArray();
    }

    /// <summary>
    /// Parses the cost again for each entry. A bad setting disables every piece of that kind and
    /// logs the error, and a later valid sync enables them again.
    /// </summary>
    private void ApplyCosts()
    {
        if (!ObjectDB.instance) return;
        foreach (Entry entry in Entries.Values)
        {
            if (!entry.Piece) continue;
            try
            {
                entry.Piece.m_resources = Cost(entry.IsTrader ? traderCost.Value : campCost.Value);
                entry.Piece.m_enabled = true;
            }
            catch (Exception e)
            {
                entry.Piece.m_enabled = false;
                Logger.LogError(e.Message);
            }
        }
    }

    /// <summary>
    /// Resolves to the prefab name of the nearest parent ZNetView, or of the component's own object
    /// if there is none; a destroyed or null component gives "".
    /// </summary>
    internal static string Name(Component c) => c
        ? Utils.GetPrefabName((c.GetComponentInParent<ZNetView>() ?? c).gameObject) : "";

    internal static Entry Find(Component c) => c &&
        Entries.TryGetValue(Name(c), out Entry entry) ? entry : null;

    /// <summary>
    /// The world UID in the key keeps a discovery tied to one world, e.g.
    /// "MadTraders.&lt;worldUID&gt;.Haldor".
    /// </summary>
    private static string DiscoveryKey(string name) => "MadTraders." + ZNet.instance.GetWorldUID() + "." + name;

    /// <summary>
    /// True once any unlocker's key is present; always false with no player or no ZNet.
    /// </summary>
    internal static bool Unlocked(Player player, Entry entry) =>
        player && ZNet.instance && entry.Unlockers.Any(n => player.m_customData.ContainsKey(DiscoveryKey(n)));

    /// <summary>
    /// Called from the Trader patches. The label falls back to the entry's piece name, then to the
    /// prefab name, when the trader has no m_name.
    /// </summary>
    internal static void Discover(Trader trader)
    {
        if (!Player.m_localPlayer || !trader || !ZNet.instance) return;
        ZNetView view = trader.GetComponentInParent<ZNetView>();
        DiscoverRoot(view, trader.m_greetRange, string.IsNullOrWhiteSpace(trader.m_name) ? Find(view)?.Piece.m_name ?? Name(view) : trader.m_name);
    }

    /// <summary>
    /// Only an unbuilt, registered trader within range unlocks, and only the first time. It then
    /// marks every entry that is now unlocked as a known recipe, rebuilds the piece list and shows
    /// a message.
    /// </summary>
    private static void DiscoverRoot(ZNetView root, float range, string label)
    {
        Player player = Player.m_localPlayer;
        if (!player || !ZNet.instance || !root || !root.IsValid()) return;
        Entry entry = Find(root);
        if (entry is not { IsTrader: true } || root.GetComponent<Piece>()?.IsPlacedByPlayer() == true) return;
        // Compares squared distances: a range of 5 allows a squared distance of up to 25.
        if ((player.transform.position - root.transform.position).sqrMagnitude > range * range) return;
        string key = DiscoveryKey(Name(root));
        if (player.m_customData.ContainsKey(key)) return;
        player.m_customData[key] = "1";
        foreach (Entry unlocked in Entries.Values.Where(e => Unlocked(player, e)))
            Known(player).Add(unlocked.Piece.m_name);
        Refresh(player);
        player.Message(MessageHud.MessageType.Center, "Build unlocked: " + Localization.instance.Localize(label));
        Self.Logger.LogInfo("Encountered " + Name(root));
    }

    /// <summary>
    /// Applies only to player-placed registered pieces: they become removable, their ZDO is made
    /// persistent by the owner, and solid colliders move to the "piece" layer.
    /// </summary>
    internal static void ConfigurePlaced(Piece piece)
    {
        if (Find(piece) == null || !piece.IsPlacedByPlayer()) return;
        piece.m_canBeRemoved = true;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Persistent = true;
        foreach (Collider collider in piece.GetComponentsInChildren<Collider>(true))
            if (!collider.isTrigger) collider.gameObject.layer = LayerMask.NameToLayer("piece");
    }

    /// <summary>
    /// Awake handles pieces loaded from the world; SetCreator handles pieces just built, whose
    /// creator is set after Awake.
    /// </summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    private static class PieceLoaded
    {
        [HarmonyPostfix] private static void Postfix(Piece __instance) => ConfigurePlaced(__instance);
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    private static class PieceBuilt
    {
        [HarmonyPostfix] private static void Postfix(Piece __instance) => ConfigurePlaced(__instance);
    }

    /// <summary>
    /// Locations are available once ZoneSystem starts, so camp scanning gets another chance here.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    private static class CampsReady
    {
        [HarmonyPostfix] private static void Postfix() => Self.Register();
    }

    /// <summary>
    /// For the local player only, re-adds the names of unlocked pieces to the known recipes and
    /// rebuilds the available list.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class RestoreDiscoveries
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            foreach (Entry entry in Entries.Values.Where(e => e.Piece && Unlocked(__instance, e)))
                Known(__instance).Add(entry.Piece.m_name);
            Refresh(__instance);
        }
    }

    /// <summary>
    /// For registered prefabs, snapping is skipped when the ZNetView is missing or invalid, or when
    /// the piece was placed by a player, so built copies keep their chosen height.
    /// </summary>
    [HarmonyPatch(typeof(SnapToGround), "Snap")]
    private static class KeepBuiltHeight
    {
        [HarmonyPrefix]
        private static bool Prefix(SnapToGround __instance)
        {
            if (Find(__instance) == null) return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            return view && view.IsValid() && __instance.GetComponent<Piece>()?.IsPlacedByPlayer() != true;
        }
    }

    /// <summary>
    /// Disables Trader behaviours on the placement ghost of a registered piece, so the preview does
    /// not act as a live trader.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class QuietPreview
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            GameObject ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            if (!ghost || !Entries.ContainsKey(ghost.name)) return;
            foreach (Trader trader in ghost.GetComponentsInChildren<Trader>(true))
                trader.enabled = false;
        }
    }

    /// <summary>
    /// Only the "Greet" trigger counts as an encounter.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "Say", new Type[] { typeof(List<string>), typeof(string) })]
    private static class EncounterGreeting
    {
        [HarmonyPrefix]
        private static void Prefix(Trader __instance, string trigger)
        {   if (trigger == "Greet") Discover(__instance); }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
    private static class EncounterHover
    {
        [HarmonyPostfix] private static void Postfix(Trader __instance) => Discover(__instance);
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
    private static class EncounterTrade
    {
        [HarmonyPrefix] private static void Prefix(Trader __instance) => Discover(__instance);
    }

    /// <summary>
    /// Shops without a Trader component unlock when hovered within a fixed 5 m.
    /// </summary>
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    private static class EncounterCustomShop
    {
        [HarmonyPostfix]
        private static void Postfix(GameObject hover)
        {
            if (!hover) return;
            ZNetView view = hover.GetComponentInParent<ZNetView>();
            if (view && Find(view) is { IsTrader: true } && !view.GetComponentInChildren<Trader>())
                DiscoverRoot(view, 5f, Find(view).Piece.m_name);
        }
    }

    /// <summary>
    /// A locked registered piece reports missing requirements and skips the original method;
    /// TryPlacePiece below blocks placement the same way.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    private static class DiscoveryRequirement
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            Entry entry = Find(piece);
            if (entry == null || Unlocked(__instance, entry)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class EnforceDiscovery
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            Entry entry = Find(piece);
            if (entry == null || Unlocked(__instance, entry)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Swaps in a filtered piece list that keeps only null slots, unregistered pieces and unlocked
    /// ones. The finalizer restores the full list even if UpdateAvailable throws.
    /// </summary>
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    private static class HideLocked
    {
        [HarmonyPrefix]
        private static void Prefix(PieceTable __instance, Player player, out List<GameObject> __state)
        {
            __state = __instance.m_pieces;
            __instance.m_pieces = __state.Where(p => !p || !Entries.TryGetValue(p.name, out Entry e) || Unlocked(player, e)).ToList();
        }
        [HarmonyFinalizer]
        private static void Finalizer(PieceTable __instance, List<GameObject> __state)
        { if (__state != null) __instance.m_pieces = __state; }
    }

    /// <summary>
    /// Lets the next world scan camps again; held camps stay loaded.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
    private static class ResetScene
    {
        [HarmonyPostfix] private static void Postfix() => Self.scannedCamps.Clear();
    }

    /// <summary>
    /// Reaches Player's private m_knownRecipes; adding a piece's m_name there marks it known.
    /// Refresh calls the private UpdateAvailablePiecesList to rebuild the build menu.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, HashSet<string>> Known =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
    private static readonly Action<Player> Refresh = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));
}
