// Stand-in for Valheim, the game and host, which is not rebuilt: the game types the plug-in names,
// with the methods its Harmony patches target, doing the game's part in a small single-player world
// on flat ground at height 0. Nothing is drawn, there is no network and no inventory; what the game
// would show goes to standard output. Methods the plug-in patches are kept from being inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour { }
public class Humanoid : Character { }
public class Petable : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class Location : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class TimedDestruction : MonoBehaviour { }
public class Aoe : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public static class Utils
{
    /// <summary>
    /// The name up to the first space or bracket: "Haldor(Clone)" and "TraderLamp (2)" give the
    /// names of their prefabs.
    /// </summary>
    public static string GetPrefabName(GameObject go) => Regex.Replace(go.name, @"[ (].*$", "");
}

public class Localization
{
    public static Localization instance = new();
    public readonly Dictionary<string, string> m_translations = new();

    /// <summary>
    /// Replaces each "$key" with its translation; an unknown key stays as it is.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);
    private static bool cheat;

    static Terminal() => new ConsoleCommand("devcommands", "Toggles cheats", args =>
    {
        cheat = !cheat;
        args.Context.AddString("Devcommands: " + cheat);
    });

    public bool IsCheatsEnabled() => cheat;
    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>
    /// Runs a typed line as the console does: the first word names the command.
    /// </summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.action(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command " + args[0]);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string command, description;
        public readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action) =>
            (this.command, this.description, this.action, commands[command]) = (command, description, action, this);
    }
}

public class ZDO
{
    public string m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_creator;
    public bool Persistent;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Set by the game before it instantiates an object for a ZDO it loaded, or for a ghost that
    /// gets none (m_forceDisableInit).
    /// </summary>
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || !ZNetScene.instance) return;
        m_zdo = m_initZDO ?? new ZDO { m_prefab = Utils.GetPrefabName(gameObject), Persistent = m_persistent };
        m_initZDO = null;
        ZNetScene.instance.m_instances.Add(this);
    }

    private void OnDestroy() => ZNetScene.instance?.m_instances.Remove(this);
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "";
    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
    public bool IsDedicated() => false;

    /// <summary>
    /// Stable for a world's name, so one world keeps its UID across loads.
    /// </summary>
    public long GetWorldUID() => m_worldName.Aggregate(1469598103934665603L, (h, c) => (h ^ c) * 1099511628211L) & long.MaxValue;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public readonly List<ZNetView> m_instances = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    /// <summary>
    /// Builds the object a loaded ZDO stands for.
    /// </summary>
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Instantiate(GetPrefab(zdo.m_prefab), zdo.m_position, zdo.m_rotation);
    }

    /// <summary>
    /// Leaving the world: every networked object goes, then the scene itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.ToArray()) Destroy(view.gameObject);
        instance = null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new();
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine($"Zone system started with {m_locations.Count} locations.");

    public class ZoneLocation
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }
}

public class SnapToGround : MonoBehaviour
{
    private void Start() => Snap();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Snap()
    {
        Vector3 position = transform.position;
        transform.position = new Vector3(position.x, 0f, position.z);
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Flags]
    public enum UsageTagFlags { None = 0 }

    public string m_name = "", m_description = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Sprite m_icon;
    public bool m_enabled = true, m_canRotate = true, m_canBeRemoved = true, m_groundOnly, m_groundPiece, m_notOnWood,
        m_notOnTiltingSurface, m_clipEverything, m_noInWater, m_allowedInDungeons;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    private long m_creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    /// <summary>
    /// A piece loaded with the world takes its creator from its ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) m_creator = view.GetZDO().m_creator;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().m_creator = uid;
    }

    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public readonly List<Piece> m_availablePieces = new();

    /// <summary>
    /// Fills the build menu: every enabled piece whose name the player knows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
            if (prefab && prefab.GetComponent<Piece>() is { m_enabled: true } piece
                && (noPlacementCost || knownRecipies.Contains(piece.m_name)))
                m_availablePieces.Add(piece);
    }
}

