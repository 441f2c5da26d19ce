/*
 * Holds the current level in a public, Inspector-serialized field.
 */
using UnityEngine;

public class LevelManager : MonoBehaviour {
    public int currentLevel;
}
