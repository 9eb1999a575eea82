using System.Collections.Generic;
using System.IO;
using ObraTor.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObraTor.Tests
{
    /// <summary>Runs lines through the example, as a player types them, and returns what it printed.</summary>
    internal static class ExampleRun
    {
        public static string Lines(params string[] lines)
        {
            StringWriter output = new StringWriter();
            using (ExampleSession session = new ExampleSession(output))
            {
                foreach (string line in lines)
                    session.Execute(line);
            }

            return output.ToString();
        }

        /// <summary>One list of lines from lines and arrays of lines.</summary>
        public static string[] Concat(params object[] parts)
        {
            List<string> lines = new List<string>();
            foreach (object part in parts)
            {
                if (part is string line)
                    lines.Add(line);
                else
                    lines.AddRange((string[])part);
            }

            return lines.ToArray();
        }

        /// <summary>The output after the last "show" line.</summary>
        public static string LastShow(string output) => output.Substring(output.LastIndexOf("grid: "));
    }
}
