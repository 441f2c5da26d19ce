using AlreNor.Services.MetaGame.Achievements;
using UnityEngine;

/// <summary>
/// Loads the achievements catalogue; ready once it is loaded.
/// </summary>
public class AchievementManager : MonoBehaviour {
    private bool ready;

    public void Init() {
        AchievementsController.GetAll().Then(catalogue => {
            ready = true;
        }).Catch(err => {
            Debug.LogError(err);
        });
    }

    public bool isReady() {
        return ready;
    }
}
