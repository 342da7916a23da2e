// Stands in for the game's own classes (global namespace): characters, players, tamed creatures and
// saddles, portals and dungeon doors, network records owned locally, the zone and environment
// singletons, water, HUD and localization. Each does the least that lets the plugin run.
//
// Host setup: create the plain singletons first (new ZDOMan(), new ZNetScene(), new ZNet(),
// new ZoneSystem(), new EnvMan(), new Chat()); Localization.instance is created on first use;
// MessageHud and Hud are components (new GameObject("Hud").AddComponent<MessageHud>()).
// A character is new GameObject(prefabName).AddComponent<Character/Player>(): its Awake adds the
// missing ZNetView, CapsuleCollider and Rigidbody; then set transform.position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = new();

    public ZNetView m_nview;
    public CapsuleCollider m_collider;
    public Rigidbody m_body;
    /// <summary>Host API: whether the creature is tamed.</summary>
    public bool m_tamed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>() ?? gameObject.AddComponent<CapsuleCollider>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        gameObject.layer = LayerMask.NameToLayer("character");
        s_characters.Add(this);
    }

    /// <summary>The live characters (players too) whose GameObject is active, in spawn order.</summary>
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(character => character == null);
        return s_characters.FindAll(character => character.gameObject.activeInHierarchy);
    }

    public bool IsTamed() => m_tamed;
    public bool IsOwner() => m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public float GetRadius() => m_collider.radius;
    public float GetHeight() => m_collider.height;
    public void InvalidateCachedLiquidDepth() { }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    private const float TeleportSeconds = 1f;
    internal static readonly List<Player> s_players = new();

    /// <summary>Set by Awake to the first player spawned while it is null; the host may set it.</summary>
    public static Player m_localPlayer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    /// <summary>Host API: dead or not (OnDeath sets it).</summary>
    public bool m_dead;
    /// <summary>Host API: defaults to the player's ZDO id.</summary>
    public long m_playerID;
    private bool m_teleporting;
    private float m_teleportTimer;
    private IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = GetZDOID().ID;
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(player => player == null);
        return s_players;
    }

    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    /// <summary>Dungeon interiors sit high above the world: inside means above y = 4000.</summary>
    public bool InInterior() => transform.position.y > 4000f;
    public string GetPlayerName() => name;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleportable(bool allowAllItems) => true;
    public IDoodadController GetDoodadController() => m_doodadController;

    /// <summary>The player now rides (controls) the doodad; Sadle.Interact calls this.</summary>
    public void StartDoodadControl(IDoodadController controller)
    {
        StopDoodadControl();
        m_doodadController = controller;
        if (controller is Sadle sadle) sadle.m_user = this;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController is Sadle sadle && sadle.m_user == this) sadle.m_user = null;
        m_doodadController = null;
    }

    /// <summary>Starts a teleport that UpdateTeleport finishes a second later; false while one runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateAttach();
        UpdateDoodadControls(dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < TeleportSeconds) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        m_teleporting = false;
    }

    /// <summary>A rider sits on the saddle's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAttach()
    {
        if (m_doodadController != null && m_doodadController.IsValid()) transform.position = m_doodadController.GetPosition();
    }

    /// <summary>Lets go of a doodad that is no longer valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDoodadControls(float dt)
    {
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => s_players.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => m_dead = true;
}

public class Tameable : MonoBehaviour
{
    public float m_unsummonDistance;
    /// <summary>Host API: the name the player gave the creature (null or empty when unnamed).</summary>
    public string m_tamedName;

    public string GetText() => m_tamedName;
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Players and tamed creatures are on one side, untamed creatures on the other.</summary>
    public static bool IsEnemy(Character a, Character b) => (a is Player || a.IsTamed()) != (b is Player || b.IsTamed());
}

public class MonsterAI : BaseAI
{
    /// <summary>Host API: whether the creature is alerted.</summary>
    public bool m_alerted;
    private GameObject m_followTarget;

    public GameObject GetFollowTarget() => m_followTarget;
    public void SetFollowTarget(GameObject target) => m_followTarget = target;
    public bool IsAlerted() => m_alerted;
}

public interface IDoodadController
{
    bool IsValid();
    Component GetControlledComponent();
    Vector3 GetPosition();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>A saddle on (or under) a creature; Interact makes the user ride it.</summary>
public class Sadle : MonoBehaviour, IDoodadController, Interactable
{
    internal Player m_user;

