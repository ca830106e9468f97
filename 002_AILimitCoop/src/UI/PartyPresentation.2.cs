/*
 * Holds the plain data the party UI reads: one view per party member, the rules panel's state, and
 * rows for the moderation list. The member view cleans its ping and name when they are set. It
 * caches the resulting display text and the initial, so setting the same value again does no work.
 */
using System;
using System.Globalization;

namespace AILimitCoop.UI
{
    public sealed class PartyMemberView
    {
        public string Emblem;
        public float Health;
        public float Trail;
        public bool HealthKnown;
        public int LossPercent;
        private string _initial;

        public string PingText { get; private set; }
        public int PingMs
        {
            get { return _pingMs; }
            set
            {
                // Any value of zero or below becomes -1, and large values are capped. For example,
                // 12000 becomes 9999 with PingText "9999 ms", while 0 becomes -1 with a null
                // PingText.
                int clean = value > 0 ? Math.Min(value, 9999) : -1;
                if (clean == _pingMs) return;
                _pingMs = clean;
                PingText = clean > 0 ? clean + " ms" : null;
            }
        }
        public string Name
        {
            get { return _name; }
            set
            {
                // The raw input is compared first, so setting the same string again skips
                // cleaning. The cleaned result is compared next, so two raw names that clean to
                // the same text keep the cached initial.
                if (string.Equals(_rawName, value, StringComparison.Ordinal)) return;
                _rawName = value;
                string clean = PartyPresentation.Clean(value, 48);
                if (string.Equals(_name, clean, StringComparison.Ordinal)) return;
                _name = clean;
                // Clearing the cache makes `Initial` recompute from the new name the next time it
                // is read.
                _initial = null;
            }
        }
        public string Initial
        {
            get
            {
                // Takes the first text element rather than the first char, so a surrogate pair or
                // combining sequence stays whole.
                if (_initial == null)
                    _initial = StringInfo.GetNextTextElement(_name).ToUpperInvariant();
                return _initial;
            }
        }
        public string Role = "ALLY";
        public string Status = "CONNECTING";
        public string Detail = "Waiting for player";
        public string HealthText = "--";
        public uint Accent = PartyTheme.Gold;
        public uint StatusColor = PartyTheme.Muted;
        public float Sync = -1f;
        private int _pingMs = -1;
        private string _rawName = "Player";
        private string _name = "Player";
    }

    public sealed class PartyRulesView
    {
        public bool DifficultyEditable;
        public string[] DifficultyLabels = Array.Empty<string>();
        /// <summary>
        /// -1 matches no label, so nothing is selected while the label list is empty.
        /// </summary>
        public int DifficultySelected = -1;
        public bool ShowCustom;
        /// <summary>
        /// The custom slots are three parallel arrays of equal length, read together by index.
        /// </summary>
        public string[] CustomLabels = { "", "", "" };
        public string[] CustomValues = { "", "", "" };
        public bool[] CustomCanLower = new bool[3];
        public bool[] CustomCanRaise = new bool[3];
        public bool PvpOn;
        public bool PvpToggleEnabled;
        public string PvpStatus = "";
        public uint PvpStatusColor = PartyTheme.Muted;
        public bool DamageEditable;
        public string[] DamageLabels = Array.Empty<string>();
        public int DamageSelected = -1;
        public string DifficultyNote = "";
        public string DifficultyLine = "";
        public string DifficultyDetail = "";
        public string DamageNote = "";
        public string DamageLine = "";
        public bool PvpAllowed;
        public bool PvpAllowedEditable;
        public string PvpAllowedNote = "";
        public string ArenaNote = "";
    }

    public sealed class PartyModerationRow
    {
        public string Name;
        public string Detail;
        public bool CanBan;
    }
}
