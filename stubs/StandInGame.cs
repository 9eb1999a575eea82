// Stand-in for the game itself: the base protos, the dependency resolver with the game's and the
// mods' global dependencies, the frame loop, the console and the save. It is not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mafi.Base;
using Mafi.Core.Console;
using Mafi.Core.GameLoop;
using Mafi.Core.Prototypes;
using Mafi.Serialization;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace Mafi.Core.Game
{
    public sealed class StandInGame
    {
        private readonly List<Assembly> m_assemblies = new List<Assembly>();

        public readonly ProtosDb ProtosDb = new ProtosDb();
        public readonly DependencyResolverBuilder DependencyBuilder = new DependencyResolverBuilder();

        public DependencyResolver Resolver { get; private set; }

        /// <summary>The base protos are in place and the game's own dependencies registered.</summary>
        public StandInGame()
        {
            BaseProtos.Register(ProtosDb);
            DependencyBuilder.RegisterInstance(ProtosDb);
            AddAssembly(typeof(StandInGame).Assembly);
        }

        /// <summary>Registers every [GlobalDependency] class of a mod's assembly.</summary>
        public void AddAssembly(Assembly assembly)
        {
            m_assemblies.Add(assembly);
            DependencyBuilder.RegisterAllGlobalDependencies(assembly);
        }

        public DependencyResolver BuildResolver() => Resolver = DependencyBuilder.BuildAndClear();

        /// <summary>The active tool's input, the camera's input, then every SyncUpdate handler.</summary>
        public void RunFrame()
        {
            Resolver.Resolve<UnityInputMgr>().ActiveController?.InputUpdate();
            Resolver.Resolve<CameraController>().InputUpdate();
            Resolver.Resolve<GameLoopEvents>().RunSyncUpdate();
            Input.EndFrame();
        }

        /// <summary>Runs the [ConsoleCommand] method of that name of the resolved class that declares it.</summary>
        public GameCommandResult RunConsoleCommand(string name, params string[] args)
        {
            foreach (Type type in Resolver.RegisteredTypes)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || method.GetCustomAttribute<ConsoleCommandAttribute>() == null)
                    continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != args.Length)
                    return GameCommandResult.Error(name + " takes " + parameters.Length + " arguments.");
                object[] values = parameters.Select((p, i) => Convert.ChangeType(args[i], p.ParameterType,
                    System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                try
                {
                    return (GameCommandResult)method.Invoke(Resolver.Resolve(type), values);
                }
                catch (TargetInvocationException ex)
                {
                    return GameCommandResult.Error(ex.InnerException.Message);
                }
            }

            return GameCommandResult.Error("Unknown command: " + name);
        }

        /// <summary>Writes every resolved global dependency that has a static Serialize(T, BlobWriter).</summary>
        public void Save(Stream stream)
        {
            BlobWriter writer = new BlobWriter(stream);
            foreach (object instance in Resolver.ResolvedInstances.ToList())
            {
                Type type = instance.GetType();
                MethodInfo serialize = type.GetMethod("Serialize", BindingFlags.Static | BindingFlags.Public,
                    new[] { type, typeof(BlobWriter) });
                if (serialize == null)
                    continue;
                writer.WriteString(type.FullName);
                serialize.Invoke(null, new[] { instance, writer });
                writer.FlushDelayed();
            }

            writer.WriteString("");
            writer.FlushDelayed();
        }

        /// <summary>
        /// Reads a save into this fresh game: the objects are handed to the resolver in place of new
        /// ones, then their resolved members are set and their init-after-load methods run.
        /// </summary>
        public void Load(Stream stream)
        {
            Scene.Unload();
            BlobReader reader = new BlobReader(stream, Resolver);
            for (string typeName = reader.ReadString(); typeName != ""; typeName = reader.ReadString())
            {
                Type type = m_assemblies.Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidDataException("Unknown saved type " + typeName + ".");
                MethodInfo deserialize = type.GetMethod("Deserialize", BindingFlags.Static | BindingFlags.Public,
                    new[] { typeof(BlobReader) });
                object instance = deserialize.Invoke(null, new object[] { reader });
                reader.FlushDelayed();
                Resolver.SetInstance(instance);
            }

            reader.FinishLoading();
        }
    }
}
