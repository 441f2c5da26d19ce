/*
 * Exercises AchievementsController's promise-based calls. Each test runs inside Scene.Run and
 * blocks on promises with Scene.Wait. Scene.Until polls for values that change later, after the
 * call's promise has already resolved. Scene.Relaunch checks that values and shop ownership are
 * read back afterwards. Tests passing online: true also post straight to request endpoints through
 * RequestHandler.Post. Catalogue replaces the local achievements catalogue before the controller
 * is first asked, and Error turns a rejected promise into its message so the rejection texts can
 * be compared.
 */
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Request;
using AlreNor.Services.MetaGame.Achievements;
using AlreNor.Services.MetaGame.Achievements.Model;
using AlreNor.Services.MetaGame.Shop;
using RSG;
using Xunit;
using Application = UnityEngine.Application;

public class AchievementsTests
{
    [Fact]
    public void GetOneLooksAnUnknownIdUpInAFreshCatalogueThenRejects() => Scene.Run(() =>
    {
        Catalogue("{\"levels\":{\"id\":\"levels\",\"name\":\"Levels\",\"thresholds\":[]}}");
        // GetAll gives back only the local catalogue's single entry, so the server's achievements
        // are not merged into that list.
        Assert.Equal(new[] { "levels" }, Scene.Wait(AchievementsController.GetAll()).Achievements.Keys);
        Assert.Equal("Pirate", Scene.Wait(AchievementsController.GetOne("pirate")).Name); // only the server's catalogue has it
        Assert.Equal("Achievement nope not found", Error(AchievementsController.GetOne("nope")));
    }, online: true);

    [Fact]
    public void SetAndIncrementUserValueSaveItAndTellWhenAThresholdIsCrossed() => Scene.Run(() =>
    {
        // The result tells whether this call crossed a threshold: 0 to 1 crosses nothing, so
        // false.
        Assert.False(Scene.Wait(AchievementsController.SetUserValue("pirate", 1)));
        Assert.True(Scene.Wait(AchievementsController.IncrementUserValue("pirate", 1)));  // 1 -> 2 reaches 2
        Assert.False(Scene.Wait(AchievementsController.IncrementUserValue("pirate", 3))); // already past it
        Assert.False(Scene.Wait(AchievementsController.SetUserValue("pirate", 1)));
        Assert.True(Scene.Wait(AchievementsController.SetUserValue("pirate", 7)));        // crossed again from below
        // Shows that the value 7 is read back after the relaunch, not lost with memory.
        Scene.Relaunch();
        Assert.Equal(7, Scene.Wait(AchievementsController.GetOne("pirate")).UserValue);
    });

    [Fact]
    public void IncrementUserValueSendsTheValueAndKeepsTheServersAnswer() => Scene.Run(() =>
    {
        Catalogue("{\"sent\":{\"id\":\"sent\",\"name\":\"Sent\",\"thresholds\":[]}}");
        Scene.Wait(RequestHandler.Post("/achievements/send", new JSONObject { { "key", "sent" }, { "value", 3 }, { "increment", false } }));
        Achievement sent = Scene.Wait(AchievementsController.GetOne("sent"));
        Assert.False(Scene.Wait(AchievementsController.IncrementUserValue("sent", 1)));
        // Right after the call the local value is 1, counted from 0 and not from the server's 3.
        // The server's total replaces it only when its reply arrives.
        Assert.Equal(1, sent.UserValue);
        Scene.Until(() => sent.UserValue == 4); // the server added 1 to its 3
        // With the local value reset to 0, the 6 that follows can only come from the server's
        // total; local counting would give 2.
        sent.UpdateUserValueAndCheckReward(0);
        Scene.Wait(AchievementsController.IncrementUserValue("sent", 2));
        Scene.Until(() => sent.UserValue == 6); // and 2 to its 4
    }, online: true);

