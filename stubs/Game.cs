/*
 * Stand-in for the game's own classes, which cannot run here: the fan trap, hurt collider, player,
 * tumble and physics objects under the names and members by which FanControl patches and reads
 * them, doing a plain version of their work, and a small level as the game spawns one.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class FanTrap : MonoBehaviour
{
    private HurtCollider hurtCollider;
    private PhysGrabObject physgrabobject;
    private float fanBladeMaxSpeed = 10f;

    /// <summary>
    /// The speed the blades turn at, which Update spins up to fanBladeMaxSpeed.
    /// </summary>
    public float BladeSpeed { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        hurtCollider = GetComponent<HurtCollider>();
        physgrabobject = GetComponent<PhysGrabObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        BladeSpeed = fanBladeMaxSpeed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
    }
}

public class HurtCollider : MonoBehaviour
{
    public float playerHitForce = 10f;
    public float playerTumbleForce = 5f;
    public float physHitForce = 8f;

    /// <summary>
    /// A player is hurt; any other physics object, a tumbling player's body among them, is pushed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        PlayerAvatar player = other.GetComponentInParent<PlayerAvatar>();
        PhysGrabObject body = other.GetComponentInParent<PhysGrabObject>();
        if (player) PlayerHurt(player);
        else if (body) PhysObjectHurt(body, transform.position, physHitForce);
    }

    /// <summary>
    /// Pushes the player away from the collider and makes it tumble.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar player)
    {
        Vector3 away = (player.transform.position - transform.position).normalized;
        player.velocity += away * playerHitForce;
        player.tumble.TumbleRequest(true, false);
        player.tumble.TumbleForce(away * playerTumbleForce);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PhysObjectHurt(PhysGrabObject physGrabObject, Vector3 from, float force)
    {
        physGrabObject.velocity += (physGrabObject.transform.position - from).normalized * force;
        return true;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerTumble tumble;
    public bool isDisabled;
    public Vector3 velocity;
}

public class PlayerAvatarCollision : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}

/// <summary>
/// A requested tumble begins on the next Update and lasts a second, or as long as an override says.
/// Its body is pushed by TumbleForce.
/// </summary>
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public float overrideTime;
    public int impactHurtDamage;
    private bool tumbleRequested;
    private float tumbleUntil;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        tumbleRequested = isTumbling;
    }

    public void TumbleOverrideTime(float time)
    {
        overrideTime = time;
        tumbleUntil = Time.time + time;
    }

    public void ImpactHurtSet(float time, int damage)
    {
        impactHurtDamage = damage;
    }

    public void TumbleForce(Vector3 force)
    {
        physGrabObject.velocity += force;
    }

    private void Update()
    {
        if (tumbleRequested && !isTumbling)
        {
            isTumbling = true;
            tumbleUntil = Time.time + 1f;
        }
        else if (isTumbling && Time.time >= tumbleUntil)
        {
            isTumbling = false;
        }
        tumbleRequested = false;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Vector3 velocity;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionStay(Collision collision)
    {
    }
}

public static class SemiFunc
{
    /// <summary>
    /// Not the game's: the stand-in's setting for a local player who joined someone else's lobby.
    /// </summary>
    public static bool LobbyGuest;

    public static bool IsMasterClientOrSingleplayer() => !LobbyGuest;
}

/// <summary>
/// Not the game's: a level as the game spawns one. A fan, another trap's hurt collider, a player with
/// its collision and its tumble, and an item, each with a collider; the cursor locked and hidden.
/// </summary>
public sealed class Level
{
    public FanTrap Fan;
    public HurtCollider FanWind;
    public PhysGrabObjectImpactDetector FanDetector;
    public HurtCollider OtherTrap;
    public PlayerAvatar Player;
    public PlayerAvatarCollision PlayerCollision;
    public PlayerTumble Tumble;
    public PhysGrabObject Item;

    public static Level Load()
    {
        Level level = new Level();
        PhysGrabObject fanBody = Spawn<PhysGrabObject>("Fan", Vector3.zero);
        level.FanWind = fanBody.gameObject.AddComponent<HurtCollider>();
        level.FanDetector = fanBody.gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        level.FanDetector.physGrabObject = fanBody;
        level.Fan = fanBody.gameObject.AddComponent<FanTrap>();
        level.OtherTrap = Spawn<HurtCollider>("Other trap", new Vector3(0f, 0f, -4f));
        Vector3 standing = new Vector3(2f, 0f, 0f);
        level.Player = Spawn<PlayerAvatar>("Player", standing);
        level.PlayerCollision = Spawn<PlayerAvatarCollision>("Player collision", standing);
        level.PlayerCollision.PlayerAvatar = level.Player;
        level.Tumble = Spawn<PlayerTumble>("Player tumble", standing);
        level.Tumble.playerAvatar = level.Player;
        level.Tumble.physGrabObject = Spawn<PhysGrabObject>("Player tumble body", standing, level.Tumble.transform);
        level.Player.tumble = level.Tumble;
        level.Item = Spawn<PhysGrabObject>("Item", new Vector3(0f, 0f, 2f));
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        return level;
    }

    private static T Spawn<T>(string name, Vector3 position, Transform parent = null) where T : Component, new()
    {
        GameObject spawned = new GameObject(name);
        spawned.transform.position = position;
        spawned.transform.parent = parent;
        spawned.AddComponent<Collider>();
        return spawned.AddComponent<T>();
    }
}
