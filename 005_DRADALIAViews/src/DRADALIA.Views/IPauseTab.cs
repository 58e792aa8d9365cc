namespace DRADALIA.Views;

/// A pause tab is a model plus its presentation.
public interface IPauseTab
{
    float Veil { set; }

    void Activate(bool showing);
}

/// <summary>
/// Contravariant, so a tab for a base model serves derived models.
/// </summary>
public interface IPauseTab<in TModel> : IPauseTab
{
    TModel Model { set; }
}
