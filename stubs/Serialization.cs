// Stand-in for the game's save serialization (Mafi.Serialization). It is not the game's format:
// a plain binary stream with the class, delayed data, resolved member and init-after-load steps
// that the mod uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi.Core.Prototypes;

namespace Mafi.Serialization
{
    public enum InitPriority
    {
        Low,
        Normal,
        High,
    }

    public sealed class BlobWriter
    {
        private readonly BinaryWriter m_writer;
        private readonly Dictionary<object, int> m_written = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private readonly Queue<Action> m_delayed = new Queue<Action>();

        public BlobWriter(Stream stream) { m_writer = new BinaryWriter(stream); }

        public void WriteInt(int value) => m_writer.Write(value);
        public void WriteFloat(float value) => m_writer.Write(value);
        public void WriteString(string value) => m_writer.Write(value ?? "");

        /// <summary>
        /// Writes a reference to the object; true only the first time, when its data must follow.
        /// </summary>
        public bool TryStartClassSerialization<T>(T value) where T : class
        {
            if (value == null)
            {
                WriteInt(0);
                return false;
            }

            if (m_written.TryGetValue(value, out int id))
            {
                WriteInt(id);
                return false;
            }

            id = m_written.Count + 1;
            m_written.Add(value, id);
            WriteInt(id);
            return true;
        }

        /// <summary>The data is written after the current object, when the queue is drained.</summary>
        public void EnqueueDataSerialization(object value, Action<object, BlobWriter> action) =>
            m_delayed.Enqueue(() => action(value, this));

        public void FlushDelayed()
        {
            while (m_delayed.Count > 0)
                m_delayed.Dequeue()();
            m_writer.Flush();
        }
    }

    public sealed class BlobReader
    {
        private readonly BinaryReader m_reader;
        private readonly DependencyResolver m_resolver;
        private readonly Dictionary<int, object> m_read = new Dictionary<int, object>();
        private readonly Queue<Action> m_delayed = new Queue<Action>();
        private readonly List<Action> m_resolvedMembers = new List<Action>();
        private readonly List<(InitPriority Priority, Action Init)> m_initAfterLoad = new List<(InitPriority, Action)>();

        public BlobReader(Stream stream, DependencyResolver resolver)
        {
            m_reader = new BinaryReader(stream);
            m_resolver = resolver;
        }

        public ProtosDb ProtosDb => m_resolver.Resolve<ProtosDb>();

        public int ReadInt() => m_reader.ReadInt32();
        public float ReadFloat() => m_reader.ReadSingle();
        public string ReadString() => m_reader.ReadString();

        /// <summary>
        /// Reads a reference; true only when the object is new, created with its private constructor,
        /// and its data must be read.
        /// </summary>
        public bool TryStartClassDeserialization<T>(out T value) where T : class
        {
            int id = ReadInt();
            if (id == 0)
            {
                value = null;
                return false;
            }

            if (m_read.TryGetValue(id, out object existing))
            {
                value = (T)existing;
                return false;
            }

            value = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            m_read.Add(id, value);
            return true;
        }

        public void EnqueueDataDeserialization(object value, Action<object, BlobReader> action) =>
            m_delayed.Enqueue(() => action(value, this));

        /// <summary>Once everything is read, the named field gets the resolver's instance of the type.</summary>
        public void RegisterResolvedMember<T>(T owner, string fieldName, Type type, bool mustExist = false)
        {
            FieldInfo field = typeof(T).GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(typeof(T).Name, fieldName);
            m_resolvedMembers.Add(() =>
            {
                object value;
                try
                {
                    value = m_resolver.Resolve(type);
                }
                catch (InvalidOperationException) when (!mustExist)
                {
                    value = null;
                }

                field.SetValue(owner, value);
            });
        }

        /// <summary>After the resolved members, the named method runs, higher priorities first.</summary>
        public void RegisterInitAfterLoad<T>(T owner, string methodName, InitPriority priority)
        {
            MethodInfo method = typeof(T).GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(T).Name, methodName);
            m_initAfterLoad.Add((priority, () => method.Invoke(owner, null)));
        }

        public void FlushDelayed()
        {
            while (m_delayed.Count > 0)
                m_delayed.Dequeue()();
        }

        /// <summary>Sets the resolved members, then runs the init-after-load methods.</summary>
        public void FinishLoading()
        {
            foreach (Action resolve in m_resolvedMembers)
                resolve();
            foreach (var init in m_initAfterLoad.OrderByDescending(i => i.Priority).ToList())
                init.Init();
        }
    }
}
