/*
 * Holds display state for party member cards, rule controls and moderation rows. PartyMemberView
 * passes each assigned name through PartyPresentation.Clean with a limit of 48, and it caches the
 * initial until the cleaned name changes.
 */
using System;
namespace AILimitCoop.UI;

public sealed class PartyMemberView
{
	string _rawName = "Player", _name = "Player", _initial;
	public string Name
	{
		get => _name;
		set
		{
			// Comparing against the raw input first skips recleaning when the same string is
			// assigned again.
			if (string.Equals(_rawName, value, StringComparison.Ordinal)) return;
			_rawName = value;
			var clean = PartyPresentation.Clean(value, 48);
			// If different raw names clean to the same text, the cached initial is kept; otherwise
			// it is cleared so it can be recomputed lazily.
			if (string.Equals(_name, clean, StringComparison.Ordinal)) return;
			_name = clean; _initial = null;
		}
	}
	// First user-perceived character: "Niña" -> "N", not "N?" or an emoji half.
	public string Initial => _initial ??=
		System.Globalization.StringInfo.GetNextTextElement(_name).ToUpperInvariant();
	public string Role = "ALLY";
	public string Status = "CONNECTING", Detail = "Waiting for player";
	public string HealthText = "--";
	public uint Accent = PartyTheme.Gold, StatusColor = PartyTheme.Muted;
	public float Health, Trail;
	public bool HealthKnown;
	public float Sync = -1;
}

public sealed class PartyRulesView
{
	public bool DifficultyEditable, PvpOn, PvpToggleEnabled, DamageEditable,
		PvpAllowed, PvpAllowedEditable;
	public string[] DifficultyLabels = Array.Empty<string>();
	/// <summary>
	/// The -1 default matches no label index.
	/// </summary>
	public int DifficultySelected = -1;
	public string DifficultyNote = "";
	public string DifficultyLine = "", DifficultyDetail = "";
	public string PvpStatus = "";
	public uint PvpStatusColor = PartyTheme.Muted;
	public string[] DamageLabels = Array.Empty<string>();
	public int DamageSelected = -1;
	public string DamageNote = "";
	public string DamageLine = "";
	public string PvpAllowedNote = "";
	public string ArenaNote = "";
}

public sealed class PartyModerationRow
{
	public string Name;
	public string Detail;
	public bool CanBan;
}
