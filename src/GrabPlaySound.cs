/*
 * Plays a grab or drop sound at this object's position by checking Target.IsHeld every frame and
 * comparing it with the last frame.
 */
using UnityEngine;
using FistVR;

public class GrabPlaySound : MonoBehaviour
{
    [Tooltip("The bugee in question.")]
    public FVRInteractiveObject Target;

    [Tooltip("Audio to be played when this object is grabbed.")]
    public AudioEvent GrabAudioEvent;

    [Tooltip("Audio to be played when this object is dropped.")]
    public AudioEvent ReleaseAudioEvent;

    private bool m_wasHeld;

    private void OnEnable()
    {
        if (Target != null)
        {
            // Start from the current held state so that enabling while the target is already held
            // plays no grab sound.
            m_wasHeld = Target.IsHeld;
        }
        else
        {
            m_wasHeld = false;
        }
    }

    private void Update()
    {
        if (Target == null)
        {
            return;
        }

        bool isHeld = Target.IsHeld;
        // Only a change in held state plays a sound, so holding or leaving the object alone stays
        // silent.
        if (isHeld != m_wasHeld)
        {
            if (isHeld)
            {
                if (GrabAudioEvent != null)
                {
                    SM.PlayGenericSound(GrabAudioEvent, transform.position);
                }
            }
            else
            {
                if (ReleaseAudioEvent != null)
                {
                    SM.PlayGenericSound(ReleaseAudioEvent, transform.position);
                }
            }
            m_wasHeld = isHeld;
        }
    }

    private void OnDisable()
    {
        // OnEnable reads the held state again, so this reset does not cause a sound when the
        // component comes back on.
        m_wasHeld = false;
    }
}
