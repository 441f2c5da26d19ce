/// <summary>
/// Kinds of display to show, with None meaning no display.
/// </summary>
public enum DisplayType {
    None,
    Interstitial,
    PopupRate,
    PopupNoAds
}
