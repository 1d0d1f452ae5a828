/// <summary>
/// The shared run state that BESOManager sets and every panel and solution follows.
/// </summary>
public enum BESOStatus
{
    Reset,
    Run,
    Stop,
    Pause,
    Score,
    Save,
    Options
}
