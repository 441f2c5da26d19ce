/// <summary>
/// Holds the scene's managers.
/// </summary>
public class GameManager : Singleton<GameManager> {
    /// <summary>
    /// Public fields that Unity serializes for the Inspector; PlayerCell reaches shopManager
    /// through GameManager.Instance.
    /// </summary>
    public LevelManager levelManager;
    public ColorChanger colorChanger;
    public ShopManager shopManager;
    public AnalyticsManager analyticsManager;
    public AchievementManager achievementManager;
    public Patcher patcher;
    public UIManager uiManager;
}
