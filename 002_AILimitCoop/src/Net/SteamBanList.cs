/*
 * Maps banned Steam IDs to display names, loaded from a JSON file. Ban and Unban build a changed
 * copy that Save writes to disk before swapping it in. Without a path, the list lives only in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AILimitCoop.Net;

public sealed class SteamBanList
{
	readonly string _path;

	public IReadOnlyDictionary<ulong, string> Entries => _entries;
	public string LoadError { get; private set; }

	private Dictionary<ulong, string> _entries = new();

	public SteamBanList(string path = null)
	{
		_path = path;
		Reload();
	}

	public bool Reload()
	{
		if (_path == null) {
			return true;
		}

		try {
			var loaded = File.Exists(_path)
				? JsonSerializer.Deserialize<Dictionary<ulong, string>>(File.ReadAllText(_path))
				: new Dictionary<ulong, string>();
			// A zero ID or a null name makes the whole file invalid. On failure the old entries
			// stay, and LoadError blocks later saves.
			if (loaded == null || loaded.Any(p => p.Key == 0 || p.Value == null)) {
				throw new FormatException("Invalid Steam ban list");
			}
			_entries = loaded;
			LoadError = null;
			return true;
		} catch (Exception ex) {
			LoadError = ex.Message;
			return false;
		}
	}

	public bool Contains(ulong steamId) => steamId != 0 && _entries.ContainsKey(steamId);

	public void Ban(ulong steamId, string name)
	{
		if (steamId == 0) {
			throw new ArgumentException("A verified Steam ID is required");
		}

		// Control characters are removed and the name is cut to 128 characters; a null name
		// becomes "Player".
		var safeName = new string((name ?? "Player").Where(c => !char.IsControl(c)).Take(128).ToArray());
		var updated = new Dictionary<ulong, string>(_entries) { [steamId] = safeName };
		Save(updated);
	}

	public bool Unban(ulong steamId)
	{
		if (!_entries.ContainsKey(steamId)) {
			return false;
		}
		var updated = new Dictionary<ulong, string>(_entries);
		updated.Remove(steamId);
		Save(updated);
		return true;
	}

	private void Save(Dictionary<ulong, string> updated)
	{
		if (LoadError != null) {
			throw new IOException("The existing ban list could not be read");
		}

		if (_path != null) {
			var full = Path.GetFullPath(_path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			// The list file is replaced only after the full content is written to a uniquely named
			// temporary file. The finally block deletes that temporary file if the move did not
			// happen.
			var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				File.WriteAllText(temporary, JsonSerializer.Serialize(updated,
					new JsonSerializerOptions { WriteIndented = true }));
				File.Move(temporary, full, overwrite: true);
			} finally {
				if (File.Exists(temporary)) {
					File.Delete(temporary);
				}
			}
		}
		_entries = updated;
	}
}
