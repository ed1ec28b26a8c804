/*
 * Lists the overlay's background choices; the tests expect Transparent as the default.
 */
namespace NetMo.Settings;

public enum OverlayBackgroundMode
{
    Transparent,
    MatchTaskbar
}
