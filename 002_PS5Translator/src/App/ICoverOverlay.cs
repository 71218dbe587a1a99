/*
 * Contract for an overlay that can be shown, hidden and queried; Refresh does nothing by default.
 */
namespace App;

public interface ICoverOverlay
{
    void SetVisible(bool visible);

    bool IsVisible();

    public void Refresh()
    {
    }
}
