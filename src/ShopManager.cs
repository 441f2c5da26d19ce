/*
 * Builds and runs the skin shop. Init fetches the "skins" category and wraps each product in a
 * Skin. It then selects the activated product, or unlocks and selects "basic" when none is active
 * or the lookup fails. SplashManager polls IsReady until there is a non-empty skin list, a
 * selection and every Skin ready, then calls FillShop to create the cells. Selection goes through
 * Skin.Select, which activates the product and then calls back into SetSelected and UpdateShopUI.
 * Preview drives the description, the shop animator and the ad button, and previewSkin is the skin
 * a finished rewarded video is credited to.
 */
using System;
using System.Collections.Generic;
using RSG;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AlreNor.Services.DevTools;
using AlreNor.Libs.JSON;
using AlreNor.Tools.Extensions;
using AlreNor.Services.MetaGame.Shop;
using AlreNor.Services.MetaGame.Achievements.Model;
using AlreNor.Services.MetaGame.Achievements;
using IMO;

public class ShopManager : MonoBehaviour
{
    [Header("Refs")]
    public Animator shopAnimator;
    public Animator endGameAnimator;
    public PlayerCell playerCellPrefab;
    public Transform levelPlayerCellHolder;
    public Transform rewardedPlayerCellHolder;
    public TextMeshProUGUI nbUnlockedText;

    [Header("Title")]
    public Text titleText;
    public string[] titleTextValues;

    [Header("MISC")]
    public TextMeshProUGUI descriptionText;
    public GameObject watchAdButton;
    
    public ShopCatalogue catalogue { get; private set; }

    public ShopCategory category { get; private set; }

    public List<Skin> skins { get; private set; }

    /// <summary>
    /// Set only through SetSelected, which Skin.Select calls after the product activation succeeds.
    /// </summary>
    public Skin selected { get; private set; }

    /// <summary>
    /// Last skin passed to Preview; HandleVideoReward credits a watched video to this skin.
    /// </summary>
    public Skin previewSkin { get; private set; }

    public void Init()
    {
        ShopController.GetCategory("skins")
            .ThenInMainThread(shopCategory => {
                category = shopCategory;
                UpdateSkins();
            });
    }

    /// <summary>
    /// Linear search by product id that returns null when nothing matches; needs skins assigned
    /// first, since iterating a null list throws.
    /// </summary>
    public Skin GetSkinWithId(string id)
    {
        foreach (Skin s in skins)
        {
            if(s.product.ProductId == id)
            {
                return s;
            }
        }
        return null;
    }

    public IPromise<bool> SelectSkinWithId(string str)
    {
        Skin s = GetSkinWithId(str);
        if (s != null)
        {
            return SelectSkin(s);
        }
        return Promise<bool>.Resolved(false);
    }

    /// <summary>
    /// Looks the product up by id so that the existing Skin instance, with its cell and loaded
    /// assets, is the one selected.
    /// </summary>
    public IPromise<bool> SelectSkin(ShopProduct p)
    {
        Skin s = GetSkinWithId(p.ProductId);
        if (s != null)
        {
            return SelectSkin(s);
        }

        return Promise<bool>.Resolved(false);
    }

    public IPromise<bool> SelectSkin(Skin s)
    {
        return s.Select();
    }

    public void SetSelected(Skin s)
    {
        if (s != null)
        {
            // Analytics fire only when the selection actually changes, so reselecting the same id
            // sends nothing.
            if (selected == null || s.product.ProductId != selected.product.ProductId)
            {

                GameManager.Instance.analyticsManager.SendSelect(s.product);
                selected = s;
            }
        }
    }

    public void FillShop()
    {
        skins.Sort();
        foreach (Skin s in skins)
        {
            // Skins typed Levels go under the level holder and all others under the rewarded
            // holder; because the list was just sorted by product Order, moving each new cell last
            // keeps that order within each holder.
            PlayerCell playerCell = Instantiate(playerCellPrefab, Vector3.zero, Quaternion.identity, s.GetType() != SkinType.Levels ? rewardedPlayerCellHolder : levelPlayerCellHolder);
            playerCell.transform.SetSiblingIndex(999);
            playerCell.skin = s;
            s.cell = playerCell;
            playerCell.UpdateUI();
        }
    }

