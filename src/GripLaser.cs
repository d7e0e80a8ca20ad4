/*
 * A foregrip that switches a LaserLight on and off while held, and animates a physical button mesh
 * to match. Input in UpdateInteraction calls ToggleLaser, which goes through SetLaserState, the
 * single place that stores the state and drives the laser. Every FVRUpdate then eases the button
 * mesh toward the on or off pose for that stored state. Start applies the configured initial state
 * and snaps the mesh there. Release and destruction can force the laser off.
 */
using FistVR;
using UnityEngine;
using HarmonyLib;
using OtherLoader;

public class GripLaser : FVRAlternateGrip
{
    [Tooltip("The LaserLight component controlled by this foregrip. Automatically resolved in children if unassigned.")]
    public LaserLight Laser;

    [Header("Physical Button Animation")]
    [Tooltip("The physical button or switch mesh transform that animates when toggled.")]
    public Transform ButtonMesh;

    [Tooltip("Local position of the button when the laser is turned on.")]
    public Vector3 ButtonPositionOn = Vector3.zero;

    [Tooltip("Local position of the button when the laser is turned off.")]
    public Vector3 ButtonPositionOff = Vector3.zero;

    [Tooltip("Local Euler angles of the button when the laser is turned on.")]
    public Vector3 ButtonRotationOn = Vector3.zero;

    [Tooltip("Local Euler angles of the button when the laser is turned off.")]
    public Vector3 ButtonRotationOff = Vector3.zero;

    [Tooltip("Speed at which the button translates and rotates between states. Set to high values (e.g. 100) for instant latch.")]
    public float ButtonAnimSpeed = 20f;

    [Tooltip("If true, ButtonPositionOff and ButtonRotationOff are automatically captured from the ButtonMesh transform at Start.")]
    public bool AutoCaptureOffState = false;

    [Header("Audio")]
    [Tooltip("Audio event played when toggling the laser on.")]
    public AudioEvent AudEvent_LaserOn;

    [Tooltip("Audio event played when toggling the laser off.")]
    public AudioEvent AudEvent_LaserOff;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Whether the laser starts enabled when spawned.")]
    public bool StartActive = false;

    [Tooltip("Whether the laser automatically shuts off when releasing the foregrip.")]
    public bool TurnOffOnRelease = false;

    /// <summary>
    /// The state the button animation follows. It is tracked here, not read back from the laser, so
    /// it works even when no laser is found.
    /// </summary>
    private bool _isLaserActive;

    public override void Awake()
    {
        base.Awake();

        // Automatically attempt to find laser if left unassigned
        if (Laser == null)
        {
            // Children are searched first, then this object. If both fail, the grip still works
            // but only animates the button.
            Laser = GetComponentInChildren<LaserLight>();
            if (Laser == null)
            {
                Laser = GetComponent<LaserLight>();
            }
        }
    }

    public override void Start()
    {
        base.Start();

        // Optionally auto-capture Off state values from mesh
        if (ButtonMesh != null && AutoCaptureOffState)
        {
            // Captured before the initial state is applied, so the authored pose of the mesh
            // becomes the off pose.
            ButtonPositionOff = ButtonMesh.localPosition;
            ButtonRotationOff = ButtonMesh.localEulerAngles;
        }

        // Set initial state
        SetLaserState(StartActive);

        // Snap button mesh visual immediately to initial state to prevent animation flicker at spawn
        if (ButtonMesh != null)
        {
            Vector3 targetPos = StartActive ? ButtonPositionOn : ButtonPositionOff;
            Vector3 targetRot = StartActive ? ButtonRotationOn : ButtonRotationOff;
            ButtonMesh.localPosition = targetPos;
            ButtonMesh.localRotation = Quaternion.Euler(targetRot);
        }
    }

    /// <summary>
    /// The button animates every update, held or not, so a state change from release or Start still
    /// plays out.
    /// </summary>
    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Animate the button mesh toward the current laser state
        UpdateButtonAnimation();
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        Vector2 touchpadAxes = hand.Input.TouchpadAxes;

        if (hand.IsInStreamlinedMode)
        {
            // In streamlined mode, BY toggles the laser
            if (hand.Input.BYButtonDown)
            {
                ToggleLaser();
            }
        }
        else
        {
            // In standard mode, pressing the top part of the touchpad toggles the laser
            if (hand.Input.TouchpadDown && touchpadAxes.magnitude > 0.2f)
            {
                if (Vector2.Angle(touchpadAxes, Vector2.up) <= 45f)
                {
                    ToggleLaser();
                }
            }
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // The off sound plays only when the laser was actually on, so releasing with it already
        // off is silent.
        if (TurnOffOnRelease && _isLaserActive)
        {
            SetLaserState(false);
            PlayAudio(false);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        // Disable laser beam when foregrip and laser object are destroyed
        if (Laser != null && _isLaserActive)
        {
            Laser.IsActive = false;
        }
    }

    /// <summary>
    /// The new state is set first, so the audio plays for the state just entered.
    /// </summary>
    public void ToggleLaser()
    {
        SetLaserState(!_isLaserActive);
        PlayAudio(_isLaserActive);
    }

    public void SetLaserState(bool active)
    {
        _isLaserActive = active;

        if (Laser != null)
        {
            Laser.IsActive = active;
        }
        else if (EnableDebugLogging)
        {
            Debug.LogError("[GripLaser] Cannot set laser state because Laser reference is null!");
        }

        if (EnableDebugLogging)
        {
            Debug.Log($"[GripLaser] Laser state set to: {active}");
        }
    }

    /// <summary>
    /// Position moves at ButtonAnimSpeed units per second and rotation at 100 times that in degrees
    /// per second. The default 20 gives 2000 degrees per second.
    /// </summary>
    private void UpdateButtonAnimation()
    {
        if (ButtonMesh == null)
        {
            return;
        }

        // Determine target transforms based on _isLaserActive
        Vector3 targetPos = _isLaserActive ? ButtonPositionOn : ButtonPositionOff;
        Quaternion targetRot = Quaternion.Euler(_isLaserActive ? ButtonRotationOn : ButtonRotationOff);

        // Smoothly interpolate button mesh to target position and rotation
        ButtonMesh.localPosition = Vector3.MoveTowards(ButtonMesh.localPosition, targetPos, Time.deltaTime * ButtonAnimSpeed);
        ButtonMesh.localRotation = Quaternion.RotateTowards(ButtonMesh.localRotation, targetRot, Time.deltaTime * ButtonAnimSpeed * 100f);
    }

    /// <summary>
    /// Plays as the firearm's handling audio when the primary object is a firearm, otherwise as a
    /// generic sound at the grip. A missing event plays nothing.
    /// </summary>
    private void PlayAudio(bool turnOn)
    {
        AudioEvent aud = turnOn ? AudEvent_LaserOn : AudEvent_LaserOff;
        if (aud == null)
        {
            return;
        }

        if (PrimaryObject != null && PrimaryObject is FVRFireArm firearm)
        {
            firearm.PlayAudioAsHandling(aud, transform.position);
        }
        else
        {
            SM.PlayGenericSound(aud, transform.position);
        }
    }
}
