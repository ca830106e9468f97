/*
 * Keeps a host's ban list in memory as a map from Steam id to name, optionally backed by a JSON
 * file. The constructor loads it through Reload. Ban and Unban build a changed copy and pass it to
 * Save, which writes the file before replacing the in-memory dictionary. A failed write therefore
 * leaves Entries as they were. A failed load sets LoadError, and Save then refuses to write until
 * a later Reload succeeds, so an unreadable file is not overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AILimitCoop.Net
{
    /// <summary>
    /// Host-authored persistent block list. Steam ID 0 is never valid: it is
    /// the transport placeholder for peers without a verified identity.
    /// </summary>
    public sealed class SteamBanList
    {
        private readonly string? _path;
        private Dictionary<ulong, string> _entries = new();

        public IReadOnlyDictionary<ulong, string> Entries => _entries;
        public string? LoadError { get; private set; }

        public SteamBanList(string? path = null)
        {
            _path = path;
            Reload();
        }

        public bool Reload()
        {
            // With no path the list lives only in memory, and reloading succeeds without doing
            // anything.
            if (_path is null) return true;
            try
            {
                // A missing file counts as an empty list, not as an error.
                var loaded = File.Exists(_path)
                    ? JsonSerializer.Deserialize<Dictionary<ulong, string>>(File.ReadAllText(_path))
                    : new Dictionary<ulong, string>();
                // One zero id or null name rejects the whole file, and the previously loaded
                // entries stay in place.
                if (loaded == null || loaded.Any(p => p.Key == 0 || p.Value == null))
                    throw new FormatException("Invalid Steam ban list");
                _entries = loaded; LoadError = null; return true;
            }
            catch (Exception ex) { LoadError = ex.Message; return false; }
        }

        public bool Contains(ulong steamId) => steamId != 0 && _entries.ContainsKey(steamId);

        public void Ban(ulong steamId, string name)
        {
            if (steamId == 0) throw new ArgumentException("A verified Steam ID is required");
            // Control characters are stripped and the name is cut to 128 characters. A null name
            // becomes "Player".
            var safeName = new string((name ?? "Player").Where(c => !char.IsControl(c)).Take(128).ToArray());
            var updated = new Dictionary<ulong, string>(_entries) { [steamId] = safeName };
            Save(updated);
        }

        public bool Unban(ulong steamId)
        {
            if (!_entries.ContainsKey(steamId)) return false;
            var updated = new Dictionary<ulong, string>(_entries);
            updated.Remove(steamId);
            Save(updated);
            return true;
        }

        private void Save(Dictionary<ulong, string> updated)
        {
            if (LoadError != null) throw new IOException("The existing ban list could not be read");
            if (_path != null)
            {
                var path = Path.GetFullPath(_path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The temporary file is uniquely named beside the target. The move overwrites the
                // target, and the finally block deletes the temporary file if writing or moving
                // failed.
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, JsonSerializer.Serialize(updated, new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(temp, path, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            // This is reached only after the file write succeeded, or when there is no path.
            _entries = updated;
        }
    }
}
