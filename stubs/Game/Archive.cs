// Stand-in for the game's saving: the archive (each save slot, the shops' stock) serialised to bytes and written
// to the save file in the game folder, the player's place kept as the game keeps it; the save's crystals.
using System.IO;
using System.Linq;
using System.Text;

public partial class ArchiveManager
{
    /// <summary>The game's folder, which the host sets; the save file is in it.</summary>
    public static string Folder = Directory.GetCurrentDirectory();
    public static string SavePath => Path.Combine(Folder, "Save", "archive.sav");

    /// <summary>The player's place goes into the live archive, the archive is serialised, the bytes are written.</summary>
    void WriteSave()
    {
        var player = LocalPlayerController._Instance_k__BackingField?.MainActor;
        var live = PlayerSys.Instance?.Archive;
        if (live != null && player)
        {
            var at = player.transform.position;
            live._PlayerLastPos = new ArchiveDef.ArchiveVector3 { _x = at.x, _y = at.y, _z = at.z };
            live._IsSavePos = true;
        }
        var bytes = GetSerializeBytes();
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
        File.WriteAllBytes(SavePath, bytes);
    }

    byte[] Serialize()
    {
        var sb = new StringBuilder();
        var archives = new[] { PlayerSys.Instance?.Archive }.Concat(ArchiveVessel?._ArchiveDataList?.ToArray() ?? new ArchiveDef.ArchiveData[0]);
        foreach (var a in archives.Where(a => a != null).Distinct())
        {
            var pos = a._PlayerLastPos;
            sb.Append("archive level=").Append(a._Level).Append(" newgame=").Append(a._NewGameCount).Append(" crystals=").Append(a.Crystals)
              .Append(" transfer=").Append(a._CurrentTransferID).Append(" savepos=").Append(a._IsSavePos);
            if (pos != null) sb.Append(System.FormattableString.Invariant($" pos={pos._x},{pos._y},{pos._z}"));
            if (a._TransferList != null) sb.Append(" transfers=").Append(string.Join(",", a._TransferList.ToArray()));
            if (a._MagicSlots != null) sb.Append(" magic=").Append(string.Join(",", a._MagicSlots.ToArray()));
            sb.Append('\n');
        }
        foreach (var shop in ShopManager.Instance?.ShopSystemData?._ShopList?.ToArray() ?? new ArchiveDef.Shop[0])
        {
            sb.Append("shop");
            foreach (var item in shop?._ItemList?.ToArray() ?? new ArchiveDef.ShopItemInfo[0])
                if (item != null) sb.Append(' ').Append(item._GoodsDefineId).Append(':').Append(item._BoughtCount);
            sb.Append('\n');
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}

namespace ArchiveDef
{
    public partial class ArchiveData
    {
        /// <summary>The save's crystals.</summary>
        public int Crystals;

        /// <summary>The crystals change by <paramref name="by"/>; false, and no change, where too few are left to pay.</summary>
        internal bool ChangeCrystals(int by)
        {
            if (Crystals + by < 0) return false;
            Crystals += by;
            return true;
        }
    }
}
