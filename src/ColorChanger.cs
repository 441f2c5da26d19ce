/*
 * Applies one of several color palettes to the camera background, five shared materials and the
 * skip button image. The palette index is persisted in DataCache and restored in Awake. Calling
 * SetLevelColor with no valid index moves on to the next palette cyclically.
 */
using AlreNor.Services.DevTools.Cache;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One palette: one color for each target that SetLevelColor writes.
/// </summary>
[System.Serializable]
public class LevelColors {
    public Color CameraBackgroundColor;
    public Color EffectBackgroundColor;
    public Color ShadowColor;
    public Color TargetsBackgroundColor;
    public Color FinishLightColor;
    public Color WallsReflectionColor;
    public Color SkipButtonBGColor;
}

public class ColorChanger : MonoBehaviour {
    public List<LevelColors> levelColors;
    /// <summary>
    /// Persisted under selectedColorKey whenever SetLevelColor advances it.
    /// </summary>
    public int selectedColorIndex { get; private set; }

    [Header("Camera/Images/Materials")]
    public Camera cameraBackground;
    /// <summary>
    /// These are shared materials, so changing their color affects every renderer that uses them.
    /// </summary>
    public Material fadeBackGroundMaterial;
    public Material shadowsMaterial;
    public Material targetsBackgroundMaterial;
    public Material finishLightMaterial;
    public Material wallsReflectionMaterial;
    public Image skipButtonBG;

    public int NbLevelsToChange = 10;
    private string selectedColorKey = "SelectedStringKey";

    private void Awake() {
        // A stored index past the end of the list is handled by SetLevelColor. For example, a
        // stored 5 with 3 palettes advances to (5 + 1) % 3 = 0.
        selectedColorIndex = DataCache.GetValue(selectedColorKey, 0);
        SetLevelColor(selectedColorIndex);
    }

    public void SetLevelColor(int i = -1) {
        // A negative or too-large index advances cyclically and is saved. With 3 palettes and
        // current index 2, a call with -1 selects (2 + 1) % 3 = 0.
        if (i < 0 || i >= levelColors.Count) {
            i = (selectedColorIndex + 1) % levelColors.Count;
            selectedColorIndex = i;
            DataCache.CacheValue(selectedColorKey, i);
        }
        // After the adjustment above, i is never negative, so the argument is always i.
        LevelColors newColor = GetSelectedLevelColor(i < 0 ? selectedColorIndex : i);

        cameraBackground.backgroundColor = newColor.CameraBackgroundColor;
        fadeBackGroundMaterial.color = newColor.EffectBackgroundColor;
        shadowsMaterial.color = newColor.ShadowColor;
        targetsBackgroundMaterial.color = newColor.TargetsBackgroundColor;
        finishLightMaterial.color = newColor.FinishLightColor;
        wallsReflectionMaterial.color = newColor.WallsReflectionColor;
        skipButtonBG.color = newColor.SkipButtonBGColor;
    }

    public LevelColors GetSelectedLevelColor(int i = -1) {
        // -1 means the current index, and any other value is clamped into the list; 7 with 5
        // palettes reads entry 4.
        return levelColors[Mathf.Max(0, Mathf.Min(levelColors.Count - 1, i != -1 ? i : selectedColorIndex))];
    }
}