    public bool IsValid() => this != null && GetControlledComponent() != null;
    public Component GetControlledComponent() => this == null ? null : GetComponentInParent<Character>();
    public Vector3 GetPosition() => transform.position;
    public bool HaveValidUser() => m_user != null;
    public bool IsLocalUser() => m_user != null && m_user == Player.m_localPlayer;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user is not Player player || !IsValid() || (m_user != null && m_user != player)) return false;
        player.StartDoodadControl(this);
        return true;
    }
}

/// <summary>A portal. Host API: m_target (the linked portal), m_tag, m_nview.m_prefabName.</summary>
public class TeleportWorld : MonoBehaviour
{
    private const float ExitDistance = 2f;

    public Transform m_proximityRoot;
    public float m_activationRange = 5f;
    public bool m_allowAllItems;
    public TeleportWorld m_target;
    public string m_tag = "";
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_proximityRoot = transform;
    }

    private void Update() => UpdatePortal();

    public bool HaveTarget() => m_target != null;
    public string GetText() => m_tag;

    /// <summary>Sends the player to a point just in front of the linked portal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!HaveTarget() || !player.IsTeleportable(m_allowAllItems)) return;
        var exit = m_target.transform;
        player.TeleportTo(exit.position + exit.rotation * Vector3.forward * ExitDistance, exit.rotation, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal() { }
}

/// <summary>The portal's trigger; the host calls OnTriggerEnter with the collider that touches it.</summary>
public class TeleportWorldTrigger : MonoBehaviour
{
    public TeleportWorld m_teleportWorld;

    private void Awake() => m_teleportWorld = GetComponentInParent<TeleportWorld>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider colliderIn)
    {
        var player = colliderIn.GetComponentInParent<Player>();
        if (player == null || player != Player.m_localPlayer || m_teleportWorld == null) return;
        m_teleportWorld.Teleport(player);
    }
}

/// <summary>A dungeon door. Host API: m_targetPoint (where it leads).</summary>
public class Teleport : MonoBehaviour
{
    public Transform m_targetPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || character is not Player player) return false;
        return player.TeleportTo(m_targetPoint.position, m_targetPoint.rotation, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider collider)
    {
        var player = collider.GetComponentInParent<Player>();
        if (player != null && player == Player.m_localPlayer) Interact(player, false, false);
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A network record, owned locally unless the host clears m_owned.</summary>
public class ZDO
{
    internal static uint s_nextID;
    private readonly Dictionary<int, object> m_values = new();

    public readonly ZDOID m_uid;
    public bool m_owned = true;

    internal ZDO()
    {
        m_uid = new ZDOID(ZDOMan.SessionID, ++s_nextID);
        ZDOMan.instance?.Add(this);
    }

    public void SetPosition(Vector3 position) { }
    public void SetRotation(Quaternion rotation) { }
    public bool IsOwner() => m_owned;
    /// <summary>Host API: stores a value read by GetBool/GetLong (e.g. "CreatureCarry_Carried".GetStableHashCode()).</summary>
    public void Set(int hash, object value) => m_values[hash] = value;
    public bool GetBool(int hash) => m_values.TryGetValue(hash, out var value) && value is true;
    public long GetLong(int hash) => m_values.TryGetValue(hash, out var value) && value is long number ? number : 0L;
}

/// <summary>Keeps every ZDO created while it exists, also after its object is destroyed (unloaded).</summary>
public class ZDOMan
{
    internal const long SessionID = 1L;
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();

    public ZDOMan() => instance = this;

    internal void Add(ZDO zdo) => m_objects[zdo.m_uid] = zdo;
    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out var zdo) ? zdo : null;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Host API: the prefab name; Awake sets it to the GameObject's name when empty.</summary>
    public string m_prefabName;
    private ZDO m_zdo;

    private void Awake()
    {
        if (string.IsNullOrEmpty(m_prefabName)) m_prefabName = gameObject.name;
        m_zdo = new ZDO();
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public string GetPrefabName() => m_prefabName;
    public void ClaimOwnership() => m_zdo.m_owned = true;
}

public class ZNetScene
{
    public static ZNetScene instance;
    /// <summary>Host API: prefabs (e.g. inactive GameObjects carrying a Character).</summary>
    public List<GameObject> m_prefabs = new();

    public ZNetScene() => instance = this;

    public GameObject FindInstance(ZDOID id)
    {
        foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view.IsValid() && view.GetZDO().m_uid == id) return view.gameObject;
        }
        return null;
    }
}

