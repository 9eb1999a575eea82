// Stand-in for the game's loop events, randomness and console (Mafi.Core.*). It is not the game:
// one handler list per event, a seeded random and the console command attribute and result.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mafi.Core.GameLoop
{
    public sealed class GameTime
    {
        public readonly long Frame;
        public GameTime(long frame) { Frame = frame; }
    }

    /// <summary>Handlers that run, in the order they were added, every time the event fires.</summary>
    public sealed class GameLoopEvent
    {
        private readonly List<(object Owner, Action<GameTime> Handler)> m_handlers = new List<(object, Action<GameTime>)>();

        public void AddNonSaveable<T>(T owner, Action<GameTime> handler) where T : class =>
            m_handlers.Add((owner, handler));

        public void RemoveNonSaveable<T>(T owner, Action<GameTime> handler) where T : class =>
            m_handlers.Remove((owner, handler));

        /// <summary>A handler removed while the event runs is not called afterwards.</summary>
        public void Invoke(GameTime time)
        {
            foreach (var entry in m_handlers.ToList())
                if (m_handlers.Contains(entry))
                    entry.Handler(time);
        }
    }

    public interface IGameLoopEvents
    {
        GameLoopEvent SyncUpdate { get; }
    }

    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class GameLoopEvents : IGameLoopEvents
    {
        private long m_frame;
        public GameLoopEvent SyncUpdate { get; } = new GameLoopEvent();

        public void RunSyncUpdate() => SyncUpdate.Invoke(new GameTime(++m_frame));
    }
}

namespace Mafi.Core
{
    /// <summary>Hands out random sources; non-sim ones are seeded by their owner's type.</summary>
    [GlobalDependency(RegistrationMode.AsSelf)]
    public sealed class RandomProvider
    {
        private sealed class SeededRandom : IRandom
        {
            private readonly Random m_random;
            public SeededRandom(int seed) { m_random = new Random(seed); }
            public float NextFloat() => (float)m_random.NextDouble();
            public AngleSlim NextAngleSlim() => AngleSlim.FromRaw((ushort)m_random.Next(0, 65536));
        }

        public IRandom GetNonSimRandomFor(object owner)
        {
            int seed = owner.GetType().FullName.Aggregate(17, (hash, c) => hash * 31 + c);
            return new SeededRandom(seed);
        }
    }
}

namespace Mafi.Core.Console
{
    /// <summary>Marks a method that the game's console runs by its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
    }

    public readonly struct GameCommandResult
    {
        public readonly bool IsSuccess;
        public readonly string Message;

        private GameCommandResult(bool isSuccess, string message)
        {
            IsSuccess = isSuccess;
            Message = message;
        }

        /// <summary>The console shows the message; closeConsole has no console window to close here.</summary>
        public static GameCommandResult Success(string message, bool closeConsole = true) => new GameCommandResult(true, message);

        public static GameCommandResult Error(string message) => new GameCommandResult(false, message);

        public override string ToString() => (IsSuccess ? "success: " : "error: ") + Message;
    }
}
