/*
 * Timeline track, drawn in its own color, that accepts only add-or-remove camera target clips.
 * Before building the mixer, it gives each clip asset its TimelineClip, which the behaviours need
 * for start times.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[TrackColor(1f, 0f, 0.3403339f)]
[TrackClipType(typeof(PC2DAddOrRemoveCameraTargetClip))]
public class PC2DAddOrRemoveCameraTargetTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {
        // Clips whose asset is not of the expected type are skipped.
        foreach (TimelineClip c in GetClips())
        {
            PC2DAddOrRemoveCameraTargetClip clip = c.asset as PC2DAddOrRemoveCameraTargetClip;
            if (clip != null)
            {
                clip.ClipReference = c;
            }
        }

        return ScriptPlayable<PC2DAddOrRemoveCameraTargetMixerBehaviour>.Create(graph, inputCount);
    }
}
