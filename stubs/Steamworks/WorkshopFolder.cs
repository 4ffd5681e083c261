// Stand-in for Steamworks.NET (see README): the local folder that holds the Workshop items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Steamworks
{
    // One item: <folder>/<id>/item.txt (plain "key: value" lines), content/, and its preview file.
    internal sealed class WorkshopItem
    {
        public ulong id;
        public uint app;
        public uint owner;
        public string title = string.Empty;
        public List<string> tags = new List<string>();
        public string metadata = string.Empty;
        public string preview = string.Empty;
        public uint created;
        public uint updated;

        public string Dir
        {
            get { return Path.Combine(WorkshopFolder.Root, id.ToString()); }
        }

        public string ContentDir
        {
            get { return Path.Combine(Dir, "content"); }
        }

        public void Save()
        {
            StringBuilder text = new StringBuilder();
            Line(text, "app", app.ToString());
            Line(text, "owner", owner.ToString());
            Line(text, "title", title);
            Line(text, "tags", string.Join(",", tags.ToArray()));
            Line(text, "metadata", metadata);
            Line(text, "preview", preview);
            Line(text, "created", created.ToString());
            Line(text, "updated", updated.ToString());
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "item.txt"), text.ToString());
        }

        public static WorkshopItem Load(ulong id)
        {
            string file = Path.Combine(Path.Combine(WorkshopFolder.Root, id.ToString()), "item.txt");
            WorkshopItem item = new WorkshopItem();
            item.id = id;
            if (!File.Exists(file))
            {
                return item;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                string key = line.Substring(0, colon).Trim();
                string value = Unescape(line.Substring(colon + 1).TrimStart(' '));
                switch (key)
                {
                    case "app": uint.TryParse(value, out item.app); break;
                    case "owner": uint.TryParse(value, out item.owner); break;
                    case "title": item.title = value; break;
                    case "tags": item.tags = new List<string>(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); break;
                    case "metadata": item.metadata = value; break;
                    case "preview": item.preview = value; break;
                    case "created": uint.TryParse(value, out item.created); break;
                    case "updated": uint.TryParse(value, out item.updated); break;
                }
            }
            return item;
        }

        static void Line(StringBuilder text, string key, string value)
        {
            text.Append(key).Append(": ").Append(Escape(value ?? string.Empty)).Append('\n');
        }

        static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        static string Unescape(string value)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }

    internal static class WorkshopFolder
    {
        public const string Variable = "STEAM_WORKSHOP_DIR";

        static string root;

        // Set by the host (SteamUGC.WorkshopDir), else the environment variable, else a temp folder.
        public static string Root
        {
            get
            {
                if (!string.IsNullOrEmpty(root))
                {
                    return root;
                }
                string fromEnv = Environment.GetEnvironmentVariable(Variable);
                if (!string.IsNullOrEmpty(fromEnv))
                {
                    return fromEnv;
                }
                return Path.Combine(Path.Combine(Path.GetTempPath(), "steamworks-standin"), "workshop");
            }
            set
            {
                root = value;
            }
        }

        // Ids of the item folders, ascending.
        public static List<ulong> ItemIds()
        {
            List<ulong> ids = new List<ulong>();
            if (Directory.Exists(Root))
            {
                foreach (string dir in Directory.GetDirectories(Root))
                {
                    ulong id;
                    if (ulong.TryParse(Path.GetFileName(dir), out id) && id != 0)
                    {
                        ids.Add(id);
                    }
                }
            }
            ids.Sort();
            return ids;
        }

        public static uint Now()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(from))
            {
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
            }
        }

        public static ulong Size(string dir)
        {
            ulong size = 0;
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                size += (ulong)new FileInfo(file).Length;
            }
            return size;
        }
    }
}
