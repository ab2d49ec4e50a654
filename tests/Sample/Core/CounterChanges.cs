/*
 * Implements the OnChanged hook so each Increment call adds one to Count.
 */
namespace Sample.Core;

public partial class Counter
{
    partial void OnChanged()
    {
        Count++;
    }
}
