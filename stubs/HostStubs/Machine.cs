// Not a stand-in itself: reads the simulated machine file (stubs/machine.txt) for the stand-ins in this
// assembly. The file is $DEVICEBATTERY_MACHINE, else machine.txt beside the exe, read again when it changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace HostStubs
{
    internal sealed class MachineItem
    {
        public string Kind;
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<MachineItem> Children = new List<MachineItem>();

        public string Get(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : null;
        }

        public bool Is(string key, string expected)
        {
            return string.Equals(Get(key), expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class Machine
    {
        private static readonly object Gate = new object();
        private static string _stamp;
        private static List<MachineItem> _items = new List<MachineItem>();

        public static string Path
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("DEVICEBATTERY_MACHINE");
                return string.IsNullOrEmpty(path)
                    ? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.txt") : path;
            }
        }

        /// <summary>The top-level items of the current file; a missing file is an empty machine.</summary>
        public static List<MachineItem> Items()
        {
            string path = Path;
            FileInfo file = new FileInfo(path);
            string stamp = file.Exists ? path + "|" + file.LastWriteTimeUtc.Ticks + "|" + file.Length : path;
            lock (Gate)
            {
                if (stamp != _stamp)
                {
                    _items = file.Exists ? Parse(File.ReadAllLines(path, Encoding.UTF8)) : new List<MachineItem>();
                    _stamp = stamp;
                }
                return _items;
            }
        }

        public static List<MachineItem> Items(string kind)
        {
            return Items().FindAll(delegate(MachineItem item) { return string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase); });
        }

        private static List<MachineItem> Parse(string[] lines)
        {
            List<MachineItem> items = new List<MachineItem>();
            foreach (string line in lines)
            {
                List<string> words = Split(line);
                if (words.Count == 0) continue;
                MachineItem item = new MachineItem();
                item.Kind = words[0];
                for (int i = 1; i < words.Count; i++)
                {
                    int eq = words[i].IndexOf('=');
                    if (eq > 0) item.Values[words[i].Substring(0, eq)] = words[i].Substring(eq + 1);
                    else item.Values[words[i]] = "";
                }
                bool indented = char.IsWhiteSpace(line[0]);
                if (indented && items.Count > 0) items[items.Count - 1].Children.Add(item);
                else items.Add(item);
            }
            return items;
        }

        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; if (word == null) word = new StringBuilder(); continue; }
                if (!quoted && c == '#') break;
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (word != null) words.Add(word.ToString());
                    word = null;
                    continue;
                }
                if (word == null) word = new StringBuilder();
                word.Append(c);
            }
            if (word != null) words.Add(word.ToString());
            return words;
        }

        /// <summary>Hex bytes, spaced or not: "05 5A" or "055A".</summary>
        public static byte[] Hex(string text)
        {
            if (string.IsNullOrEmpty(text)) return new byte[0];
            text = text.Replace(" ", "");
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return bytes;
        }
    }
}
