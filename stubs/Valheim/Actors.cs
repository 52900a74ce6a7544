// Stand-in for the game's actors and world pieces: Character, Humanoid, Player, Ship, Leviathan, Door, WearNTear, Switch, hover/use interfaces, effects and camera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
}

/// Effect prefabs spawned together (sounds print themselves as they start).
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        return m_effectPrefabs.Where(e => e.m_prefab != null)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
    }
}

public class HitData
{
    public float m_damage;
    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

/// The player: its inventory, its messages, the deck it stands on (and rides along with) and the rudder it holds.
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    // The local player's inventory outlives the world, as the game's player profile does.
    private static byte[] s_profile;
    private Queue<Vector3> m_steering;
    private bool m_steeredLastFrame;
    private Ship m_shipControl;
    private Ship m_deck;
    private Vector3 m_deckOffset, m_placed;
    private Quaternion m_deckTurn;
    // What the use key's ray may hit, ships included.
    private int m_interactMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "terrain", "vehicle");
        m_steering = new Queue<Vector3>();
        s_players.Add(this);
        if (m_localPlayer != null) return;
        m_localPlayer = this;
        if (s_profile != null && ObjectDB.instance != null) m_inventory.Load(new ZPackage(s_profile));
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer != this) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        s_profile = pkg.GetArray();
        m_localPlayer = null;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool insertFirst = false)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, insertFirst);
        else MessageHud.Print(type, msg, amount);
    }

    /// False while a window or prompt has the keyboard.
    public bool TakeInput()
    {
        return !(InventoryGui.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
            || Console.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus()));
    }

    public Ship GetControlledShip() => m_shipControl;
    public Ship GetStandingOnShip() => m_deck;

    /// Takes the rudder (the host's `helm`); the ship's record becomes this player's to drive.
    public void StartShipControl(Ship ship)
    {
        m_shipControl = ship;
        if (ship != null && ship.m_nview != null) ship.m_nview.ClaimOwnership();
    }

    public void StopShipControl() => m_shipControl = null;

    /// Steering input at the rudder for one frame (the host's `steer`); each gets its own frame with a release after it.
    public void Steer(float x, float z) => m_steering.Enqueue(new Vector3(x, 0f, z));

    private void Update()
    {
        Ride();
        if (this != m_localPlayer) return;
        ZInput.Latch();
        Vector3 dir = Vector3.zero;
        if (!m_steeredLastFrame && m_steering.Count > 0) dir = m_steering.Dequeue();
        m_steeredLastFrame = dir != Vector3.zero;
        if (m_shipControl != null) m_shipControl.ApplyControlls(TakeInput() ? dir : Vector3.zero);
    }

    private void FixedUpdate() => Ride();
    private void LateUpdate() => Ride();

    /// Keeps the player where it stood on the deck as the ship moves, unless something else moved the player since.
    private void Ride()
    {
        if (m_deck != null && transform.position == m_placed)
        {
            transform.SetPositionAndRotation(m_deck.transform.TransformPoint(m_deckOffset), m_deck.transform.rotation * m_deckTurn);
        }
        m_deck = Ship.Under(transform.position);
        if (m_shipControl != null && m_shipControl != m_deck) StopShipControl();
        if (m_deck != null)
        {
            m_deckOffset = m_deck.transform.InverseTransformPoint(transform.position);
            m_deckTurn = Quaternion.Inverse(m_deck.transform.rotation) * transform.rotation;
        }
        m_placed = transform.position;
    }
}

