// Stand-in for the game's rest points: the transfer table's rows, and the rest points and scenery of the levels
// that have them, placed when the level loads (plain data, as the level's scene holds them).
using System.Collections.Generic;
using UnityEngine;

public static class Transfers
{
    /// <summary>The transfer table: each rest point's id and level.</summary>
    public static readonly GameDef.TransferDefine[] Rows =
    {
        new() { ID = 1503, LevelID = 10101, AreaID = 1501, NameID = 5103, LevelNameID = 5101, SortID = 1, Name = "Rest point 1503" },
        new() { ID = 8505, LevelID = 10801, AreaID = 8501, NameID = 5805, LevelNameID = 5801, SortID = 85, Name = "Rest point 8505" },
    };
}
