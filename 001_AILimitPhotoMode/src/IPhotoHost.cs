namespace AILimitPhotoMode;

/// <summary>
/// What another mod that runs photo mode (the co-op plugin's photo bridge) tells it. Attach it through
/// PhotoModeApi.Attach.
/// </summary>
public interface IPhotoHost
{
    /// <summary>Why photo mode may not open right now, as text to show, or null when it may.</summary>
    string Blocker();

    /// <summary>Why open photo mode must close now, or null to stay open.</summary>
    string MustExit();

    /// <summary>True while a multiplayer session runs: time keeps running and poses stop in combat.</summary>
    bool SessionActive { get; }

    /// <summary>True while the host's own menu or chat has the keyboard, so the open key is left alone.</summary>
    bool Busy { get; }

    /// <summary>The name of the host's key that also leaves photo mode, shown on the panel; empty for none.</summary>
    string BackKey { get; }
}
