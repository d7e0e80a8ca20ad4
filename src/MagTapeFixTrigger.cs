/*
 * Extends the magazine reload trigger of the taped pair so that the bottom opening flips the pair
 * before the regular magwell insertion runs. Awake resolves the MagTapeFix, and OnTriggerEnter
 * checks whether a touched magwell would accept this mag; if so, it flips instantly, so
 * base.OnTriggerEnter sees the swapped rounds. The acceptance check applies well, type and
 * eject-delay rules in its own code.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// A trigger collider designed to be attached to either the top or bottom opening of a <see cref="MagTapeFix" /> dual magazine.
/// When the bottom opening is inserted into a compatible magwell, this trigger automatically flips the magazine to expose Mag B before
/// base.OnTriggerEnter performs its native magwell compatibility checks.
/// </summary>
public class MagTapeFixTrigger : FVRFireArmReloadTriggerMag
{
    [Header("Dual Mag Trigger Config")]
    [Tooltip("Reference to the MagTapeFix component on the root of this dual magazine (auto-resolved if left blank).")]
    public MagTapeFix DualMag;

    [Tooltip("Check ON for the bottom opening trigger so inserting that end flips FlipPivot before base.OnTriggerEnter loads the mag. Leave OFF for the top opening trigger.")]
    public bool IsBottomEnd;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Tries a cast of the inherited Magazine first, then a parent search, and writes the result
    /// back into Magazine so the base trigger works on the same MagTapeFix.
    /// </summary>
    private void Awake()
    {
        if (DualMag == null && Magazine != null)
        {
            DualMag = Magazine as MagTapeFix;
        }
        if (DualMag == null)
        {
            DualMag = GetComponentInParent<MagTapeFix>();
        }
        if (DualMag != null)
        {
            Magazine = DualMag;
        }
        else
        {
            Debug.LogError("[MagTapeFixTrigger] Missing DualMag reference on " + gameObject.name);
        }
    }

    public new void OnTriggerEnter(Collider collider)
    {
        // Ensure base Magazine field is properly set before running vanilla logic
        if (DualMag != null && Magazine == null)
        {
            Magazine = DualMag;
        }

        // The pre-flip runs only for the bottom trigger while the mag is loose, not in a weapon, a
        // quickbelt slot or an attachable weapon. The flip is instant, with no animation or sound,
        // so the pivot and rounds are already swapped when the base insertion runs.
        if (IsBottomEnd && DualMag != null && collider != null &&
            DualMag.FireArm == null && DualMag.QuickbeltSlot == null && DualMag.AttachableFireArm == null)
        {
            if (collider.gameObject.tag == "FVRFireArmReloadTriggerWell")
            {
                FVRFireArmReloadTriggerWell well = collider.gameObject.GetComponent<FVRFireArmReloadTriggerWell>();
                if (well != null && IsValidWellForPreFlip(well))
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MagTapeFixTrigger] Bottom end entered valid magwell. Flipping before base.OnTriggerEnter.");
                    }
                    DualMag.FlipActiveSide(true);
                }
            }
        }

        // Always call the base reload trigger logic
        base.OnTriggerEnter(collider);
    }

    /// <summary>
    /// Replicates compatibility logic from base.OnTriggerEnter to pre-determine whether the magwell will accept the bottom opening.
    /// </summary>
    private bool IsValidWellForPreFlip(FVRFireArmReloadTriggerWell well)
    {
        // AttachableFireArm branch
        if (well.IsAttachableWell && well.AFireArm != null && well.AFireArm.Magazine == null)
        {
            // An attachable well accepts this mag only when the attached weapon has no magazine,
            // the well's type (or its override) equals this mag's type, and either no eject delay
            // is pending or this mag is not the one just ejected.
            FireArmMagazineType wellType = well.AFireArm.MagazineType;
            if (well.UsesTypeOverride)
            {
                wellType = well.TypeOverride;
            }
            if (wellType == DualMag.MagazineType)
            {
                if (well.AFireArm.EjectDelay <= 0f || DualMag != well.AFireArm.LastEjectedMag)
                {
                    return true;
                }
            }
        }
        // Secondary Magazine Slots branch
        else if (well.UsesSecondaryMagSlots && well.FireArm != null && well.SecondaryMagSlotIndex >= 0 && well.SecondaryMagSlotIndex < well.FireArm.SecondaryMagazineSlots.Length && well.FireArm.SecondaryMagazineSlots[well.SecondaryMagSlotIndex].Magazine == null)
        {
            // A secondary slot uses the same rule, and the slot index is bounds-checked before the
            // slot's magazine, delay and last ejected mag are read.
            FireArmMagazineType wellType = well.FireArm.MagazineType;
            if (well.UsesTypeOverride)
            {
                wellType = well.TypeOverride;
            }
            if (wellType == DualMag.MagazineType)
            {
                if (well.FireArm.SecondaryMagazineSlots[well.SecondaryMagSlotIndex].m_ejectDelay <= 0f || DualMag != well.FireArm.SecondaryMagazineSlots[well.SecondaryMagSlotIndex].m_lastEjectedMag)
                {
                    return true;
                }
            }
        }
        // Standard FVRFireArm branch
        else
        {
            // A regular weapon also needs the belt-box flags to match and, for a non-belt mag, the
            // weapon to hold no belt.
            bool hasBeltOnOtherWeapon = !DualMag.IsBeltBox && well.FireArm != null && well.FireArm.HasBelt;
            if (well.IsBeltBox == DualMag.IsBeltBox && well.FireArm != null && well.FireArm.Magazine == null && !hasBeltOnOtherWeapon)
            {
                FireArmMagazineType wellType = well.FireArm.MagazineType;
                if (well.UsesTypeOverride)
                {
                    wellType = well.TypeOverride;
                }
                if (wellType == DualMag.MagazineType)
                {
                    if (well.FireArm.EjectDelay <= 0f || DualMag != well.FireArm.LastEjectedMag)
                    {
                        return true;
                    }
                }
            }
        }

        // Any failed condition, including a well with no weapon, returns false and leaves the pair
        // unflipped.
        return false;
    }
}
