// The example host: plays Valheim's and BepInEx's part and no more. It builds a small world, loads the
// plug-in through the chainloader, raises Jotunn's events, starts ZoneSystem, spawns the player and
// runs the player's commands, printing what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Example;

/// <summary>
/// A shop without a Trader component, as a modded NPC might be.
/// </summary>
public class ShopStand : MonoBehaviour, Interactable
{
    /// <summary>
    /// Prints its greeting and reports the interaction as handled. The user, hold and alt arguments
    /// are not read. Run's use command reaches it through GetComponentInParent&lt;Interactable&gt;,
    /// so the hovered part may be a child of the shop object.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Console.WriteLine("Shopkeeper: Fresh goods, fair prices!");
        return true;
    }
}

/// <summary>
/// Static state shared by all commands. The asset prefabs are built once at start. The world object
/// is replaced by each LoadWorld, while Player and Hammer outlive every world.
/// </summary>
public static class Host
{
    /// <summary>
    /// Holds the wood wall from BuildAssets and is the Hammer item's m_buildPieces. The pieces
    /// command opens place mode with it and lists its m_availablePieces.
    /// </summary>
    public static PieceTable Hammer;
    /// <summary>
    /// Made on the first LoadWorld and reused afterwards. It is a root object, not under _World, so
    /// destroying a world leaves it alive.
    /// </summary>
    public static Player Player;
    /// <summary>
    /// assets is the inactive holder of every prefab, item and location, and is made once. world
    /// carries ZNet, ZNetScene, ObjectDB and ZoneSystem and is rebuilt by each LoadWorld.
    /// </summary>
    private static GameObject assets, world;
    /// <summary>
    /// prefabs gets every Networked object. items gets the five ItemDrop objects in creation order,
    /// and the Hammer lookup by index 4 depends on that order.
    /// </summary>
    private static readonly List<GameObject> prefabs = new(), items = new();
    private static readonly List<ZoneSystem.ZoneLocation> locations = new();
    /// <summary>
    /// The persistent ZDOs of each world, keyed by world name. They are written when a world is
    /// left and read when that name is loaded again.
    /// </summary>
    private static readonly Dictionary<string, List<ZDO>> saves = new();
    private static readonly Terminal console = new();
    private static Material haldorMaterial, npcMaterial, woodMaterial;

    /// <summary>
    /// BuildAssets must come first, since the camps and LoadWorld look prefabs up by name. Plug-ins
    /// load before the first world, so they already sit on the manager object when LoadWorld raises
    /// the registration events.
    /// </summary>
    public static void Start(string worldName = "Home")
    {
        BuildAssets();
        Chainloader.LoadPlugins(typeof(MadTraders.Plugin).Assembly);
        LoadWorld(worldName);
    }