/// A ship on the water: sail and paddles, rudder, water drag, the water line and grounding in shallows.
public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    // The notches the helm steps through with forward and back.
    private static readonly Speed[] Notches = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };

    public static List<IMonoUpdater> Instances { get; } = new();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    public List<Player> m_players = new();
    public Speed m_speed = Speed.Stop;
    public float m_rudder;
    public float m_rudderValue;
    public float m_rudderSpeed = 1f;
    // Velocity change a fixed step at full sail in a storm from astern: 2.5 m/s², which the quadratic water drag holds
    // at 10 m/s (top speed grows with the square root of the force).
    public float m_sailForceFactor = 0.05f;
    public float m_waterDrag = 0.025f;
    public float m_sideDrag = 2f;
    public float m_paddleSpeed = 2f;
    // Yaw in rad/s per m/s of way at full rudder: a rudder needs water flowing past it.
    public float m_turnRate = 0.08f;
    public float m_draft = 1.5f;
    public Vector3 m_sailForce;
    public Vector3 m_windChangeVelocity;
    private bool m_forwardPressed, m_backwardPressed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_players = new List<Player>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        return player == null ? null : Instances.Cast<Ship>().FirstOrDefault(s => s != null && s.IsPlayerInBoat(player));
    }

    /// The ship whose deck the point stands on.
    public static Ship Under(Vector3 point) => Instances.Cast<Ship>().FirstOrDefault(s => s != null && s.OnBoard(point, 0.6f));

    /// Within the float collider's footprint, from `below` under the water line to the mast top.
    public bool OnBoard(Vector3 point, float below)
    {
        if (m_floatCollider == null) return false;
        Vector3 local = m_floatCollider.transform.InverseTransformPoint(point) - m_floatCollider.center;
        Vector3 half = m_floatCollider.size * 0.5f;
        float up = point.y - transform.position.y;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && up > -below && up < 12f;
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
    public bool HaveControllingPlayer() => m_players.Any(p => p != null && p.GetControlledShip() == this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_players.Clear();
        m_players.AddRange(Player.s_players.Where(p => p != null && OnBoard(p.transform.position, 3f)));
        if (m_body == null || !IsOwner()) return;

        float dt = fixedDeltaTime;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        forward.Normalize();
        if (m_speed == Speed.Full || m_speed == Speed.Half)
        {
            m_body.AddForce(GetSailForce(m_speed == Speed.Full ? 1f : 0.5f, dt), ForceMode.VelocityChange);
        }
        else
        {
            // The sail is furled.
            m_sailForce = m_windChangeVelocity = Vector3.zero;
        }
        Vector3 velocity = m_body.linearVelocity;
        float along = Vector3.Dot(velocity, forward);
        Vector3 side = velocity - forward * along;
        side.y = 0f;
        // Paddling, which needs someone at the helm, pulls toward about 2 m/s ahead or astern.
        if ((m_speed == Speed.Slow || m_speed == Speed.Back) && HaveControllingPlayer())
        {
            m_body.AddForce(forward * ((m_speed == Speed.Slow ? m_paddleSpeed : -m_paddleSpeed) - along), ForceMode.Acceleration);
        }
        along -= Mathf.Sign(along) * Mathf.Min(Mathf.Abs(along), m_waterDrag * along * along * dt);
        side *= Mathf.Max(0f, 1f - m_sideDrag * dt);

        Vector3 pos = m_body.position;
        float water = ZoneSystem.WaterLevel;
        if (HullMeetsTerrain())
        {
            float halfLength = m_floatCollider != null ? m_floatCollider.size.z * 0.5f : 5f;
            float halfBeam = m_floatCollider != null ? m_floatCollider.size.x * 0.5f : 2f;
            // A keel end in water shallower than the draft stops the hull going that way, and bounces it back a little.
            if (along > -0.2f && Shallow(pos + forward * halfLength, water)) along = -0.2f;
            else if (along < 0.2f && Shallow(pos - forward * halfLength, water)) along = 0.2f;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            float across = Vector3.Dot(side, right);
            if ((across > 0f && Shallow(pos + right * halfBeam, water)) || (across < 0f && Shallow(pos - right * halfBeam, water))) side = Vector3.zero;
        }
        m_body.linearVelocity = forward * along + side;

        float turn = m_rudderValue * Mathf.Clamp(along, -3f, 8f) * m_turnRate;
        float spin = m_body.angularVelocity.y;
        m_body.angularVelocity = new Vector3(0f, spin + (turn - spin) * Mathf.Min(1f, 2f * dt), 0f);

        // The hull rides level on the water line.
        m_body.position = new Vector3(pos.x, water, pos.z);
        m_body.rotation = Quaternion.Euler(0f, m_body.rotation.eulerAngles.y, 0f);
    }

    /// A plain wind from astern, half a storm, fills the sail.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        Vector3 forward = transform.forward;
        forward.y = 0f;
        Vector3 target = forward.normalized * (m_sailForceFactor * sailSize * 0.5f);
        m_sailForce = Vector3.SmoothDamp(m_sailForce, target, ref m_windChangeVelocity, 1f, 99f, dt);
        return m_sailForce;
    }

    /// The helmsman's input: forward and back step the speed a notch per press, sideways moves the rudder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 dir)
    {
        bool forward = dir.z > 0.5f, back = dir.z < -0.5f;
        int notch = Array.IndexOf(Notches, m_speed);
        if (forward && !m_forwardPressed) notch++;
        if (back && !m_backwardPressed) notch--;
        m_speed = Notches[Mathf.Clamp(notch, 0, Notches.Length - 1)];
        m_forwardPressed = forward;
        m_backwardPressed = back;
        m_rudder = dir.x;
        m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * m_rudderSpeed * Time.deltaTime, -1f, 1f);
    }

    /// Ghosted hulls (all solid colliders on layers that ignore terrain) pass over the shallows.
    private bool HullMeetsTerrain()
    {
        int terrain = LayerMask.NameToLayer("terrain");
        return GetComponentsInChildren<Collider>().Any(c => !c.isTrigger && c != m_floatCollider
            && !Physics.GetIgnoreLayerCollision(c.gameObject.layer, terrain));
    }

    private bool Shallow(Vector3 point, float water) =>
        WorldGenerator.instance != null && WorldGenerator.instance.GetHeight(point.x, point.z) > water - m_draft;
}

