/*
 * Wraps one shop product as a playable skin. The constructor starts three asynchronous loads: the
 * scriptable from the product's asset bundle, the icon sprite and the achievement threshold.
 * IsReady reports when the scriptable and the threshold lookup are done. Select activates the
 * product through ShopController and then calls Activate, which waits on a GameManager coroutine
 * until the scriptable exists. Activate then applies the animator controllers to the end-game
 * animator and the player, previews the skin and refreshes the shop. The threshold data decides
 * the description, the remaining count, rewarded-view crediting and the SkinType.
 */
using AlreNor.Services.DevTools;
using AlreNor.Libs.JSON;
using AlreNor.Services.MetaGame.Shop;
using AlreNor.Services.MetaGame.Achievements.Model;
using AlreNor.Tools.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using AlreNor.Services.MetaGame.Achievements;
using RSG;

[Serializable]
public class Skin : IComparable<Skin>
{
    public string name;
    public ShopProduct product;
    public Sprite img;
    public PlayerCell cell;

    private PlayerSkinScriptable scriptable;
    /// <summary>
    /// Set after both success and failure of the threshold lookup, so IsReady does not wait on a
    /// failed request.
    /// </summary>
    private bool achievementFetched = false;
    
    public Skin(ShopProduct p)
    {
        product = p;
        name = p.ProductId;
        
        SetScriptable();
        GetImage();

        product.GetAchievementThreshold(false).ThenInMainThread(a =>
        {
            achievementFetched = true;
            achievement = a;
        }).CatchInMainThread(err =>
        {
            achievementFetched = true;
        });
    }

    /// <summary>
    /// Null until the threshold lookup succeeds, and stays null if it fails.
    /// </summary>
    public AchievementThreshold achievement { private set; get; }

    public bool IsReady()
    {
        return product != null && scriptable != null && achievementFetched;
    }

    public RuntimeAnimatorController GetAnimatorController()
    {
        return scriptable.animatorController;
    }

    public RuntimeAnimatorController GetFinishAnimatorController()
    {
        return scriptable.danceAnimatorController;
    }

    public Sprite GetFallinSprite()
    {
        return scriptable.fallingSprite;
    }

    public IPromise<bool> Select()
    {
        Promise<bool> prm = new Promise<bool>();
        // The promise resolves only after activation succeeds and Activate has run its callback; a
        // failed activation rejects it.
        WaitForInit(delegate {

            ShopController.ActivateProduct(product).ThenInMainThread(p => {
                Activate(() =>
                {
                    GameManager.Instance.shopManager.SetSelected(this);
                    prm.Resolve(true);
                });
            }).CatchInMainThread(err => {
                prm.Reject(err);
            });

        });

        return prm;
    }

    public void Activate(Action a = null)
    {
        WaitForInit(() => {
            GameManager.Instance.shopManager.endGameAnimator.runtimeAnimatorController = GetFinishAnimatorController();
            GameManager.Instance.shopManager.Preview(this);
            PlayerController p = GameObject.FindObjectOfType<PlayerController>();
            if (p != null)
            {
                p.GetComponent<Animator>().runtimeAnimatorController = GetAnimatorController();
            }
            if(a != null)
            {
                // The callback runs before UpdateShopUI refreshes the cells, so SetSelected has
                // already stored this skin.
                a.Invoke();
            }
            GameManager.Instance.shopManager.UpdateShopUI();

        });
    }

    public IPromise<Sprite> GetImage()
    {
        // The sprite is cached after the first successful load, so later calls resolve
        // immediately.
        if(img != null)
        {
            return Promise<Sprite>.Resolved(img);
        }
        Promise<Sprite> prm = new Promise<Sprite>();
        Media.GetSprite(product.IconURL, false).ThenInMainThread(s =>
        {
            img = s;
            prm.Resolve(s);
        }).CatchInMainThread(err =>
        {
            prm.Reject(err);
        });

        return prm;
    }

    public string GetDescription()
    {
        if(achievement == null)
        {
            return string.Empty;
        }
        return achievement.Description;
    }

    public int GetThreshold()
    {
        if(achievement == null)
        {
            return -1;
        }
        return achievement.ThresholdValue;
    }

    public int GetRemainingThreshold()
    {
        if(achievement == null || achievement.Achievement == null)
        {
            return -1;
        }
        // For example, a threshold of 5 with a user value of 3 leaves 2; -1 means there is no
        // threshold data.
        return achievement.ThresholdValue - achievement.Achievement.UserValue;
    }

    public IPromise<AchievementReward> MarkRewardedWatched()
    {
        // Achievements with the id "levels" are not credited by ad views; the rejection reaches
        // HandleVideoReward's catch, which resets the cell text.
        if(achievement == null || achievement.Achievement == null || achievement.Achievement.Id == "levels")
        {
            return Promise<AchievementReward>.Rejected(new Exception("Not a rewarded skin"));
        }
        // Falls back to the product id when the achievement has no id.
        return AchievementsController.IncrementUserValueAndClaim(achievement.Achievement.Id ?? product.ProductId, 1);
    }

    void WaitForInit(Action a)
    {
        GameManager.Instance.StartCoroutine(SubWaitForInit(a));
    }

    IEnumerator SubWaitForInit(Action a)
    {
        // Polls once per frame and does not wait for the achievement lookup.
        while (product == null || scriptable == null)
        {
            yield return null;
        }
        a();
    }

    void SetScriptable()
    {
        // Looks up the asset keyed by the product id with "_android" appended, then loads the
        // scriptable from that bundle at a path built from the same id.
        ShopProductAsset asset = product.Assets[product.ProductId + "_android"];
        asset.GetAssetBundle().ThenInMainThread(bundle =>
        {
            scriptable = bundle.LoadAsset<PlayerSkinScriptable>("assets/prefabs/players/scriptableskins/" + product.ProductId + ".asset");
        }).CatchInMainThread(err => {
            Debug.LogError("Error:" + err.Message);
        });
    }

    public int CompareTo(Skin other)
    {
        // Ascending by product Order; FillShop relies on this for cell order.
        return product.Order.CompareTo(other.product.Order);
    }

    public SkinType GetType()
    {
        // Without threshold data, an Order below 200 means Levels; with data, product Level 0
        // means Levels. For example, Order 150 with no achievement gives Levels.
        if(achievement == null)
        {
            if(product.Order < 200)
            {
                return SkinType.Levels;
            }
            else
            {
                return SkinType.Rewarded;
            }
        }
        return product.Level == 0 ? SkinType.Levels : SkinType.Rewarded;
    }
    
}
