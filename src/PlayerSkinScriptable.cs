/*
 * Asset data holding two animator controllers and a falling sprite.
 */
using UnityEngine;

public class PlayerSkinScriptable : ScriptableObject {
    public RuntimeAnimatorController animatorController;
    public RuntimeAnimatorController danceAnimatorController;
    public Sprite fallingSprite;
}
