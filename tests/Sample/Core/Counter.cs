/*
 * Increment raises the partial OnChanged hook instead of changing Count directly.
 */
namespace Sample.Core;

public partial class Counter
{
    public int Count;

    partial void OnChanged();

    public void Increment()
    {
        OnChanged();
    }
}
