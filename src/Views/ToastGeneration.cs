namespace SelriLio.Views;

/// <summary>
/// Numbers the toast's prompts so a hide queued for one prompt is dropped once a newer prompt
/// owns the window. Used on the window's dispatcher only.
/// </summary>
public sealed class ToastGeneration
{
    public int Current { get; private set; }

    public void Next() => Current++;

    public bool IsCurrent(int generation) => generation == Current;
}
