// Stand-in for the game's core assembly (namespace Mafi): the value types, options, log and
// dependency injection that the mod uses. It is not the game; it only does what the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Mafi
{
    /// <summary>Fixed point number with 16 fractional bits.</summary>
    public readonly struct Fix32 : IEquatable<Fix32>
    {
        public const int FractionBits = 16;
        public readonly int RawValue;

        public Fix32(int rawValue) { RawValue = rawValue; }

        public static Fix32 FromFloat(float value) => new Fix32((int)Math.Round(value * (1 << FractionBits)));
        public static Fix32 FromInt(int value) => new Fix32(value << FractionBits);

        public float ToFloat() => RawValue / (float)(1 << FractionBits);
        public static Fix32 operator -(Fix32 a) => new Fix32(-a.RawValue);
        public int ToIntFloored() => RawValue >> FractionBits;

        public static bool operator ==(Fix32 a, Fix32 b) => a.RawValue == b.RawValue;
        public static bool operator !=(Fix32 a, Fix32 b) => a.RawValue != b.RawValue;
        public bool Equals(Fix32 other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Fix32 other && Equals(other);
        public override int GetHashCode() => RawValue;
        public override string ToString() => ToFloat().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A percentage; 100% is 1.0. Kept in thousandths of a percent.</summary>
    public readonly struct Percent : IEquatable<Percent>
    {
        private const int RawPerPercent = 1000;
        public readonly int RawValue;

        private Percent(int rawValue) { RawValue = rawValue; }

        public static readonly Percent Hundred = FromPercent(100f);

        public static Percent FromPercent(float percent) => new Percent((int)Math.Round(percent * RawPerPercent));
        public float ToFloat() => RawValue / (100f * RawPerPercent);
        public static Percent operator *(Percent a, Percent b) => new Percent((int)((long)a.RawValue * b.RawValue / (100L * RawPerPercent)));
        public bool Equals(Percent other) => RawValue == other.RawValue;
        public override bool Equals(object obj) => obj is Percent other && Equals(other);
        public override int GetHashCode() => RawValue;
        public override string ToString() => (RawValue / (float)RawPerPercent).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    public static class PercentExtensions
    {
        /// <summary>A whole-number percentage: 110.Percent() is 110%.</summary>
        public static Percent Percent(this int percent) => Mafi.Percent.FromPercent(percent);
        public static Percent Percent(this float percent) => Mafi.Percent.FromPercent(percent);
    }

    public static class NumberExtensions
    {
        public static Fix32 ToFix32(this float value) => Fix32.FromFloat(value);
        public static RelTile1f Tiles(this double value) => new RelTile1f(Fix32.FromFloat((float)value));
        public static ThicknessTilesF TilesThick(this double value) => new ThicknessTilesF(Fix32.FromFloat((float)value));
        public static Quantity Quantity(this int value) => new Quantity(value);
        public static Duration Seconds(this int value) => new Duration(value * Duration.TicksPerSecond);
    }

    public readonly struct Quantity
    {
        public readonly int Value;
        public Quantity(int value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public readonly struct Duration
    {
        public const int TicksPerSecond = 10;
        public readonly int Ticks;
        public Duration(int ticks) { Ticks = ticks; }
        public float Seconds => Ticks / (float)TicksPerSecond;
        public override string ToString() => Seconds + " s";
    }

    public readonly struct VersionSlim
    {
    }

    public readonly struct Vector2i : IEquatable<Vector2i>
    {
        public readonly int X;
        public readonly int Y;
        public Vector2i(int x, int y) { X = x; Y = y; }
        public bool Equals(Vector2i other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
        public override int GetHashCode() => X * 7919 + Y;
        public override string ToString() => "(" + X + ", " + Y + ")";
    }

    public readonly struct Vector3f
    {
        public readonly Fix32 X, Y, Z;
        public Vector3f(Fix32 x, Fix32 y, Fix32 z) { X = x; Y = y; Z = z; }
    }

    public readonly struct Aabb
    {
        public readonly Vector3f Min, Max;
        public Aabb(Vector3f min, Vector3f max) { Min = min; Max = max; }
    }

    public readonly struct RelTile1f
    {
        public readonly Fix32 Value;
        public RelTile1f(Fix32 value) { Value = value; }
        public float ToFloat() => Value.ToFloat();
        public override string ToString() => Value.ToString();
    }

    public readonly struct RelTile2f
    {
        public readonly RelTile1f X, Y;
        public RelTile2f(RelTile1f x, RelTile1f y) { X = x; Y = y; }
        public override string ToString() => "(" + X + ", " + Y + ")";
    }

    public readonly struct ThicknessTilesF
    {
        public readonly Fix32 Value;
        public ThicknessTilesF(Fix32 value) { Value = value; }
        public static readonly ThicknessTilesF Zero = default;
        public static readonly ThicknessTilesF Half = new ThicknessTilesF(Fix32.FromFloat(0.5f));
        public static ThicknessTilesF FromFraction(long numerator, long denominator) =>
            new ThicknessTilesF(new Fix32((int)((numerator << Fix32.FractionBits) / denominator)));
        public override string ToString() => Value.ToString();
    }

    public readonly struct HeightTilesF
    {
        public readonly Fix32 Value;
        public HeightTilesF(Fix32 value) { Value = value; }
        public override string ToString() => Value.ToString();
    }

    public readonly struct Tile2i : IEquatable<Tile2i>
    {
        public readonly int X;
        public readonly int Y;
        public Tile2i(int x, int y) { X = x; Y = y; }
        public static bool operator ==(Tile2i a, Tile2i b) => a.Equals(b);
        public static bool operator !=(Tile2i a, Tile2i b) => !a.Equals(b);
        public bool Equals(Tile2i other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Tile2i other && Equals(other);
        public override int GetHashCode() => X * 65537 + Y;
        public override string ToString() => "(" + X + ", " + Y + ")";
    }

    public readonly struct Tile2iIndex
    {
        public readonly int Value;
        public Tile2iIndex(int value) { Value = value; }
    }

    public readonly struct Tile2f
    {
        public readonly Fix32 X;
        public readonly Fix32 Y;
        public Tile2f(Fix32 x, Fix32 y) { X = x; Y = y; }
        public Tile2i Tile2i => new Tile2i(X.ToIntFloored(), Y.ToIntFloored());
        public Tile3f ExtendHeight(HeightTilesF height) => new Tile3f(X, Y, height);
        public override string ToString() => "(" + X + ", " + Y + ")";
    }

    public readonly struct Tile3f
    {
        public readonly Fix32 X;
        public readonly Fix32 Y;
        public readonly HeightTilesF Height;
        public Tile3f(Fix32 x, Fix32 y, HeightTilesF height) { X = x; Y = y; Height = height; }
    }

    /// <summary>An angle where a full turn is 65536.</summary>
    public readonly struct AngleSlim
    {
        public readonly ushort Raw;
        private AngleSlim(ushort raw) { Raw = raw; }
        public static readonly AngleSlim Zero = default;
        public static AngleSlim FromRaw(ushort raw) => new AngleSlim(raw);
        public static AngleSlim FromDegrees(int degrees) => new AngleSlim((ushort)(((long)degrees * 65536 / 360) & 0xFFFF));
        public float RadiansAsFloat => Raw * (float)(2 * Math.PI / 65536);
        public float Degrees => Raw * 360f / 65536;
        public override string ToString() => Degrees.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " deg";
    }

    public interface IRandom
    {
        float NextFloat();
        AngleSlim NextAngleSlim();
    }

    public static class MafiMath
    {
        public static bool IsNearZero(float value) => Math.Abs(value) < 1e-6f;
    }

    public readonly struct ColorRgba
    {
        public readonly uint Rgba;
        public ColorRgba(int rgb, int a = 255) { Rgba = ((uint)rgb << 8) | (uint)(a & 0xFF); }
        public override string ToString() => "#" + Rgba.ToString("X8");
    }

    public readonly struct Option<T>
    {
        private readonly T m_value;
        public readonly bool HasValue;
        private Option(T value) { m_value = value; HasValue = value != null; }
        public static Option<T> Some(T value) => new Option<T>(value);
        public static readonly Option<T> None = default;
        public T Value => HasValue ? m_value : throw new InvalidOperationException("Option has no value.");
        public T ValueOrNull => m_value;
    }

    public static class Log
    {
        /// <summary>Where the stand-in game prints log lines; the console by default.</summary>
        public static TextWriter Output = Console.Out;
        public static void Info(string message) => Output.WriteLine("[info] " + message);
        public static void Warning(string message) => Output.WriteLine("[warning] " + message);
    }

    [Flags]
    public enum RegistrationMode
    {
        AsSelf = 1,
        AsAllInterfaces = 2,
        AsEverything = AsSelf | AsAllInterfaces,
    }

    /// <summary>Marks a class that the game registers in its dependency resolver.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class GlobalDependencyAttribute : Attribute
    {
        public readonly RegistrationMode Mode;
        /// <summary>
        /// This stub ignores onlyInDebug and onlyInDevMode, so a marked class is registered in
        /// every build, unlike the game, which keeps such classes to debug builds or dev mode.
        /// </summary>
        public GlobalDependencyAttribute(RegistrationMode mode, bool onlyInDebug = false, bool onlyInDevMode = false)
        {
            Mode = mode;
        }
    }

    /// <summary>Asks the resolver for a fresh instance of T instead of the shared one.</summary>
    public sealed class NewInstanceOf<T> where T : class
    {
        public readonly T Instance;
        public NewInstanceOf(T instance) { Instance = instance; }
    }

    public sealed class DependencyResolverBuilder
    {
        private readonly Dictionary<Type, Type> m_registrations = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

        /// <summary>Registers every [GlobalDependency] class of the assembly, as its attribute says.</summary>
        public void RegisterAllGlobalDependencies(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                GlobalDependencyAttribute attribute = type.GetCustomAttribute<GlobalDependencyAttribute>();
                if (attribute == null)
                    continue;
                if ((attribute.Mode & RegistrationMode.AsSelf) != 0)
                    m_registrations[type] = type;
                if ((attribute.Mode & RegistrationMode.AsAllInterfaces) != 0)
                    foreach (Type iface in type.GetInterfaces())
                        m_registrations[iface] = type;
            }
        }

        public void RegisterInstance(object instance)
        {
            m_instances[instance.GetType()] = instance;
            m_registrations[instance.GetType()] = instance.GetType();
        }

        public DependencyResolver BuildAndClear() => new DependencyResolver(m_registrations, m_instances);
    }

    /// <summary>Creates one instance of each registered class on first use, by constructor injection.</summary>
    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, Type> m_registrations;
        private readonly Dictionary<Type, object> m_instances;
        private readonly HashSet<Type> m_beingCreated = new HashSet<Type>();

        internal DependencyResolver(Dictionary<Type, Type> registrations, Dictionary<Type, object> instances)
        {
            m_registrations = new Dictionary<Type, Type>(registrations);
            m_instances = new Dictionary<Type, object>(instances);
        }

        /// <summary>The instances created or handed in so far, in no particular order.</summary>
        public IEnumerable<object> ResolvedInstances => m_instances.Values.Distinct();

        public IEnumerable<Type> RegisteredTypes => m_registrations.Values.Distinct();

        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>Hands in an instance (a loaded one) in place of the one the resolver would create.</summary>
        public void SetInstance(object instance) => m_instances[instance.GetType()] = instance;

        public object Resolve(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NewInstanceOf<>))
            {
                object fresh = Create(type.GetGenericArguments()[0]);
                return Activator.CreateInstance(type, fresh);
            }

            if (!m_registrations.TryGetValue(type, out Type implementation))
                throw new InvalidOperationException("No dependency registered for " + type.Name + ".");

            if (m_instances.TryGetValue(implementation, out object instance))
                return instance;

            instance = Create(implementation);
            m_instances[implementation] = instance;
            return instance;
        }

        private object Create(Type type)
        {
            if (!m_beingCreated.Add(type))
                throw new InvalidOperationException("Dependency cycle at " + type.Name + ".");
            try
            {
                ConstructorInfo constructor = type.GetConstructors()
                    .OrderByDescending(c => c.GetParameters().Length)
                    .First();
                object[] arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
                return constructor.Invoke(arguments);
            }
            finally
            {
                m_beingCreated.Remove(type);
            }
        }
    }
}

namespace Mafi.Collections
{
    public class Lyst<T> : List<T>
    {
    }

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;
        internal ImmutableArray(T[] items) { m_items = items; }
        public int Length => m_items == null ? 0 : m_items.Length;
        public T this[int index] => m_items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? Array.Empty<T>())).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
        public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());
    }
}
