/*
 * Animates the starting text by appending dots that cycle with whole seconds of real time.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextLoadingAnimation : MonoBehaviour {
    private string text;
    TextMeshProUGUI tmp;

    // Use this for initialization
    void Start () {
        tmp = GetComponent<TextMeshProUGUI>();
        text = tmp.text;
	}
	
	// Update is called once per frame
	void Update () {
        // Cycles through 0 to 3 dots and ignores timeScale; for example, 6.4 seconds gives 6 % 4 =
        // 2 dots.
        int currentDots = (int)Time.realtimeSinceStartup % 4;
        string displayedText = text;
        for(int i = 0; i < currentDots; i++)
        {
            displayedText += ".";
        }
        tmp.text = displayedText;

    }
}
