/*
 * On each enable, shows the current level plus offset; level 4 with offset 1 shows 5.
 */
using UnityEngine;
using TMPro;


public class TextLevelSetter : MonoBehaviour {
    public int offset;

    void OnEnable () {
        int lvl = GameManager.Instance.levelManager.currentLevel;
        lvl += offset;
        GetComponent<TextMeshProUGUI>().text = lvl.ToString();
    }
}
