namespace DRADALIA.Core.Ui;

public enum PauseScrollPhase
{
    Darkening,
    Unrolling,
    Open,
    Rolling,
    Brightening,
    Closed,
}
