using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Brimerel.Prometheus.Service
{
    /// <summary>
    /// Compiles help mappings, which tie the help ids of the user interface to topics of the help file.
    /// Source "&lt;name&gt;.hmap": one "helpId=topic" per line, blank lines and lines starting with '#'
    /// ignored, every id once. Compiled "&lt;name&gt;.hmx" beside it: the number of pairs (Int32), then
    /// each pair as two strings (BinaryWriter, UTF-8), sorted by id.
    /// </summary>
    internal static class HelpMapper
    {
        /// <summary>
        /// Compile the mapping files in the folder <paramref name="path"/> (or the one file it names);
        /// returns how many were compiled. Faulty files are left out and, if verbose, reported.
        /// </summary>
        public static int Compile(string path, bool verbose)
        {
            int count = 0;
            try
            {
                foreach (string file in File.Exists(path) ? new[] { path } : Directory.GetFiles(path, "*.hmap"))
                {
                    try
                    {
                        Write(Path.ChangeExtension(file, ".hmx"), Read(file));
                        count++;
                    }
                    catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException)
                    {
                        if (verbose)
                        {
                            Console.WriteLine(file + ": " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                if (verbose)
                {
                    Console.WriteLine(path + ": " + e.Message);
                }
            }
            return count;
        }

        private static SortedDictionary<string, string> Read(string file)
        {
            SortedDictionary<string, string> map = new SortedDictionary<string, string>(StringComparer.Ordinal);
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                int separator = line.IndexOf('=');
                string id = separator < 0 ? "" : line.Substring(0, separator).Trim();
                string topic = separator < 0 ? "" : line.Substring(separator + 1).Trim();
                if (id.Length == 0 || topic.Length == 0)
                {
                    throw new FormatException("line " + (i + 1) + " is not helpId=topic");
                }
                if (map.ContainsKey(id))
                {
                    throw new FormatException("line " + (i + 1) + " maps " + id + " again");
                }
                map.Add(id, topic);
            }
            return map;
        }

        private static void Write(string file, SortedDictionary<string, string> map)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file), Encoding.UTF8))
            {
                writer.Write(map.Count);
                foreach (KeyValuePair<string, string> pair in map)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value);
                }
            }
        }
    }
}
