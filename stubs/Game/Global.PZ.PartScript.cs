// Stand-in for the game's part script (global PartScript): one mountable part of a car with its mount state.
using System.Collections;
using UnhollowerBaseLib;
using UnityEngine;
using L = Il2CppSystem.Collections.Generic;

public class PartScript : MonoBehaviour
{
    public enum RefillLock { None }
    public string id, tunedID, sendMessage, sendMessageOnHide;
    public float Condition = 1f, Dust;
    public bool IsUnmounted, IsExamined, canBeUnmount = true, canUnmountSingle = true, oneClickUnmount, enginePart, hasModels, useSpecialName;
    public int blockedNo, fluidId = -1;
    public RefillLock FluidRefillLockType;
    public L.List<PartScript> blockedBy = new L.List<PartScript>(), unmountWith = new L.List<PartScript>();
    public PartScript unmountWithMainObject;
    public Il2CppReferenceArray<MountObject> MountObjects = new Il2CppReferenceArray<MountObject>(0);

    public bool IsTuned() => !string.IsNullOrEmpty(tunedID);
    public string GetIDWithTuned() => string.IsNullOrEmpty(tunedID) ? id : tunedID;
    public void SetTunedID(string tunedID) { this.tunedID = tunedID; }
    public bool TunePart(string tunedID, bool force) { SetTunedID(tunedID); return true; }
    public L.List<PartScript> GetUnmountWith() => unmountWith;
    public int GetFluidId() => fluidId;
    public bool IsFluidContainer() => fluidId >= 0;
    public bool IsBlocked() => blockedNo > 0;
    public void SetCondition(float condition, bool instant) { Condition = condition; }
    public void SetConditionNormal() { Condition = 1f; }
    public void Examine() { IsExamined = true; }

    // unmounting
    public void FastUnmount()
    {
        if (IsUnmounted) return;
        IsUnmounted = true;
        Object.FindObjectOfType<Inventory>()?.Add(new Item(GetIDWithTuned()) { Condition = Condition, ConditionToShow = Condition }, false);
        UnblockBlockParts();
        for (int i = 0; unmountWith != null && i < unmountWith.Count; i++) unmountWith[i]?.FastUnmount();
    }
    public void ActionUnMount() { FastUnmount(); }
    public void UnMountByGroup() { FastUnmount(); }
    public void ActionAutomatic() { if (IsUnmounted) ActionMount(false); else ActionUnMount(); }
    public void CancelUnmountAnim() { }
    public void UndoUnMounting() { IsUnmounted = false; Show(); }

    // mounting
    public void FastMount() { IsUnmounted = false; }
    public void ActionMount(bool automatic) { FastMount(); }
    public IEnumerator DoMount() { FastMount(); yield break; }
    public void MountByGroup() { FastMount(); }
    public void UndoMounting() { IsUnmounted = true; }
    public void ShowMountAnimation() { Show(); }
    public void ShowMounted() { if (!IsUnmounted) Show(); }

    // visibility
    public void Hide() { gameObject.SetActive(false); }
    public void Show() { gameObject.SetActive(true); }
    public void HideBySavegame(bool withMountObjects, CarLoader carLoader) { IsUnmounted = true; Hide(); }
    public void ShowBySaveGame() { Show(); }
    public void HideTest() { if (IsUnmounted) Hide(); }
    public bool CheckMessageOnHide() => !string.IsNullOrEmpty(sendMessageOnHide);
    public void SwitchActive() { gameObject.SetActive(!gameObject.activeSelf); }
    public void SetForInventory() { Hide(); }
    public void CalcUnmountDir() { }

    // blocking
    public void BlockPart() { blockedNo++; }
    public void UnBlockPart() { if (blockedNo > 0) blockedNo--; }
    public void AddToBlockedBy(PartScript part) { if (part != null && !blockedBy.Contains(part)) { blockedBy.Add(part); BlockPart(); } }
    public void UnblockBlockParts()
    {
        foreach (var p in transform.root.GetComponentsInChildren<PartScript>(true))
            if (p != null && p != this && p.blockedBy != null && p.blockedBy.Contains(this)) p.UnBlockPart();
    }
}
