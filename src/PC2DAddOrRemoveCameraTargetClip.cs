/*
 * Timeline clip asset for adding or removing a ProCamera2D target. It creates a script playable
 * from the template behaviour. It gives the behaviour the TimelineClip that the track assigned and
 * resolves the exposed Transform through the graph's resolver.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[System.Serializable]
public class PC2DAddOrRemoveCameraTargetClip : PlayableAsset, ITimelineClipAsset
{
    public ExposedReference<Transform> cameraTarget;   // The camera target to add or remove
    public PC2DAddOrRemoveCameraTargetBehaviour template = new PC2DAddOrRemoveCameraTargetBehaviour();

    // Timeline values
    public TimelineClip ClipReference { get; set; }

    public ClipCaps clipCaps {
        // Declares no capabilities such as blending or looping for these clips.
        get { return ClipCaps.None; }
    }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) {
        var playable = ScriptPlayable<PC2DAddOrRemoveCameraTargetBehaviour>.Create(graph, template);
        var behaviour = playable.GetBehaviour();
        // The track's CreateTrackMixer must set ClipReference first, since the behaviour reads the
        // clip's start time and display name from it.
        behaviour.ClipReference = ClipReference;
        behaviour.cameraTarget = cameraTarget.Resolve(graph.GetResolver());
        return playable;
    }
}