    [Fact]
    public void ClaimRewardClaimsThePrizeWithTheTokenTheServerGaveOnce() => Scene.Run(() =>
    {
        Assert.Equal("No reward available", Error(AchievementsController.ClaimReward("pirate")));
        AchievementThreshold threshold = Assert.Single(Scene.Wait(AchievementsController.GetOne("pirate")).Thresholds);
        Assert.True(Scene.Wait(AchievementsController.IncrementUserValue("pirate", 2)));
        Scene.Until(() => threshold.ActionToken != null); // the server's token for crossing 2
        // Built before ClaimReward so the same action token can be replayed to the server once it
        // has been used.
        JSONObject claim = new JSONObject { { "action_id", threshold.ActionId }, { "action_token", threshold.ActionToken } };
        AchievementReward reward = Scene.Wait(AchievementsController.ClaimReward("pirate"));
        Assert.Equal("pirate", Assert.Single(reward.Products).ProductId);
        Scene.Relaunch();
        // The prize is still owned after the relaunch, so the claim was recorded and not just
        // returned.
        Assert.True(Scene.Wait(ShopController.GetCatalogue()).FindProduct("pirate").IsOwned);
        Assert.Equal("No reward available", Error(AchievementsController.ClaimReward("pirate")));
        Assert.ThrowsAny<AlreNorError>(() => Scene.Wait(RequestHandler.Post("/achievements/claim", claim))); // used up
    }, online: true);

    [Fact]
    public void SetAndIncrementUserValueAndClaimUnlockEveryPassedThresholdsPrize() => Scene.Run(() =>
    {
        Catalogue("{\"levels\":{\"id\":\"levels\",\"name\":\"Levels\",\"thresholds\":[" +
            "{\"value\":6,\"prize\":{\"category\":\"skins\",\"product\":\"pirate\"}},{\"value\":7,\"prize\":{\"category\":\"skins\",\"product\":\"basic\"}}]}}");
        ShopCatalogue shop = Scene.Wait(ShopController.GetCatalogue());
        // 5 is below both local thresholds, 6 and 7, so the claim rejects even though the server
        // grants its own prize.
        Assert.Equal("No reward for this achievement", Error(AchievementsController.SetUserValueAndClaim("levels", 5)));
        Scene.Until(() => shop.FindProduct("ninja").IsOwned); // the prize of the server's threshold at 5
        // 5 + 2 = 7 passes both 6 and 7 in one step, so both prizes come back, in threshold order.
        AchievementReward reward = Scene.Wait(AchievementsController.IncrementUserValueAndClaim("levels", 2));
        Assert.Equal(new[] { "pirate", "basic" }, reward.Products.Select(p => p.ProductId));
        Assert.All(reward.Products, p => Assert.Equal(1, p.Quantity));
        // 7 to 8 passes no further threshold, so nothing is left to claim.
        Assert.Equal("No reward for this achievement", Error(AchievementsController.IncrementUserValueAndClaim("levels", 1)));
    }, online: true);

    [Fact]
    public void SetMultipleUserValuesAndSetUserValueAndClaimMultipleDoSoForEach() => Scene.Run(() =>
    {
        // The unknown id "nope" does not reject the batch, and the call still reports true.
        Assert.True(Scene.Wait(AchievementsController.SetMultipleUserValues(new() { { "levels", 1 }, { "pirate", 2 }, { "nope", 1 } })));
        Assert.False(Scene.Wait(AchievementsController.SetMultipleUserValues(new() { { "levels", 2 } })));
        Scene.Relaunch();
        Assert.Equal(2, Scene.Wait(AchievementsController.GetOne("levels")).UserValue);
        AchievementReward reward = Scene.Wait(AchievementsController.SetUserValueAndClaimMultiple(new() { { "levels", 5 }, { "pirate", 3 } }));
        Assert.Equal("ninja", Assert.Single(reward.Products).ProductId); // pirate's threshold was passed before
        Scene.Relaunch();
        // Both values of the batch are kept, not only the one whose threshold gave a prize.
        Assert.Equal(3, Scene.Wait(AchievementsController.GetOne("pirate")).UserValue);
        Assert.True(Scene.Wait(ShopController.GetCatalogue()).FindProduct("ninja").IsOwned);
    }, online: true);

    /// <summary>
    /// Wraps the given object as the "achievements" field of a one-element array and overwrites the
    /// catalogue file; for example, "{}" is written as [{"achievements":{}}].
    /// </summary>
    static void Catalogue(string achievements) =>
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "achievements_catalogue.json"), "[{\"achievements\":" + achievements + "}]");


    /// <summary>
    /// Fails the test if the promise resolves; otherwise returns the rejection's message.
    /// </summary>
    static string Error<T>(IPromise<T> promise) => Assert.ThrowsAny<Exception>(() => Scene.Wait(promise)).Message;
}