public class Leviathan : MonoBehaviour
{
}

/// A door worked by its `UseDoor` RPC; the drawbridge kind raises its hinged part upright and lowers it flat.
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_checkGuardStone = true;
    // The hinged part; by default the child carrying the Rigidbody.
    public GameObject m_doorObject;
    public float m_openAngle = 90f;
    public float m_swingSpeed = 30f;
    public ZNetView m_nview;
    private float m_angle = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_doorObject == null)
        {
            Rigidbody hinge = GetComponentInChildren<Rigidbody>();
            if (hinge != null) m_doorObject = hinge.gameObject;
        }
        if (m_nview != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
    }

    /// Swings the hinge toward the state in the record; a freshly loaded door starts where its record says.
    private void Update()
    {
        if (m_doorObject == null || m_nview == null || !m_nview.IsValid()) return;
        float want = m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0 ? m_openAngle : 0f;
        m_angle = m_angle < 0f ? want : Mathf.MoveTowards(m_angle, want, m_swingSpeed * Time.deltaTime);
        m_doorObject.transform.localRotation = Quaternion.Euler(-m_angle, 0f, 0f);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => GetHoverName() + "\n[E] Use";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_keyItem != null && (user == null || !user.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)))
        {
            (user as Player)?.Message(MessageHud.MessageType.Center, "Locked");
            return true;
        }
        m_nview.InvokeRPC("UseDoor", !alt);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// Health of a built piece or hull, kept in its record; at 0 the record and the object go.
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// This process owns every record, so the damage RPC is delivered here at once.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}

/// Something used by hand; the plug-in only strips it from what it copies.
public class Switch : MonoBehaviour
{
}

/// A ward: inside an enabled one, building and working doors are refused.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_enabled = true;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => a != null && a.m_enabled && a.isActiveAndEnabled && Vector3.Distance(a.transform.position, point) < a.m_radius + radius);
}

/// The cartography table's map reading and writing (nothing of it is modelled beyond its presence).
public class MapTable : MonoBehaviour
{
}

public class GuidePoint : MonoBehaviour
{
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // What the camera may not pass through, ships included.
    public LayerMask m_blockCameraMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
