using System;

namespace AILimitCoop.UI
{
    // The on-screen keyboard's layout and text editing, with no IMGUI.
    public static class PadKeyboard
    {
        //: Code: keys from the given alphabet, typed upper case.
        //: Address: digits, lower case and punctuation.
        public enum Kind
        {
            Code,
            Address,
        }

        // Action keys, in one row under the character keys.
        public const string Delete = "DEL";
        public const string Clear = "CLEAR";
        public const string Done = "DONE";

        public const int CodeMax = 8;
        //: Roomy enough for an IPv6 address and a port; not unbounded, so a
        //: held key cannot grow it without limit.
        public const int AddressMax = 64;

        // Character rows, then the row of action keys.
        //: Code rows are the alphabet cut into rows of `CodeMax` keys; Address
        //: uses a fixed qwerty layout.
        public static string[][] Rows(Kind kind, string codeAlphabet)
        {
            // A 30-character alphabet gives rows of 8, 8, 8 and 6; an empty one gives only the
            // action row.
            string[] chars = kind == Kind.Code
                ? Chunk(codeAlphabet, CodeMax)
                : new[] { "1234567890", "qwertyuiop", "asdfghjkl:", "zxcvbnm.-" };
            string[][] rows = new string[chars.Length + 1][];
            for (int i = 0; i < chars.Length; i++)
            {
                rows[i] = new string[chars[i].Length];
                for (int j = 0; j < chars[i].Length; j++)
                {
                    rows[i][j] = chars[i][j].ToString();
                }
            }
            // The action row is always the last one, at index chars.Length.
            rows[chars.Length] = new[] { Delete, Clear, Done };
            return rows;
        }

        // One key press (a glyph or an action from `Rows`) applied to the text.
        // The limit is the kind's: a code cannot exceed eight, an address 64.
        //: `done` signals the caller to close the keyboard and commit; the
        //: text itself is returned unchanged in that case.
        public static string Apply(string text, string key, Kind kind, out bool done)
        {
            done = false;
            if (text == null)
            {
                text = "";
            }
            // Actions are tested before the length limit, so they still work on a full field;
            // being longer than one character, they would otherwise be ignored.
            if (key == Done)
            {
                done = true;
                return text;
            }
            if (key == Delete)
            {
                // Removes the last UTF-16 unit; empty text is returned as it is.
                return text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
            }
            if (key == Clear)
            {
                return "";
            }
            int max = kind == Kind.Code ? CodeMax : AddressMax;
            // Empty or multi-character keys and presses on a full field leave the text unchanged.
            if (string.IsNullOrEmpty(key) || key.Length != 1 || text.Length >= max)
            {
                return text;
            }
            // Address text keeps the key's case; code text is forced upper case.
            return text + (kind == Kind.Code ? key.ToUpperInvariant() : key);
        }

        private static string[] Chunk(string s, int size)
        {
            // Ceiling division: (30 + 7) / 8 = 4 rows.
            string[] cells = new string[(s.Length + size - 1) / size];
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = s.Substring(i * size, Math.Min(size, s.Length - i * size));
            }
            return cells;
        }
    }
}
