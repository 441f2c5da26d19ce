using AlreNor.Services.DevTools;
using UnityEngine;

/// <summary>
/// Catches the server up once the game has started: sends the requests kept while offline.
/// </summary>
public class Patcher : MonoBehaviour {
    public void StartPatching() {
        DataLoader.FlushRequestsPool().Then(sent => {
            Debug.Log("Patcher: kept requests " + (sent ? "sent" : "still waiting"));
        });
    }
}