    public void UpdateShopUI()
    {
        // Counts owned products while refreshing each cell; for example, 3 owned out of 10 skins
        // shows 3/10.
        int nbUnlocked = 0;
        foreach (Skin s in skins)
        {
            if (s.product.IsOwned)
            {
                nbUnlocked++;
            }
            if (s != null && s.cell != null)
            {
                s.cell.UpdateUI();
            }
        }
        nbUnlockedText.text = nbUnlocked + "/" + skins.Count;
    }

    public bool IsReady()
    {
        // False until Init's asynchronous chain has assigned skins and finished a selection, and
        // every skin has its scriptable and a finished achievement lookup.
        if(skins == null || skins.Count <= 0 || selected == null)
        {
            return false;
        }
        foreach (Skin s in skins)
        {
            if (!s.IsReady())
            {
                return false;
            }
        }

        return true;
    }

    void UpdateSkins()
    {
        // The new list is built first but only published once the activated-product lookup
        // returns.
        List<Skin> updatedSkins = new List<Skin>();
        foreach (ShopProduct p in category.Products.Values)
        {
            updatedSkins.Add(new Skin(p));
        }

        // On error the default skin is selected, the same as when no product is active.
        ShopController.GetCategoryActivated("skins", null).ThenInMainThread(product => {
            skins = updatedSkins;
            if(product == null)
            {
                SelectDefault();
            }
            else
            {
                SelectSkin(product);
            }
        }).CatchInMainThread(err =>
        {
            Debug.LogError(err);
            skins = updatedSkins;
            SelectDefault();
        });
    }

    public void Preview(Skin s)
    {
        GameManager.Instance.shopManager.descriptionText.text = s.GetDescription();
        GameManager.Instance.shopManager.shopAnimator.runtimeAnimatorController = s.GetFinishAnimatorController();
        // The ad button shows only for rewarded skins that are not yet owned.
        bool newActiveState = !s.product.IsOwned && s.GetType() == SkinType.Rewarded;
        if (watchAdButton.activeSelf != newActiveState)
        {
            watchAdButton.SetActive(newActiveState);
        }
        previewSkin = s;
    }

    public void WatchRewarded()
    {
        GalriTraUtils.THIS.CallShowVideoReward(2);
    }

    void SelectDefault()
    {
        // The selection happens only once the unlock call resolves, so a failed unlock selects
        // nothing.
        ShopController.UnlockShopProduct("skins", "basic", 1, false).ThenInMainThread(product => {
            SelectSkinWithId("basic");
        });
    }

    public void OnPageChange(int page)
    {
        // Pages beyond the last title reuse the last entry; for example, page 5 with 3 titles
        // shows titleTextValues[2].
        titleText.text = titleTextValues[Mathf.Min(titleTextValues.Length - 1, page)];
    }

    private void OnEnable()
    {
        // Subscribing on enable and unsubscribing on disable means rewards are handled only while
        // the shop object is active.
        GalriTraUtils.THIS.acVideoRewarded += HandleVideoReward;
    }
    private void OnDisable()
    {
        GalriTraUtils.THIS.acVideoRewarded -= HandleVideoReward;
    }

    public void HandleVideoReward()
    {
        // Si c'est la video de rewarded
        if (GalriTraUtils.THIS._videoType == 2)
        {
            // There is nothing to credit when no skin is previewed, when it is already owned, or
            // when it is not a rewarded skin.
            if (previewSkin == null || previewSkin.product.IsOwned || previewSkin.GetType() != SkinType.Rewarded)
            {
                return;
            }

            // Captured so that a later Preview call does not change which skin's cell the result
            // updates.
            Skin s = previewSkin;
            s.MarkRewardedWatched().ThenInMainThread(r =>
            {
                // Si on a bien un produit a retourner on l'utilise
                if(r != null && r.Products != null && r.Products.Count > 0)
                {
                    SelectSkin(r.Products[0]).ThenInMainThread(ok => {

                        // On met a jour le shop
                        UpdateShopUI();
                    });
                }
                // Sinon on reset le texte
                else
                {
                    s.cell.adUnlockText.text = s.GetRemainingThreshold().ToString();
                }
            }).CatchInMainThread(err =>
            {
                Debug.LogError(err);
                s.cell.adUnlockText.text = s.GetRemainingThreshold().ToString();
            });
        }
    }
}
