/*
 * Each LateUpdate checks which side of the charging handle the holding palm is on, then eases the
 * matching hook toward its active pose and the other toward neutral. Side is found by projecting
 * the palm-to-handle direction onto the handle's right axis. Easing is exponential and independent
 * of frame rate, and it snaps once it is close enough. When the handle is not held, both hooks
 * return to neutral.
 */
using System.Reflection;
using FistVR;
using UnityEngine;
using HarmonyLib;
using OtherLoader;

/// <summary>
/// Rotates a pair of charging handle hooks toward their active pose depending on
/// the side from which the charging handle is being held:
/// > Left hook active when the player's palm is on the left side of the charging handle.
/// > Right hook active when the player's palm is on the right side of the charging handle.
/// </summary>
public class DualChargingHandleHooks : MonoBehaviour
{
    [Tooltip("Reference to the ClosedBoltHandle component. Automatically found on this GameObject if left unassigned.")]
    public ClosedBoltHandle Handle;

    [Tooltip("Transform of the left charging handle hook mesh.")]
    public Transform LeftHook;

    [Tooltip("Local Euler angles of the left hook when at rest.")]
    public Vector3 LeftHookNeutralEulers;

    [Tooltip("Local Euler angles of the left hook when grabbed from the left side.")]
    public Vector3 LeftHookActiveEulers;

    [Tooltip("Transform of the right charging handle hook mesh.")]
    public Transform RightHook;

    [Tooltip("Local Euler angles of the right hook when at rest.")]
    public Vector3 RightHookNeutralEulers;

    [Tooltip("Local Euler angles of the right hook when grabbed from the right side.")]
    public Vector3 RightHookActiveEulers;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Speed at which hooks smoothly interpolate toward their target rotation.")]
    public float RotationSpeed = 18f;

    /// <summary>
    /// The previous frame's result, used only to log when the active side changes.
    /// </summary>
    private bool m_wasLeftActive;
    private bool m_wasRightActive;

    private void Awake()
    {
        // Attempt to auto-discover the ClosedBoltHandle if not manually assigned
        if (Handle == null)
        {
            Handle = GetComponent<ClosedBoltHandle>();
        }

        if (Handle == null)
        {
            Debug.LogError("[DualChargingHandleHooks] Missing ClosedBoltHandle reference on " + gameObject.name + ".");
        }
    }

    private void LateUpdate()
    {
        if (Handle == null)
        {
            return;
        }

        bool leftActive = false;
        bool rightActive = false;

        // Determine hand contact side during LateUpdate so this runs after
        // native ClosedBoltHandle animation logic has settled mesh transform.
        if (Handle.IsHeld && Handle.m_hand != null && Handle.m_hand.PalmTransform != null)
        {
            // A positive dot product means the handle lies to the palm's right along the handle's
            // own right axis, so the palm is on the left side.
            Vector3 palmToHandle = (Handle.transform.position - Handle.m_hand.PalmTransform.position).normalized;
            Vector3 localSide = Handle.transform.right;

            if (Vector3.Dot(palmToHandle, localSide) > 0f)
            {
                leftActive = true;
            }
            else
            {
                rightActive = true;
            }
        }

        if (EnableDebugLogging && (leftActive != m_wasLeftActive || rightActive != m_wasRightActive))
        {
            Debug.Log("[DualChargingHandleHooks] Hook state changed - LeftActive: " + leftActive + ", RightActive: " + rightActive);
        }

        m_wasLeftActive = leftActive;
        m_wasRightActive = rightActive;

        UpdateHookRotation(LeftHook, leftActive ? LeftHookActiveEulers : LeftHookNeutralEulers);
        UpdateHookRotation(RightHook, rightActive ? RightHookActiveEulers : RightHookNeutralEulers);
    }

    /// <summary>
    /// A missing hook is skipped, so only one hook needs to be assigned.
    /// </summary>
    private void UpdateHookRotation(Transform hook, Vector3 targetEulers)
    {
        if (hook == null)
        {
            return;
        }

        Quaternion targetRotation = Quaternion.Euler(targetEulers);

        // Within 0.05 degrees the hook snaps exactly to the target, which ends the tiny steps the
        // slerp would otherwise keep taking.
        if (Quaternion.Angle(hook.localRotation, targetRotation) < 0.05f)
        {
            hook.localRotation = targetRotation;
        }
        else
        {
            // The fraction 1 - e^(-speed·dt) gives the same settling rate at any frame rate. At 18
            // and 1/90 s it is about 0.18 of the remaining angle per frame. A negative speed is
            // clamped to 0, which freezes the hook.
            float t = 1f - Mathf.Exp(-Mathf.Max(0f, RotationSpeed) * Time.deltaTime);
            hook.localRotation = Quaternion.Slerp(hook.localRotation, targetRotation, t);
        }
    }
}
