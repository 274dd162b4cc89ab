namespace ScoreboardConnectApp.Helpers;

/// <summary>
/// The update check's answer; NoUpdate is another name of UpToDate.
/// </summary>
public enum UpdateStatus
{
    UpToDate,
    ShouldUpdate,
    MustUpdate,
    CheckFailed,
    NoUpdate = UpToDate,
}
