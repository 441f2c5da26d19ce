/*
 * Drives the client side of achievements: it looks achievements up in the cached catalogue,
 * records user progress, and turns thresholds into shop products. Most progress and claim methods
 * follow one pattern. They post to an achievements endpoint without chaining that request into the
 * returned promise. They separately apply the same change to the locally cached achievement, save
 * it, and resolve from that local result. When a server reply arrives, its handler folds values,
 * action tokens, products or profile back into the cache, account and shop. Every lookup goes
 * through GetOne, which refetches the catalogue once on a miss.
 */
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Request;
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Services.MetaGame.Achievements.Model;
using AlreNor.Services.MetaGame.Shop;
using AlreNor.Tools.Extensions;
using RSG;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AlreNor.Services.MetaGame.Achievements
{
    public static class AchievementsController
    {

        #region Accessors

        /// <summary>
        /// Forwards to the SDK with the admin flag false and passes forceReset through unchanged.
        /// </summary>
        public static IPromise<AchievementsCatalogue> GetAll(bool forceReset = false)
        {
            return AchievementsSDK.GetAll(false, forceReset);
        }

        public static IPromise<Achievement> GetOne(string achievementId, bool forceReset = false)
        {
            return GetAll(forceReset).Then(achievementsCatalogue =>
            {
                // On a miss, the method retries once with forceReset true, and the second miss
                // reaches the rejection branch, so there are at most two lookups. Example:
                // GetOne("x") misses and calls GetOne("x", true), which misses again and rejects
                // with "Achievement x not found".
                if (achievementsCatalogue.Achievements.ContainsKey(achievementId))
                {
                    return Promise<Achievement>.Resolved(achievementsCatalogue.Achievements[achievementId]);
                }
                else
                {
                    if (forceReset)
                    {
                        return Promise<Achievement>.Rejected(new System.Exception("Achievement " + achievementId + " not found"));
                    }
                    else
                    {
                        return GetOne(achievementId, true);
                    }
                }
            });
        }

        #endregion

        #region Progression

        public static IPromise<bool> SetUserValue(string achievementId, int userValue)
        {
            return SendUserValue(achievementId, userValue, false);
        }

        public static IPromise<bool> IncrementUserValue(string achievementId, int userValue)
        {
            return SendUserValue(achievementId, userValue, true);
        }

        private static IPromise<bool> SendUserValue(string achievementId, int userValue, bool isIncrement)
        {
            // increment carries the same flag that is passed to the local update below.
            JSONObject achievementToSendJson = new JSONObject
            {
                { "key", achievementId },
                { "value", userValue },
                { "increment", isIncrement }
            };

            // This request's promise is not returned. Its handler runs whenever the reply arrives,
            // applies the server's number for this achievement, and then registers any action
            // tokens it sent.
            DevTools.DataLoader.GetOne<JSONObjectClass>("/achievements/send", null, achievementToSendJson, null, true).Then(result =>
            {
                return GetOne(achievementId).Then(achievement =>
                {
                    // Manage prizes immediately because check the whole catalogue in the same time
                    if (result.Data != null
                        && result.Data["achievements"] != null
                        && result.Data["achievements"].AsObject != null
                        && result.Data["achievements"].AsObject[achievementId] != null)
                    {
                        // Uses the single-argument overload with the server's value for this id.
                        achievement.UpdateUserValueAndCheckReward(result.Data["achievements"].AsObject[achievementId].AsInt);
                    }

                    // Register Prizes
                    if (result.Data != null && result.Data["action_tokens"] != null && result.Data["action_tokens"].AsArray != null)
                    {
                        JSONArray actionTokens = result.Data["action_tokens"].AsArray;
                        for (int i = 0; i < actionTokens.Count; i++)
                        {
                            // Null or non-object entries are skipped. Each kept entry is read for
                            // action_id, action_token and data.threshold.
                            if (actionTokens[i] == null || actionTokens[i].AsObject == null)
                            {
                                continue;
                            }
                            JSONObject actionTokenData = actionTokens[i].AsObject;
                            achievement.RegisterActionToken(actionTokenData["action_id"].AsString, actionTokenData["action_token"].AsString, actionTokenData["data"].AsObject["threshold"].AsInt);
                        }
                        // Saved once after all tokens are registered, and only when the reply held
                        // an action_tokens array.
                        achievement.Save(false);
                    }
                });
            });

            // The caller's result comes from this local update, which is made without waiting for
            // the server, so the bool is what UpdateUserValueAndCheckReward returns here.
            return GetOne(achievementId).Then(achievement =>
            {
                bool result = achievement.UpdateUserValueAndCheckReward(userValue, isIncrement);
                achievement.Save(false);
                return Promise<bool>.Resolved(result);
            });
        }

        public static IPromise<bool> SetMultipleUserValues(Dictionary<string, int> achievementsJson)
        {
            Debug.LogWarning("This feature should not be used for the moment !");
            // The whole dictionary is serialized to one JSON string and sent as the single data
            // field.
            JSONObject jsonObject = new JSONObject
            {
                { "data", Newtonsoft.Json.JsonConvert.SerializeObject(achievementsJson) }
            };

            // The reply is only logged; the local catalogue is updated separately below.
            RequestHandler.Post("/achievements/send/multiple", jsonObject).Then(result =>
            {
                Debug.Log(result);
            });

            return GetAll().Then(catalogue =>
            {
                bool usersHaveAchievements = false;
                // Unknown keys are logged and skipped rather than failing the batch. With the call
                // on the left of ||, every key is updated, and the flag stays true once any update
                // returns true.
                foreach (string key in achievementsJson.Keys)
                {
                    Achievement achievement = catalogue.Achievements.ContainsKey(key) ? catalogue.Achievements[key] : null;
                    if (achievement == null)
                    {
                        Debug.Log("Achievement not found with key : " + key);
                        continue;
                    }
                    usersHaveAchievements = achievement.UpdateUserValueAndCheckReward(achievementsJson[key]) || usersHaveAchievements;
                }
                // Saved once after all keys, even when every key was unknown.
                catalogue.Save();
                return Promise<bool>.Resolved(usersHaveAchievements);
            });
        }
        #endregion

        #region Rewards

        public static IPromise<AchievementReward> ClaimReward(string achievementId, bool useCompensation = false)
        {
            return GetOne(achievementId).Then(achievement =>
            {
                //Add Tokens
                JSONObject requestData = new JSONObject();
                ShopProductRef prize = null;
                // Only the first threshold that holds both an action id and a token is claimed per
                // call. Its token is cleared locally before the request is sent.
                foreach (AchievementThreshold threshold in achievement.Thresholds)
                {
                    if (threshold.ActionId == null || threshold.ActionToken == null)
                    {
                        continue;
                    }
                    requestData.Add("action_id", threshold.ActionId);
                    requestData.Add("action_token", threshold.ActionToken);
                    threshold.ClearActionToken();
                    prize = threshold.Prize;
                    break;
                }

                // With no tokened threshold there is nothing to claim, so the promise rejects
                // before any save or request.
                if (prize == null)
                {
                    Debug.LogError("No reward available");
                    return Promise<AchievementReward>.Rejected(new System.Exception("No reward available"));
                }
                achievement.Save();



                //Request
                DevTools.DataLoader.GetOne<AchievementReward>("/achievements/claim", null, requestData, null, true).Then(achievementReward =>
                {
                    // Runs when the claim reply arrives, independent of the returned promise, and
                    // pushes the server's user and products into the account and shop.
                    Account.UpdateUserData(achievementReward.User);
                    ShopController.UpdateProducts(achievementReward.Products);
                    return Promise<AchievementReward>.Resolved(achievementReward);
                });

                // Both locals are filled by the parallel requests below and read only after
                // Promise.All resolves.
                SelfUser selfUser = null;
                ShopCatalogue shopCatalogue = null;
                List<IPromise> requests = new List<IPromise>()
                {
                    Account.GetProfile().Then(user => selfUser = user),
                    ShopController.GetCatalogue().Then(catalogue => shopCatalogue = catalogue)
                };
                // The returned reward is built from the local shop grant; useCompensation is
                // passed straight to AddProductQuantity.
                return Promise.All(requests).Then(() => shopCatalogue.AddProductQuantity(prize, true, useCompensation)).Then(shopProduct =>
                {
                    AchievementReward claimResponse = new AchievementReward(shopProduct, selfUser);
                    return Promise<AchievementReward>.Resolved(claimResponse);
                });
            });
        }

        public static IPromise<AchievementReward> SetUserValueAndClaim(string achievementId, int userValue)
        {
            return SendUserValueAndClaim(achievementId, userValue, false);
        }

        public static IPromise<AchievementReward> IncrementUserValueAndClaim(string achievementId, int userValue)
        {
            return SendUserValueAndClaim(achievementId, userValue, true);
        }

        private static IPromise<AchievementReward> SendUserValueAndClaim(string achievementId, int userValue, bool increment)
        {
            return GetOne(achievementId).Then(achievement =>
            {
                // Applies the value locally and returns the thresholds that decide which prizes
                // are granted below.
                List<AchievementThreshold> thresholds = achievement.UpdateUserValueAndGetThresholds(userValue, increment);
                achievement.Save();

                //Send event to database.
                JSONObject achievementToSendJson = new JSONObject
                {
                    { "key", achievementId },
                    { "value", achievement.UserValue }
                };

                // Sends achievement.UserValue as it stands after the local update, not the
                // userValue argument. The reply handler is not chained into the returned promise.
                DevTools.DataLoader.GetOne<JSONObjectClass>("/achievements/send/claim", null, achievementToSendJson, null, true).Then(result =>
                {
                    List<ShopProduct> products = new List<ShopProduct>(result.Data["products"].AsArray.ConvertIntoList<ShopProduct>());
                    return Account.GetProfile().Then((newSelfUser) =>
                    {
                        // An empty profile in the reply means the freshly fetched profile is used
                        // and the account data is not overwritten.
                        SelfUser updatedSelfUser = (result.Data["profile"].Count == 0) ? newSelfUser : result.Data["profile"].AsObject.ConvertInto<SelfUser>();
                        AchievementReward claimResponse = new AchievementReward(products, updatedSelfUser);

                        if (result.Data["profile"].Count != 0)
                        {
                            Account.UpdateUserData(claimResponse.User);
                        }
                        // Products are pushed to the shop whether or not a profile came back.
                        ShopController.UpdateProducts(claimResponse.Products);
                        return Promise<AchievementReward>.Resolved(claimResponse);
                    });
                });

                // Rejects when no threshold was returned; the server request above has already
                // been sent by then.
                if (thresholds.Count == 0)
                {
                    return Promise<AchievementReward>.Rejected(new System.Exception("No reward for this achievement"));
                }

                List<ShopProductRef> prizes = new List<ShopProductRef>();
                foreach (AchievementThreshold threshold in thresholds)
                {
                    // Each threshold yields one prize and one analytics event carrying the
                    // achievement name and the threshold's Max.
                    threshold.ClearActionToken();
                    prizes.Add(threshold.Prize);

                    GameEvents.AchievementUnlocked(achievement.Name, threshold.Max);
                }

                if (prizes.Count == 0)
                {
                    return Promise<AchievementReward>.Rejected(new System.Exception("No reward for this achievement"));
                }

                SelfUser selfUser = null;
                ShopCatalogue shopCatalogue = null;
                // A profile failure is logged and turned into null, so it does not block the
                // grant; a catalogue failure still rejects.
                List<IPromise> requests = new List<IPromise>()
                {
                    Account.GetProfile().Catch(error => { Debug.Log(error); return Promise<SelfUser>.Resolved(null); })
                        .Then(user => selfUser = user),
                    ShopController.GetCatalogue().Then(catalogue => shopCatalogue = catalogue)
                };

                achievement.Save();

                // Prizes are unlocked one after another against the loaded catalogue, and the
                // reward wraps the resulting products.
                return Promise.All(requests).Then(() => ShopController.UnlockMultipleShopProductSequential(shopCatalogue, prizes)).Then((shopProducts) =>
                {
                    List<ShopProduct> products = new List<ShopProduct>(shopProducts);
                    AchievementReward claimResponse = new AchievementReward(products, selfUser);
                    return Promise<AchievementReward>.Resolved(claimResponse);
                });
            }).Catch((error) =>
            {
                // Any rejection in the chain is logged and passed on unchanged.
                Debug.LogError(error);
                return Promise<AchievementReward>.Rejected(error);
            });

        }

        public static IPromise<AchievementReward> SetUserValueAndClaimMultiple(Dictionary<string, int> achievements)
        {
            JSONObject jsonObject = new JSONObject
            {
                { "data", Newtonsoft.Json.JsonConvert.SerializeObject(achievements) }
            };

            // The reply handler runs on its own; the returned promise comes from the local prize
            // collection at the end.
            DevTools.DataLoader.GetOne<JSONObjectClass>("/achievements/send/claim/multiple", null, jsonObject, null, true)
            .Then(result =>
            {
                List<ShopProduct> products = new List<ShopProduct>();
                List<IPromise> requests = new List<IPromise>();
                foreach (KeyValuePair<string, int> sentAchievement in achievements)
                {
                    // Starts one GetOne per sent key and runs them together. Each applies and
                    // saves the server's value for that key when the reply has one.
                    requests.Add(GetOne(sentAchievement.Key).Then(achievement =>
                    {
                        //Manage Prizes
                        if (result.Data != null
                            && result.Data["achievements"] != null
                            && result.Data["achievements"].AsObject != null
                            && result.Data["achievements"].AsObject[sentAchievement.Key] != null)
                        {
                            achievement.UpdateUserValueAndCheckReward(result.Data["achievements"].AsObject[sentAchievement.Key].AsInt);
                            achievement.Save();
                        }
                        List<ShopProduct> claimedProducts = result.Data["products"].AsArray.ConvertIntoList<ShopProduct>();
                        // Every achievement gets the same product list; it is added once.
                        if (products.Count == 0)
                        {
                            foreach (ShopProduct product in claimedProducts)
                            {
                                products.Add(product);
                            }
                        }
                    }));
                }

                // Once every per-key update finishes, the profile is resolved the same way as in
                // the single-achievement claim.
                return Promise.All(requests).Then(() =>
                {
                    return Account.GetProfile().Then((selfUser) =>
                    {
                        SelfUser newSelfUser = (result.Data["profile"].Count == 0) ? selfUser : result.Data["profile"].AsObject.ConvertInto<SelfUser>();
                        AchievementReward claimResponse = new AchievementReward(products, newSelfUser);
                        if (result.Data["profile"].Count != 0)
                        {
                            Account.UpdateUserData(claimResponse.User);
                        }
                        ShopController.UpdateProducts(claimResponse.Products);
                        return Promise<AchievementReward>.Resolved(claimResponse);
                    });
                });

            });

            // Collects prizes locally, one achievement at a time, then unlocks them in order after
            // the profile and catalogue have loaded.
            return GetAchievementPrizesSequential(achievements).Then(prizes =>
            {
                SelfUser selfUser = null;
                ShopCatalogue shopCatalogue = null;
                List<IPromise> requests = new List<IPromise>()
                {
                    Account.GetProfile().Catch(error => { Debug.Log(error); return Promise<SelfUser>.Resolved(null); })
                        .Then(user => selfUser = user),
                    ShopController.GetCatalogue().Then(catalogue => shopCatalogue = catalogue)
                };

                return Promise.All(requests).Then(() => ShopController.UnlockMultipleShopProductSequential(shopCatalogue, prizes)).Then((shopProducts) =>
                {
                    List<ShopProduct> products = new List<ShopProduct>(shopProducts);
                    AchievementReward claimResponse = new AchievementReward(products, selfUser);
                    return Promise<AchievementReward>.Resolved(claimResponse);
                });
            });
        }

        /// <summary>
        /// Recurses by index and waits for each GetOne before moving to the next, adding prizes to
        /// the shared list. Keys and Values of the same unchanged dictionary enumerate in matching
        /// order, so ElementAt(index) pairs each key with its value. Example: two entries run index
        /// 0, then 1, and the index-2 call resolves with the list.
        /// </summary>
        private static IPromise<List<ShopProductRef>> GetAchievementPrizesSequential(Dictionary<string, int> achievements, List<ShopProductRef> prizes = null, int index = 0)
        {
            if (prizes == null)
            {
                prizes = new List<ShopProductRef>();
            }

            if (index >= achievements.Count)
            {
                return Promise<List<ShopProductRef>>.Resolved(prizes);
            }

            return GetOne(achievements.Keys.ElementAt(index)).Then(achievement =>
            {
                List<AchievementThreshold> thresholds = achievement.UpdateUserValueAndGetThresholds(achievements.Values.ElementAt(index));
                achievement.Save();
                // An achievement with no thresholds is skipped with a warning rather than failing
                // the batch.
                if (thresholds.Count == 0)
                {
                    Debug.LogWarning(new System.Exception("No reward for achievement " + achievement.Name));
                    return GetAchievementPrizesSequential(achievements, prizes, index+1);
                }

                foreach (AchievementThreshold threshold in thresholds)
                {
                    threshold.ClearActionToken();
                    prizes.Add(threshold.Prize);

                    GameEvents.AchievementUnlocked(achievement.Name, threshold.Max);
                }

                if (prizes.Count == 0)
                {
                        Debug.LogWarning(new System.Exception("No reward for achievement " + achievement.Name));
                        return GetAchievementPrizesSequential(achievements, prizes, index+1);
                }

                achievement.Save();

                return GetAchievementPrizesSequential(achievements, prizes, index+1);
            });
        }
        #endregion
    }
}
