using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[System.Serializable]
public class PC2DAddOrRemoveCameraTargetBehaviour : PlayableBehaviour {
    public Transform cameraTarget;            // The camera target to add or remove

    public PC2DAddOrRemoveCameraTarget action; // Whether the camera target is added or removed

    // Timeline values
    public TimelineClip ClipReference { get; set; }

    /// <summary>
    /// The mixer compares this against timeline time to fire the action once.
    /// </summary>
    public float ClipStartTime {
        get { return (float)ClipReference.start; }
    }

    /// <summary>
    /// Sets the clip's label in the Timeline window to match the action. ClipReference must already
    /// be assigned by the track, or this throws.
    /// </summary>
    public override void OnGraphStart(Playable playable) {
        ClipReference.displayName = action == PC2DAddOrRemoveCameraTarget.Add ? "Add Camera Target" : "Remove Camera Target";
        base.OnGraphStart(playable);
    }
}
