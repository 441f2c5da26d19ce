/*
 * Shows a queue of newly unlocked skins one popup at a time. ShowUnlocks stores the list and shows
 * its head, Hide removes the head, and KeepShowing shows the next head. GoToShop opens the shop
 * only once the queue is empty.
 */
using System.Collections.Generic;
using AlreNor.Tools;
using AlreNor.Tools.Extensions;
using UnityEngine;
using UnityEngine.UI;

public class SkinPopupManager : Singleton<SkinPopupManager> {
    public Animator animator;
    public Image img;

    List<Skin> list;

    public void ShowUnlocks(List<Skin> l)
    {
        if(l == null || l.Count == 0)
        {
            return;
        }

        list = l;
        ShowUnlock(l.First());
    }

    public void ShowUnlock(Skin s)
    {
        s.GetImage().Then(sprite =>
        {
            img.sprite = sprite;
        });
        animator.SetTrigger("Show");
    }

    public void Hide()
    {
        animator.SetTrigger("Hide");
        // The skin on screen is the head of the list, so removing index 0 advances the queue.
        list.RemoveAt(0);
    }

    public void GoToShop()
    {
        if(list == null || list.Count == 0) {
            return;
        }
        Hide();
        if (list.Count > 0)
        {
            return;
        }
        GameManager.Instance.uiManager.GoToShop();
    }

    public void KeepShowing()
    {
        if (list == null || list.Count == 0)
        {
            return;
        }
        ShowUnlock(list.First());
    }
}
