// Stand-in for RAGE Plugin Hook's entities (peds, vehicles, objects, blips) and their tasks.
// Not the real RAGE Plugin Hook: entities are records in a list; nothing moves on its own.
using System;
using System.Collections.Generic;
using System.Drawing;
using GameHost;

namespace Rage
{
    [Flags]
    public enum AnimationFlags
    {
        Loop = 1,
        StayInEndFrame = 2
    }

    [Flags]
    public enum VehicleDrivingFlags
    {
        FollowTraffic = 1,
        YieldToCrossingPedestrians = 2,
        DriveAroundVehicles = 4,
        DriveAroundPeds = 8,
        DriveAroundObjects = 16,
        RespectIntersections = 32
    }

    public enum LeaveVehicleFlags
    {
        None = 0
    }

    public enum Relationship
    {
        Hate
    }

    public class RelationshipGroup
    {
        internal readonly Dictionary<string, Relationship> Relations = new Dictionary<string, Relationship>();

        public RelationshipGroup(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public void SetRelationshipWith(RelationshipGroup other, Relationship relationship)
        {
            Relations[other.Name] = relationship;
        }
    }

    public class WeaponAsset
    {
        public WeaponAsset(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public static implicit operator WeaponAsset(string name) => new WeaponAsset(name);
    }

    public class AnimationDictionary
    {
        public AnimationDictionary(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public static implicit operator AnimationDictionary(string name) => new AnimationDictionary(name);
    }

    public abstract class Entity
    {
        private Vector3 _position;
        private bool _deleted;

        protected Entity(string kind, string model, Vector3 position, float heading, int health, bool inWorld = true)
        {
            Kind = kind;
            Model = model;
            _position = position;
            Heading = heading;
            Health = health;
            if (!inWorld) return;
            Id = World.NextId++;
            World.Entities.Add(this);
        }

        public int Id { get; }
        internal string Kind { get; }
        internal string Model { get; }
        public float Heading { get; set; }
        public int Health { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsPositionFrozen { get; set; }

        public virtual Vector3 Position
        {
            get => _position;
            set => _position = value;
        }

        // Heading 0 faces +Y; headings turn counter-clockwise.
        public Vector3 ForwardVector
        {
            get
            {
                double h = Heading * Math.PI / 180.0;
                return new Vector3((float)-Math.Sin(h), (float)Math.Cos(h), 0f);
            }
        }

        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            Vector3 forward = ForwardVector;
            var right = new Vector3(forward.Y, -forward.X, 0f);
            return Position + right * offset.X + forward * offset.Y + new Vector3(0f, 0f, offset.Z);
        }

        public bool Exists() => !_deleted;

        /// <summary>
        /// Only clears IsPersistent; the entity stays listed and Exists() stays true, while RAGE
        /// Plugin Hook hands a dismissed entity to the game to remove when it sees fit.
        /// </summary>
        public void Dismiss() => IsPersistent = false;

        public void Delete() => _deleted = true;
    }

    public class Ped : Entity
    {
        public Ped(string model, Vector3 position, float heading) : this(model, position, heading, true)
        {
        }

        internal Ped(string model, Vector3 position, float heading, bool inWorld)
            : base("ped", model, position, heading, 200, inWorld)
        {
            Tasks = new TaskInvoker(this);
            Inventory = new WeaponInventory();
            RelationshipGroup = new RelationshipGroup(inWorld ? "CIVILIAN" : "PLAYER");
        }

        public bool BlockPermanentEvents { get; set; }
        /// <summary>
        /// A stored flag that Health never changes here; in RAGE Plugin Hook IsDead is read-only
        /// and reflects the ped's real state.
        /// </summary>
        public bool IsDead { get; internal set; }
        public TaskInvoker Tasks { get; }
        public WeaponInventory Inventory { get; }
        public RelationshipGroup RelationshipGroup { get; set; }

        internal bool IsArrested { get; set; }
        internal Vehicle CurrentVehicle { get; set; }
        internal string Task { get; set; } = "none";

        public override Vector3 Position
        {
            get => CurrentVehicle != null ? CurrentVehicle.Position : base.Position;
            set
            {
                if (CurrentVehicle != null) CurrentVehicle.Position = value;
                else base.Position = value;
            }
        }

