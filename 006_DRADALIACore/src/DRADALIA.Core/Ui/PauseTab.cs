/*
 * Three pause tabs: System at zero, then Party and World.
 */
namespace DRADALIA.Core.Ui;

public enum PauseTab
{
    System,
    Party,
    World,
}