public class Trader : MonoBehaviour, Interactable
{
    public string m_name = "";
    public float m_greetRange = 5f;
    public List<string> m_randomGreets = new();
    public List<TradeItem> m_items = new();
    private bool m_didGreet;

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public string m_name = "";
        public int m_price;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>
    /// Greets once as the player comes within the greet range, and again after the player has left it.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool near = player && (player.transform.position - transform.position).sqrMagnitude < m_greetRange * m_greetRange;
        if (near && !m_didGreet) Say(m_randomGreets, "Greet");
        m_didGreet = near;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Say(List<string> texts, string trigger) =>
        Console.WriteLine($"{Utils.GetPrefabName(gameObject)} ({trigger}): {Localization.instance.Localize(texts.FirstOrDefault() ?? "...")}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name) + " [E] Trade";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Console.WriteLine($"Store of {Utils.GetPrefabName(gameObject)}: " + string.Join(", ",
            GetAvailableItems().Select(i => $"{(i.m_prefab ? i.m_prefab.name : i.m_name)} for {i.m_price} coins")));
        return true;
    }

    public List<TradeItem> GetAvailableItems() => m_items;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new();
    /// <summary>
    /// Where the player aims: the placement ghost stands there.
    /// </summary>
    public Vector3 m_placePoint;
    private readonly HashSet<string> m_knownRecipes = new();
    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private GameObject m_placementGhost, m_hovering;
    private const float MaxHoverDistance = 50f;

    private void Awake() => m_localPlayer = this;
    public long GetPlayerID() => 1;
    public GameObject GetHoverObject() => m_hovering;
    public void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Message(MessageHud.MessageType.Center, "Welcome to " + ZNet.instance?.m_worldName);

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {Localization.instance.Localize(msg)}");

    private void Update() => FindHoverObject(out m_hovering, out Character _);

    /// <summary>
    /// The nearest collider within a few degrees of where the player faces.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        Vector3 eye = transform.position, forward = transform.forward;
        hover = FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Where(c => c.enabled && !c.GetComponentInParent<Player>() && c.gameObject != m_placementGhost)
            .Select(c => (c.gameObject, offset: c.transform.position - eye))
            .Where(h => h.offset.sqrMagnitude < MaxHoverDistance * MaxHoverDistance && Cos(h.offset, forward) > 0.99f)
            .OrderBy(h => h.offset.sqrMagnitude).Select(h => h.gameObject).FirstOrDefault();
        hoverCreature = hover ? hover.GetComponentInParent<Character>() : null;
    }

    private static float Cos(Vector3 offset, Vector3 forward)
    {
        Vector3 flat = new(offset.x, 0, offset.z);
        return flat.sqrMagnitude < 1e-6f ? 1f : (flat.x * forward.x + flat.z * forward.z) / MathF.Sqrt(flat.sqrMagnitude);
    }

    /// <summary>
    /// Taking up a build tool: its pieces fill the build menu.
    /// </summary>
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    private void UpdateAvailablePiecesList() => m_buildPieces?.UpdateAvailable(m_knownRecipes, this, false, false);

    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        SetupPlacementGhost();
    }

    /// <summary>
    /// The ghost is an instance of the selected piece named as its prefab, with no ZDO.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (!m_selectedPiece) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(m_selectedPiece.gameObject, m_placePoint, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = m_selectedPiece.name;
    }

    /// <summary>
    /// The stand-in has no inventory, so a known piece has its requirements.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode) => m_knownRecipes.Contains(piece.m_name);

    /// <summary>
    /// Places a copy of the piece where the ghost stands, as the player's build input does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!m_placementGhost || !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        GameObject placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>
    /// An asset loaded on demand: Asset is there only while a Load is not yet released.
    /// </summary>
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T asset;
        private int loads;
        public SoftReference(T asset) => this.asset = asset;
        public bool IsValid => asset;
        public string name => asset ? asset.name : "";
        public T Asset => loads > 0 ? asset : null;
        public int LoadCount => loads;
        public void Load() => loads++;
        public void Release() => loads = Math.Max(0, loads - 1);
    }
}