    /// <summary>
    /// Leaves the current world, saving its persistent objects, and loads the named one: its saved
    /// objects, or new ones on a first visit.
    /// </summary>
    public static void LoadWorld(string name)
    {
        if (world)
        {
            // The key is read from the old ZNet, and ToList runs the query now, while
            // ZNetScene.instance still belongs to the world being left.
            saves[ZNet.instance.m_worldName] = ZNetScene.instance.m_instances.Where(v => v.GetZDO().Persistent).Select(v =>
            {
                // The ZDO takes the instance's current position and rotation, so an object that
                // moved is recreated where it last stood.
                ZDO zdo = v.GetZDO();
                (zdo.m_position, zdo.m_rotation) = (v.transform.position, v.transform.rotation);
                return zdo;
            }).ToList();
            ZNetScene.instance.Shutdown();
            UnityEngine.Object.Destroy(world);
        }
        world = new GameObject("_World");
        // Built inactive so that no component wakes while it is being added. ZNet, ZNetScene,
        // ObjectDB and ZoneSystem get their fields first, then wake together, in that order, at
        // SetActive(true).
        world.SetActive(false);
        world.AddComponent<ZNet>().m_worldName = name;
        // Each world gets its own copy, so prefabs that registration adds to this scene's list do
        // not build up in the shared prefabs list.
        world.AddComponent<ZNetScene>().m_prefabs = new List<GameObject>(prefabs);
        world.AddComponent<ObjectDB>().m_items = items;
        world.AddComponent<ZoneSystem>().m_locations = locations;
        world.SetActive(true);
        // Raised only after the scene has woken. The prefab event first adds the plug-in's custom
        // prefabs to ZNetScene, then tells its listeners.
        PrefabManager.Instance.InvokeOnPrefabsRegistered();
        PieceManager.Instance.InvokeOnPiecesRegistered();
        // One frame runs Start, then Update, on every live behaviour before any world object is
        // created.
        Engine.Frame();
        // A world name seen before gets its saved objects back, and any other name gets the six
        // default objects. For example, "world Home" after leaving Home restores Home as it was
        // left.
        if (saves.TryGetValue(name, out List<ZDO> saved))
            foreach (ZDO zdo in saved) ZNetScene.instance.CreateObject(zdo);
        else
        {
            // Four objects stand 40 units out along +x, +z, -x and -z. Two more stand at (20, 0,
            // 20) and (-20, 0, -20).
            Spawn("Haldor", new Vector3(40, 1, 0));
            Spawn("Hildir", new Vector3(0, 0, 40));
            Spawn("BogWitch", new Vector3(-40, 0, 0));
            Spawn("MWL_PlainsTavern1_Vendor", new Vector3(0, 0, -40));
            Spawn("Shopkeeper", new Vector3(20, 0, 20));
            Spawn("TravellingMerchant", new Vector3(-20, 0, -20));
        }
        if (!Player)
        {
            GameObject body = new("Player");
            Player = body.AddComponent<Player>();
            // First would throw without a woodwall prefab, but BuildAssets makes one
            // unconditionally.
            Player.AddKnownPiece(prefabs.First(p => p.name == "woodwall").GetComponent<Piece>());
        }
        // Every load, the first included, puts the player at the origin facing +z before
        // OnSpawned.
        Player.transform.position = Vector3.zero;
        Player.transform.localRotation = Quaternion.identity;
        Player.OnSpawned();
        Engine.Frame();
    }

    /// <summary>
    /// The copy is made at root level, not under _World, at the given world position. It wakes at
    /// once because a root object is active.
    /// </summary>
    private static void Spawn(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);

    /// <summary>
    /// Destroys the plug-in's manager object, as closing the game does.
    /// </summary>
    public static void Quit() => UnityEngine.Object.Destroy(Chainloader.ManagerObject);

    /// <summary>
    /// Returns the first live instance whose prefab name equals the argument, or null when none
    /// matches.
    /// </summary>
    private static GameObject Live(string prefab) =>
        ZNetScene.instance.m_instances.Select(v => v.gameObject).FirstOrDefault(g => Utils.GetPrefabName(g) == prefab);

