/*
 * Each frame, reads the root timeline time and compares it with the previous frame's time. For
 * every input behaviour, it adds or removes that behaviour's camera target once, when the playhead
 * crosses the clip's start. This happens only in play mode.
 */
using UnityEngine;
using UnityEngine.Playables;
using Com.LuisPedroFonseca.ProCamera2D;
using UnityEngine.Timeline;

public class PC2DAddOrRemoveCameraTargetMixerBehaviour : PlayableBehaviour
{
    /// <summary>
    /// Timeline time seen on the previous frame; it starts at 0.
    /// </summary>
    private float _currentTime;

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        int inputCount = playable.GetInputCount();
        Playable timelinePlayable;
        PlayableGraph playableGraph = playable.GetGraph();
        timelinePlayable = playableGraph.GetRootPlayable(0);
        float currentTime = (float)timelinePlayable.GetTime();

        for (int i = 0; i < inputCount; i++)
        {
            ScriptPlayable<PC2DAddOrRemoveCameraTargetBehaviour> inputPlayable = (ScriptPlayable<PC2DAddOrRemoveCameraTargetBehaviour>)playable.GetInput(i);
            PC2DAddOrRemoveCameraTargetBehaviour input = inputPlayable.GetBehaviour();

            // Use the above variables to process each frame of this playable.
            if (Application.isPlaying) {
                // Fires when the previous time is at or before the start and the current time is
                // past it. With a start of 2.0, a step from 1.98 to 2.01 fires; the next frame's
                // previous time of 2.01 prevents a repeat. Seeking back before the start and
                // playing again fires it again.
                if (_currentTime <= input.ClipStartTime && currentTime > input.ClipStartTime) {
                    if(input.action == PC2DAddOrRemoveCameraTarget.Add)
                        ProCamera2D.Instance.AddCameraTarget(input.cameraTarget);
                    else
                    {
                        ProCamera2D.Instance.RemoveCameraTarget(input.cameraTarget);
                    }
                }
            }
        }

        // Stored after the loop so every input is compared against the same previous time.
        _currentTime = currentTime;
    }
}
