namespace ScoreboardConnectApp;

/// <summary>
/// The update check's answer; NoUpdate is another name of UpToDate. It stands in the root
/// namespace so that App finds it before System.Data's UpdateStatus.
/// </summary>
public enum UpdateStatus
{
    UpToDate,
    ShouldUpdate,
    MustUpdate,
    CheckFailed,
    NoUpdate = UpToDate,
}