        public void Face(Entity target)
        {
            Vector3 d = target.Position - Position;
            Heading = (float)(Math.Atan2(-d.X, d.Y) * 180.0 / Math.PI);
        }

        /// <summary>
        /// seatIndex is ignored and no seat is tracked; RAGE Plugin Hook places the ped in that
        /// seat.
        /// </summary>
        public void WarpIntoVehicle(Vehicle vehicle, int seatIndex) => CurrentVehicle = vehicle;

        public bool IsInAnyVehicle(bool atGetIn) => CurrentVehicle != null;
    }

    public class Vehicle : Entity
    {
        internal readonly List<string> Damage = new List<string>();

        public Vehicle(string model, Vector3 position) : this(model, position, 0f)
        {
        }

        public Vehicle(string model, Vector3 position, float heading) : base("vehicle", model, position, heading, 1000)
        {
            EngineHealth = 1000f;
        }

        public float EngineHealth { get; set; }
        public bool IsEngineOn { get; set; }

        public Vector3 RearPosition => Position - ForwardVector * 2.5f;

        /// <summary>
        /// Only records a line in Damage; radius and amount are ignored, and the vehicle is not
        /// deformed as it is in RAGE Plugin Hook.
        /// </summary>
        public void Deform(Vector3 position, float radius, float amount) => Damage.Add("deformed at " + position);
    }

    public class Object : Entity
    {
        public Object(string model, Vector3 position) : base("object", model, position, 0f, 100)
        {
        }
    }

    public class Blip
    {
        private readonly Vector3 _position;
        private bool _deleted;

        public Blip(Entity entity)
        {
            Entity = entity;
            Add();
        }

        public Blip(Vector3 position, float radius)
        {
            _position = position;
            Radius = radius;
            Add();
        }

        internal int Id { get; private set; }
        public Color Color { get; set; } = Color.White;
        public float Alpha { get; set; } = 1f;
        public bool IsRouteEnabled { get; set; }

        internal Entity Entity { get; }
        internal float Radius { get; }
        internal Vector3 Position => Entity != null ? Entity.Position : _position;

        public bool Exists() => !_deleted;

        public void Delete() => _deleted = true;

        private void Add()
        {
            Id = World.NextId++;
            World.Blips.Add(this);
        }
    }

    public class WeaponInventory
    {
        public WeaponAsset EquippedWeapon { get; internal set; }

        /// <summary>
        /// ammoCount is ignored and nothing is kept unless equipNow is true; RAGE Plugin Hook adds
        /// the weapon to the inventory either way.
        /// </summary>
        public void GiveNewWeapon(WeaponAsset weapon, short ammoCount, bool equipNow)
        {
            if (equipNow) EquippedWeapon = weapon;
        }
    }

    // Tasks only set what the ped is doing; `look` shows it.
    public class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped)
        {
            _ped = ped;
        }

        public void Clear() => _ped.Task = "none";

        public void PlayAnimation(AnimationDictionary dictionary, string animationName, float blendInSpeed, AnimationFlags flags)
            => _ped.Task = "animation " + dictionary.Name + "/" + animationName;

        public void FightAgainst(Ped target) => _ped.Task = "fight " + Host.Name(target);

        public void Wander() => _ped.Task = "wander";

        /// <summary>
        /// The ped is in the vehicle at once; in RAGE Plugin Hook this task first walks the ped to
        /// the vehicle.
        /// </summary>
        public void EnterVehicle(Vehicle vehicle, int seatIndex)
        {
            _ped.CurrentVehicle = vehicle;
            _ped.Task = "enter vehicle " + Host.Name(vehicle);
        }

        public void LeaveVehicle(LeaveVehicleFlags flags)
        {
            Vehicle vehicle = _ped.CurrentVehicle;
            _ped.CurrentVehicle = null;
            if (vehicle != null) _ped.Position = vehicle.GetOffsetPosition(new Vector3(-2f, 0f, 0f));
            _ped.Task = "leave vehicle";
        }

        public void PutHandsUp(int duration, Ped facing) => _ped.Task = "hands up";

        public void CruiseWithVehicle(Vehicle vehicle, float speed, VehicleDrivingFlags flags)
            => _ped.Task = "cruise in " + Host.Name(vehicle) + " at " + speed + " m/s";

        public void Cower(int duration) => _ped.Task = "cower";
    }
}
