// Stands in for the Windows Update Agent's own data store: the stand-in keeps its settings, the
// updates it offers and its history as text files in <CommonApplicationData>/WUApiLib.
// updates.tsv: UpdateID, Title, Description, KBs (a,b), categories (guid=name,...), MsrcSeverity,
//              IsMandatory, IsInstalled, RebootBehavior (enum name), one update a line.
// history.tsv: UpdateID, Title, Description, Date (round-trip), Operation, ResultCode (numbers).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WUApiLib
{
    internal static class WuStore
    {
        private static readonly object Sync = new object();

        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WUApiLib");

        private static string FilePath(string name)
        {
            Directory.CreateDirectory(Folder);
            return Path.Combine(Folder, name);
        }

        private static IEnumerable<string[]> ReadRows(string name)
        {
            var path = FilePath(name);
            if (!File.Exists(path)) return new string[0][];
            return File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Split('\t')).ToList();
        }

        internal static Dictionary<string, string> ReadSettings()
        {
            lock (Sync)
            {
                var path = FilePath("settings.txt");
                var values = new Dictionary<string, string>();
                if (!File.Exists(path)) return values;
                foreach (var line in File.ReadAllLines(path))
                {
                    var i = line.IndexOf('=');
                    if (i > 0) values[line.Substring(0, i)] = line.Substring(i + 1);
                }
                return values;
            }
        }

        internal static void WriteSettings(Dictionary<string, string> values)
        {
            lock (Sync)
            {
                File.WriteAllLines(FilePath("settings.txt"), values.Select(kv => kv.Key + "=" + kv.Value));
            }
        }

        internal static List<Update> ReadUpdates()
        {
            lock (Sync)
            {
                return ReadRows("updates.tsv").Select(c => new Update
                {
                    Identity = new UpdateIdentity { UpdateID = c[0] },
                    Title = c[1],
                    Description = c[2],
                    KBArticleIDs = new StringCollection(c[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)),
                    Categories = new CategoryCollection(c[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('='))
                        .Select(p => (ICategory)new Category { CategoryID = p[0], Name = p.Length > 1 ? p[1] : "", Description = "" })),
                    MsrcSeverity = c[5],
                    IsMandatory = bool.Parse(c[6]),
                    IsInstalled = bool.Parse(c[7]),
                    InstallationBehavior = new InstallationBehavior
                    {
                        RebootBehavior = (InstallationRebootBehavior)Enum.Parse(typeof(InstallationRebootBehavior), c[8])
                    }
                }).ToList();
            }
        }

        internal static List<IUpdateHistoryEntry> ReadHistory()
        {
            lock (Sync)
            {
                return ReadRows("history.tsv").Select(c => (IUpdateHistoryEntry)new UpdateHistoryEntry
                {
                    UpdateIdentity = new UpdateIdentity { UpdateID = c[0] },
                    Title = c[1],
                    Description = c[2],
                    Date = DateTime.Parse(c[3], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Operation = (UpdateOperation)int.Parse(c[4]),
                    ResultCode = (OperationResultCode)int.Parse(c[5]),
                    Categories = new CategoryCollection(new ICategory[0])
                }).ToList();
            }
        }

        /// <summary>
        /// Marks the given updates installed in updates.tsv and adds a successful installation
        /// entry for each to history.tsv.
        /// </summary>
        internal static void MarkInstalled(IEnumerable<IUpdate> updates)
        {
            lock (Sync)
            {
                var ids = new HashSet<string>(updates.Select(u => u.Identity.UpdateID), StringComparer.OrdinalIgnoreCase);
                var path = FilePath("updates.tsv");
                if (!File.Exists(path)) return;
                var lines = File.ReadAllLines(path);
                var history = new List<string>();
                for (var i = 0; i < lines.Length; i++)
                {
                    var c = lines[i].Split('\t');
                    if (c.Length < 9 || !ids.Contains(c[0])) continue;
                    c[7] = bool.TrueString;
                    lines[i] = string.Join("\t", c);
                    history.Add(string.Join("\t", c[0], c[1], c[2], DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        (int)UpdateOperation.uoInstallation, (int)OperationResultCode.orcSucceeded));
                }
                File.WriteAllLines(path, lines);
                File.AppendAllLines(FilePath("history.tsv"), history);
            }
        }
    }
}
