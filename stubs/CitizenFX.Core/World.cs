// Stand-in for the GTA V world as FiveM's C# scripts see it: entities by handle, the player and its ped,
// and Debug output. What a player would see is printed by Runtime.Print, one line each.
namespace CitizenFX.Core
{
    using System;
    using System.Globalization;
    using System.Linq;

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3(0, 0, 0);

        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector3 v && v == this;

        public override int GetHashCode() => (X, Y, Z).GetHashCode();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", X, Y, Z);
    }

    // Not part of FiveM's API: one entity of the small world.
    public class EntityState
    {
        public string Model;
        public int Hash;
        public Vector3 Position;
        public float Heading;
        public bool Dead;
        public bool Frozen;
        public int AttachedTo;
        public string Animation;
    }

    public struct Model
    {
        public Model(int hash) { Hash = hash; }

        public int Hash { get; }
    }

    public abstract class Entity
    {
        protected Entity(int handle) { Handle = handle; }

        public int Handle { get; }

        internal EntityState State => Runtime.Entities[Handle];

        public Model Model => new Model(State.Hash);

        public Vector3 Position => State.Position;

        public float Heading => State.Heading;

        public bool IsDead => State.Dead;

        public bool IsAlive => !IsDead;

        public bool IsPositionFrozen { get => State.Frozen; set => State.Frozen = value; }
    }

    public sealed class Prop : Entity
    {
        public Prop(int handle) : base(handle) { }
    }

    public sealed class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }

        public bool IsInMeleeCombat => false; // nobody fights in the small world

        public Tasks Task => new Tasks(this);
    }

    public class Tasks
    {
        readonly Ped ped;

        public Tasks(Ped ped) { this.ped = ped; }

        public void ClearAll() => ped.State.Animation = null;

        public void ClearAllImmediately() => ClearAll();

        /// <summary>
        /// Sets the heading at once and ignores duration; the game turns the ped over that time.
        /// </summary>
        public void TurnTo(Entity target, int duration)
        {
            Vector3 to = target.Position - ped.Position;
            ped.State.Heading = (float)(Math.Atan2(-to.X, to.Y) * 180 / Math.PI);
        }
    }

    public class Player
    {
        public string Handle => "1";

        public Ped Character => Game.PlayerPed;

        public void TriggerEvent(string eventName, params object[] args) => Runtime.Send(false, eventName, args);
    }

    public static class Game
    {
        public static Player Player { get; } = new Player();

        public static Ped PlayerPed => new Ped(Runtime.PlayerPedHandle);
    }

    public static class World
    {
        /// <summary>
        /// Returns every entity except the player's ped, whatever its kind; the game returns only
        /// objects.
        /// </summary>
        public static Prop[] GetAllProps() =>
            Runtime.Entities.Keys.Where(h => h != Runtime.PlayerPedHandle).Select(h => new Prop(h)).ToArray();
    }

    public static class Debug
    {
        public static void WriteLine(string message) => Runtime.Print(message);
    }
}
