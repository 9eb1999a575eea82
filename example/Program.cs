using System;
using System.IO;

namespace ObraTor.Example
{
    /// <summary>Loads the mod as the game does, then runs one typed line after another.</summary>
    public static class Program
    {
        public static void Main()
        {
            using (ExampleSession session = new ExampleSession(Console.Out))
            {
                for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
                    session.Execute(line);
            }
        }
    }
}
