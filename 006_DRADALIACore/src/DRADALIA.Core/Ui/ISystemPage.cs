/*
 * A system page driven by cursor moves, sideways moves, accept, back and pointing at a row.
 */
namespace DRADALIA.Core.Ui;

public interface ISystemPage
{
    SystemPage Kind { get; }

    void MoveCursor(int by);

    void Sideways(int by);

    PauseExit Accept();

    bool Back();

    void Point(int row);
}
