/*
 * Save requests: None at zero, then Save and Load.
 */
namespace DRADALIA.Core.Ui;

public enum SaveRequest
{
    None,
    Save,
    Load,
}