    /// <summary>
    /// Handles one command per call. The first word picks the action and the second is its
    /// argument. goto, hover, use and look need a live instance of the named prefab; without one
    /// they print a notice and stop.
    /// </summary>
    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string arg = words.Length > 1 ? words[1] : "";
        GameObject target = words[0] is "goto" or "hover" or "use" or "look" ? Live(arg) : null;
        if (words[0] is "goto" or "hover" or "use" or "look" && !target)
        {
            Console.WriteLine($"No {arg} in this world.");
            return;
        }
        switch (words[0])
        {
            case "goto":
                // The player stands 2 units short of the target on z and faces +z, so the target
                // is straight ahead. For example, Haldor at (40, 1, 0) puts the player at (40, 1,
                // -2).
                Player.transform.position = target.transform.position + new Vector3(0, 0, -2);
                Player.transform.localRotation = Quaternion.identity;
                Engine.Frame();
                Console.WriteLine($"You stand by {arg}.");
                break;
            case "hover":
            case "use":
                Vector3 offset = target.transform.position - Player.transform.position;
                // Turns the player about y only, so height differences are ignored. From the
                // origin, Hildir at (0, 0, 40) gives atan2(0, 40) = 0 degrees, and Haldor at (40,
                // 1, 0) gives atan2(40, 0) = 90 degrees.
                Player.transform.localRotation = Quaternion.Euler(0, MathF.Atan2(offset.x, offset.z) * 180f / MathF.PI, 0);
                // A frame passes so the player's Update sees the new facing before GetHoverObject
                // is read.
                Engine.Frame();
                GameObject hover = Player.GetHoverObject();
                // use calls the first Interactable on the hovered object or one of its parents.
                // hover prints a Trader's hover text, or the prefab name when no Trader is found.
                if (!hover) Console.WriteLine("Nothing in sight.");
                else if (words[0] == "use") hover.GetComponentInParent<Interactable>()?.Interact(Player, false, false);
                else Console.WriteLine("Hover: " + (hover.GetComponentInParent<Trader>()?.GetHoverText() ?? Utils.GetPrefabName(hover)));
                break;
            case "pieces":
                Player.SetPlaceMode(Hammer);
                // Prints one line per available piece. The category name comes from a Jotunn
                // custom category with the same value, otherwise from the enum's own text.
                foreach (Piece piece in Hammer.m_availablePieces)
                    Console.WriteLine($"PIECE {piece.name} | {Localization.instance.Localize(piece.m_name)} | " +
                        $"{PieceManager.Instance.PieceCategories.FirstOrDefault(c => c.Value == piece.m_category).Key ?? piece.m_category.ToString()} | " +
                        $"enabled={piece.m_enabled} | {string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"))}");
                break;
            case "build":
                Build(arg, words);
                break;
            case "remove":
                // Every live instance of the prefab is tried. ToList snapshots m_instances first,
                // so destroying inside the loop cannot disturb the enumeration. Only instances
                // whose Piece has m_canBeRemoved set are destroyed; the rest are reported and
                // left.
                foreach (ZNetView view in ZNetScene.instance.m_instances.Where(v => Utils.GetPrefabName(v.gameObject) == arg).ToList())
                {
                    bool removable = view.GetComponent<Piece>()?.m_canBeRemoved == true;
                    Console.WriteLine($"{arg} at {view.transform.position}: " + (removable ? "removed." : "cannot be removed."));
                    if (removable) UnityEngine.Object.Destroy(view.gameObject);
                }
                break;
            case "sync":
                // Everything between the command and the last word is the key, and the last word
                // is the value. For example, "sync Trade Price 5" asks for key "Trade Price" =
                // "5". With fewer than three words nothing is sent and the refusal is printed.
                string key = string.Join(' ', words.Skip(1).SkipLast(1));
                bool taken = words.Length > 2 && SynchronizationManager.Instance.ReceiveConfigValue(key, words[^1]);
                Console.WriteLine(taken ? $"Server set {key} = {words[^1]}." : $"The server cannot set {key}.");
                break;
            case "look":
                // Covers every material on every active renderer under the target.
                foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
                    foreach (Material material in renderer.sharedMaterials)
                        Console.WriteLine($"LOOK {renderer.name}: {material.name} / {Describe(material.mainTexture as Texture2D)}");
                break;
            case "respawn":
                Player.OnSpawned();
                break;
            case "world":
                LoadWorld(arg);
                break;
            default:
                // Unknown commands go whole to the Terminal. quit never arrives here, because
                // Program stops reading before calling Run.
                console.TryRunCommand(line);
                break;
        }
    }

    /// <summary>
    /// Selects the piece (its placement ghost appears at the spot), lets a frame pass, then places it.
    /// </summary>
    private static void Build(string name, string[] words)
    {
        // Null both when the name is not a prefab and when the prefab has no Piece.
        Piece piece = ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>();
        if (!piece)
        {
            Console.WriteLine($"{name} is not a piece.");
            return;
        }
        // Words after the name are parsed with the invariant culture, so "1.5" reads the same
        // everywhere, and a non-number makes float.Parse throw. Exactly three numbers give the
        // place point. Any other count places it 3 units ahead, e.g. (0, 0, 3) for a player at the
        // origin facing +z.
        float[] at = words.Skip(2).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        Player.m_placePoint = at.Length == 3 ? new Vector3(at[0], at[1], at[2]) : Player.transform.position + Player.transform.forward * 3;
        Player.SetSelectedPiece(piece);
        Engine.Frame();
        // Requirements are checked before placement is tried, and both results are printed, so a
        // refused build shows whether the cost was the cause.
        bool known = Player.HaveRequirements(piece, Player.RequirementMode.CanBuild), placed = Player.TryPlacePiece(piece);
        Console.WriteLine($"Build {name}: requirements={known} placed={placed}");
        // Deselects and lets a frame pass, so the next command starts with no piece selected.
        Player.SetSelectedPiece(null);
        Engine.Frame();
    }

    /// <summary>
    /// A texture's name and three of its pixels: in a cloth region, a coloured detail, and outside.
    /// </summary>
    private static string Describe(Texture2D texture)
    {
        // Also covers a main texture that is missing or is not a Texture2D, since the caller's
        // as-cast then gives null.
        if (!texture) return "no texture";
        Color[] pixels = texture.GetPixels();
        // Reads pixel (x, y) at index y * width + x and prints each channel as two hex digits,
        // clamped to 0..1 and scaled to 0..255. Grey 0.5 gives 127.5, which MathF.Round takes to
        // the even 128, so #808080. The red detail (0.8, 0.1, 0.1) gives #CC1A1A.
        string Hex(int x, int y) => "#" + string.Concat(new[] { pixels[y * texture.width + x].r, pixels[y * texture.width + x].g,
            pixels[y * texture.width + x].b }.Select(c => ((int)MathF.Round(Math.Clamp(c, 0f, 1f) * 255)).ToString("X2")));
        // The three samples need a texture at least 2 pixels wide and 8 high, as the 8x8 outfit
        // texture is.
        return $"{texture.name} cloth={Hex(0, 0)} detail={Hex(1, 1)} plain={Hex(0, 7)}";
    }

    // ---- The game's assets: prefabs, items and locations, kept under an inactive holder ----

    private static void BuildAssets()
    {
        // Because the holder is inactive, components added anywhere under it never wake; only
        // copies placed outside it do.
        assets = new GameObject("_Assets");
        assets.SetActive(false);
        // One shader serves all three materials. Only Haldor's material gets a main texture, so
        // look prints "no texture" for the others.
        Shader shader = new() { name = "Custom/Creature" };
        haldorMaterial = new Material(shader) { name = "HaldorMat", mainTexture = OutfitTexture() };
        npcMaterial = new Material(shader) { name = "NpcMat" };
        woodMaterial = new Material(shader) { name = "WoodMat" };
        foreach ((string key, string word) in new[] { ("npc_haldor", "Haldor"), ("npc_hildir", "Hildir"), ("npc_tavernkeeper", "Tavern Keeper"),
                     ("piece_woodwall", "Wood wall"), ("msg_missingrequirement", "Missing requirements") })
            Localization.instance.m_translations[key] = word;

        // Order matters: Hammer lands at index 4, which is read back by index below.
        foreach (string item in new[] { "Coins", "FineWood", "Wood", "Stone", "Hammer" })
        {
            items.Add(Asset(item));
            items[^1].AddComponent<ItemDrop>();
        }
        Hammer = Asset("_HammerPieceTable").AddComponent<PieceTable>();
        items[4].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Hammer;
        GameObject wall = Networked("woodwall", woodMaterial, true);
        Piece wallPiece = wall.AddComponent<Piece>();
        wallPiece.m_name = "$piece_woodwall";
        wallPiece.m_resources = new[] { new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 2 } };
        Hammer.m_pieces.Add(wall);

        TraderPrefab("Haldor", "$npc_haldor", haldorMaterial, ("FineWood", 20), ("Stone", 5));
        TraderPrefab("Hildir", "$npc_hildir", npcMaterial, ("Wood", 2));
        TraderPrefab("BogWitch", "", npcMaterial, ("Stone", 8));
        TraderPrefab("MWL_PlainsTavern1_Vendor", "$npc_tavernkeeper", haldorMaterial, ("Wood", 3));
        TraderPrefab("TravellingMerchant", "Merchant", npcMaterial).AddComponent<Character>();
        Networked("Shopkeeper", npcMaterial, true).AddComponent<ShopStand>();
        // Each fire pit carries a Fireplace and a child named "Heat" with an EffectArea.
        foreach (string pit in new[] { "fire_pit_haldor", "fire_pit_hildir", "BogWitch_Fire_Pit" })
        {
            GameObject fire = Networked(pit, woodMaterial, true);
            fire.AddComponent<Fireplace>();
            Child(fire, "Heat").AddComponent<EffectArea>();
        }
        Networked("piece_chest_wood", woodMaterial, true).AddComponent<Container>();

        // Camps come last because each one copies prefabs by name, and First throws on a name not
        // built yet. Runestone_Ruins holds only a Haldor copy.
        Camp("Vendor_BlackForest", "Haldor", "fire_pit_haldor", "piece_chest_wood");
        Camp("Hildir_camp", "Hildir", "fire_pit_hildir");
        Camp("BogWitch_Camp", "BogWitch", "BogWitch_Fire_Pit");
        Camp("Runestone_Ruins", "Haldor");
    }

    private static ItemDrop Item(string name) => items.First(i => i.name == name).GetComponent<ItemDrop>();

    private static GameObject Asset(string name) => Child(assets, name);

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// A ZNetScene prefab with a collider and a visible body one unit wide and two high.
    /// </summary>
    private static GameObject Networked(string name, Material material, bool solid)
    {
        // Each networked prefab is persistent, so LoadWorld saves its live copies, and is listed
        // for every world's ZNetScene. Its body, centred at (0, 1, 0) with size (1, 2, 1), spans y
        // 0 to 2 above the object's origin.
        GameObject go = Asset(name);
        go.AddComponent<ZNetView>().m_persistent = true;
        if (solid) go.AddComponent<Collider>();
        Body(go, "Body", material, new Vector3(0, 1, 0), new Vector3(1, 2, 1));
        prefabs.Add(go);
        return go;
    }

    private static GameObject Body(GameObject parent, string name, Material material, Vector3 center, Vector3 size)
    {
        GameObject body = Child(parent, name);
        // The mesh carries only bounds, which is all Renderer.bounds reads.
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(center, size) };
        body.AddComponent<Renderer>().sharedMaterials = new[] { material };
        return body;
    }

    private static GameObject TraderPrefab(string name, string label, Material material, params (string item, int price)[] shop)
    {
        GameObject go = Networked(name, material, true);
        Trader trader = go.AddComponent<Trader>();
        trader.m_name = label;
        trader.m_randomGreets.Add("Welcome, traveller!");
        // Each (item, price) pair becomes a TradeItem pointing at that item's ItemDrop. An unknown
        // item name makes Item throw.
        trader.m_items.AddRange(shop.Select(s => new Trader.TradeItem { m_prefab = Item(s.item), m_name = s.item, m_price = s.price }));
        go.AddComponent<SnapToGround>();
        return go;
    }

    /// <summary>
    /// A location: its trader and networked pieces as copies of their prefabs, a tent, a lamp with
    /// only a trigger collider, and a shrub.
    /// </summary>
    private static void Camp(string name, params string[] networked)
    {
        GameObject camp = Asset(name);
        camp.AddComponent<Location>();
        for (int i = 0; i < networked.Length; i++)
        {
            // The copy sits under the inactive camp, so it does not wake. Instantiate adds
            // "(Clone)" to the name, and the next line restores the plain prefab name.
            GameObject copy = UnityEngine.Object.Instantiate(prefabs.First(p => p.name == networked[i]), camp.transform);
            copy.name = networked[i];
            // Copies stand 3 units apart on x: the Haldor camp's trader, fire pit and chest sit at
            // x = 0, 3 and 6.
            copy.transform.localPosition = new Vector3(i * 3, 0, 0);
        }
        Body(camp, "TraderTent", woodMaterial, new Vector3(1, 2, -2), new Vector3(4, 3, 4));
        Body(camp, "TraderLamp (2)", woodMaterial, new Vector3(0, 0.5f, 0), new Vector3(0.4f, 1, 0.4f)).AddComponent<Collider>().isTrigger = true;
        Body(camp, "shrub_02", woodMaterial, Vector3.zero, Vector3.one);
        locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>(camp) });
    }

    /// <summary>
    /// An 8x8 "Haldor_d": grey cloth with a saturated red detail at (1, 1) inside a cloth region.
    /// </summary>
    private static Texture2D OutfitTexture()
    {
        Texture2D texture = new(8, 8) { name = "Haldor_d" };
        Color[] pixels = Enumerable.Repeat(new Color(0.5f, 0.5f, 0.5f), 64).ToArray();
        // Index 9 is pixel (1, 1) in the row order y * 8 + x, the point that Describe samples as
        // detail.
        pixels[9] = new Color(0.8f, 0.1f, 0.1f);
        texture.SetPixels(pixels);
        return texture;
    }
}
