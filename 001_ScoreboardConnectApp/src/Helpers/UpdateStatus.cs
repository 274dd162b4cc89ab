namespace ScoreboardConnectApp.Helpers;

/// <summary>NoUpdate is another name of UpToDate.</summary>
public enum UpdateStatus
{
    UpToDate,
    ShouldUpdate,
    MustUpdate,
    CheckFailed,
    NoUpdate = UpToDate,
}
