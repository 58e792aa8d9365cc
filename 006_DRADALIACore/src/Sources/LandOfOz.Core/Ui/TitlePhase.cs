namespace DRADALIA.Core.Ui;

public enum TitlePhase
{
    Cards,
    Title,
    Leaving,
}
