// Stand-in for the game's entities (Ascent.Entities): the kinds of things on a map, their
// renderer, and the shot and flight that the mod patches by these exact member names.
using System.Runtime.CompilerServices;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities;

public class EntityDec : Dec.Dec
{
    public Vector3 MeshOffset;
}

/// <summary>A colonist's kind.</summary>
public class HumanDec : EntityDec { }

public class AnimationTypeDec : Dec.Dec { }

public class ProjectileDec : EntityDec
{
    public float Speed = 100;
    /// <summary>A rocket carries its model; a bullet carries the game's BulletTrail.</summary>
    public bool Rocket;
}

public class AmmoDec : Dec.Dec
{
    public ProjectileDec ProjectileDec;
}

public class WeaponDec : EntityDec
{
    public AnimationTypeDec AnimationType;
    public AmmoDec Ammo;
}

public class Entity
{
    public Map Map;
    public EntityDec Dec;
    public string ShortNameOrLabel;
    public Vector3 Rotation;
    public bool IsSpawned;
    public MeshRenderer Renderer;
    private Vector3 _position;

    public Vector3 PositionWorld
    {
        get => _position;
        set
        {
            _position = value;
            Renderer?.Place(value);
        }
    }
}

public class Faction
{
    public static readonly Faction Player = new() { IsPlayer = true };
    public bool IsPlayer;
}

public class Human : Entity
{
    public Faction Faction;
}

public class Weapon : Entity
{
    public WeaponDec WeaponDec => (WeaponDec)Dec;
}

public class Attack
{
    private Entity attacker;

    protected Attack(Entity attacker) => this.attacker = attacker;
    protected Entity Attacker => attacker;
}

public class RangedAttack : Attack
{
    public Weapon Weapon;
    private Vector3 target;

    public RangedAttack(Entity attacker, Weapon weapon, Vector3 target) : base(attacker)
    {
        Weapon = weapon;
        this.target = target;
    }

    /// <summary>A round of the weapon's ammo at the shooter's muzzle, launched at the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireShot()
    {
        var dec = Weapon.WeaponDec.Ammo.ProjectileDec;
        var p = new Projectile { Dec = dec, ShortNameOrLabel = dec.DecName };
        Attacker.Map.Spawn(p, Attacker.Renderer.GetWeaponMuzzle().Origin,
            dec.Rocket ? new MeshInstance3D { Name = "Model" } : new Trail3D { Name = "BulletTrail" });
        p.LaunchAt(target, Weapon);
    }
}

public class Projectile : Entity
{
    private Vector3 velocity;
    private bool grounded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchAt(Vector3 target, Entity launcher)
        => velocity = (target - PositionWorld).Normalized() * ((ProjectileDec)Dec).Speed;

    /// <summary>Flies by its velocity. At the ground it stops there, is updated once more where it
    /// lies, then despawns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(double deltaTime)
    {
        if (grounded)
        {
            Map.Despawn(this);
            return;
        }
        var next = PositionWorld + velocity * (float)deltaTime;
        if (next.Y <= 0 && velocity.Y < 0)
        {
            next -= velocity * (next.Y / velocity.Y);
            grounded = true;
        }
        PositionWorld = next;
    }
}

/// <summary>An entity's node under the map's render node, with what is attached to it.</summary>
public class MeshRenderer
{
    private Entity entity;
    private MeshInstance3D RenderNode;
    private Node3D AttachedEffect;

    internal MeshRenderer(Entity entity, Node3D parent, Node3D attached)
    {
        this.entity = entity;
        RenderNode = new MeshInstance3D { Name = entity.ShortNameOrLabel };
        AttachedEffect = new Node3D { Name = "AttachedEffect" };
        parent.AddChild(RenderNode);
        RenderNode.AddChild(AttachedEffect);
        if (attached != null) AttachedEffect.AddChild(attached);
    }

    /// <summary>A held gun's muzzle: ahead of its holder at shoulder height, turned with it.</summary>
    public Transform3D GetWeaponMuzzle() => new()
        { Origin = entity.PositionWorld + Quaternion.FromEuler(entity.Rotation) * new Vector3(0.2f, 1.4f, -0.7f) };

    internal void Place(Vector3 at) => RenderNode.GlobalPosition = at;
    internal void Free() => RenderNode.QueueFree();
}

public class Trail3D : MeshInstance3D
{
    public bool TrailEnabled = true;
}
