/// <summary>
/// Kinds of skin; PlayerCell shows a remaining threshold only for Rewarded skins not yet owned.
/// </summary>
public enum SkinType {
    Levels,
    Rewarded
}