public class ZNet
{
    public static ZNet instance;

    public ZNet() => instance = this;
}

/// <summary>Terrain is the flat ground at Physics.GroundHeight; solid surfaces are found by raycasts.</summary>
public class ZoneSystem
{
    public static ZoneSystem instance;
    public int m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public ZoneSystem() => instance = this;

    public float GetGroundHeight(Vector3 p) => Physics.GroundHeight;

    /// <summary>The solid floor within 1000 m below a point 1 m above p.</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        var found = Physics.Raycast(p + Vector3.up, Vector3.down, out var hit, 1000f, m_solidRayMask, QueryTriggerInteraction.Ignore);
        height = found ? hit.point.y : 0f;
        return found;
    }

    /// <summary>The top solid surface below a point 1000 m above p.</summary>
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        var top = Mathf.Max(p.y, Physics.GroundHeight) + 1000f;
        var found = Physics.Raycast(new Vector3(p.x, top, p.z), Vector3.down, out var hit, 3000f, m_solidRayMask, QueryTriggerInteraction.Ignore);
        height = found ? hit.point.y : 0f;
        normal = found ? hit.normal : Vector3.up;
        go = null;
        return found;
    }
}

public class EnvSetup
{
    public string m_name;
}

public class EnvMan
{
    public static EnvMan instance;
    /// <summary>Host API: set m_currentEnv.m_name (e.g. "Basement").</summary>
    public EnvSetup m_currentEnv = new() { m_name = "Clear" };

    public EnvMan() => instance = this;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

/// <summary>Water over a horizontal box centred on the object: m_size is its extent along x and z, its surface the object's height.</summary>
public class WaterVolume : MonoBehaviour
{
    private static readonly List<WaterVolume> s_instances = new();

    public Vector2 m_size = new(10f, 10f);

    public static List<WaterVolume> Instances => s_instances;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    public float GetWaterSurface(Vector3 point, float waveFactor)
    {
        var center = transform.position;
        var inside = Mathf.Abs(point.x - center.x) <= m_size.x / 2f && Mathf.Abs(point.z - center.z) <= m_size.y / 2f;
        return inside ? center.y : -10000f;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_messageText;
    /// <summary>Host API: every message shown, in order.</summary>
    public readonly List<(MessageType Type, string Text)> Shown = new();

    private void Awake()
    {
        instance = this;
        m_messageText = CreateHudText(transform, "MessageText");
    }

    public void ShowMessage(MessageType type, string text) => Shown.Add((type, text));

    /// <summary>A text under its own canvas (1920x1080) under the owner.</summary>
    internal static TMP_Text CreateHudText(Transform owner, string name)
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(owner, false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        var text = new GameObject(name, typeof(RectTransform), typeof(TMP_Text));
        text.transform.SetParent(canvas.transform, false);
        return text.GetComponent<TMP_Text>();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;

    private void Awake()
    {
        instance = this;
        m_hoverName = MessageHud.CreateHudText(transform, "HoverName");
    }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new();

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each known $key, then $1, $2, ... with the words.</summary>
    public string Localize(string text, params string[] words)
    {
        var result = Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
        for (var i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), words[i]);
        return result;
    }

    internal static void Reset() => s_instance = null;
}

public class Chat
{
    public static Chat instance;
    /// <summary>Host API.</summary>
    public bool m_hasFocus;

    public Chat() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

// The host may set m_visible on these to stand for an open menu.
public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class StringExtensionMethods
{
    /// <summary>A deterministic hash (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

/// <summary>Resets the game's statics; PlayerLoop.Reset calls it after destroying every object.</summary>
internal static class StandInWorld
{
    internal static void Reset()
    {
        Character.s_characters.Clear();
        Player.s_players.Clear();
        Player.m_localPlayer = null;
        ZDO.s_nextID = 0;
        ZDOMan.instance = null;
        ZNetScene.instance = null;
        ZNet.instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        Chat.instance = null;
        MessageHud.instance = null;
        Hud.instance = null;
        Localization.Reset();
        WaterVolume.Instances.Clear();
        Menu.m_visible = InventoryGui.m_visible = Console.m_visible = TextInput.m_visible = false;
    }
}
