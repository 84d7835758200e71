namespace Obremex.Pos;

/// <summary>
/// Pages implement this to refresh their data when revisited.
/// </summary>
public interface IRefreshable
{
    /// <summary>
    /// Called when a page is shown again after being left.
    /// </summary>
    void Refresh();
}
