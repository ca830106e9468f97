namespace AILimitCoop.Game;

public static partial class WandererBackFall {
    // Harmony prefix on Monster1213NormalActionGroup.PlayerOnBackFall. A back fall this class
    // runs itself (_running) goes straight through; every other one is counted and left to the
    // game.
    public static bool Prefix(Monster1213NormalActionGroup g) {
        if (_running || g == null) return true;
        Runs++;
        return true;
    }
}
