using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Request;
using RSG;
using Xunit;

public class ServerTests
{
    [Fact]
    public void RequestHandlerPostGetsTheAnswerItsCallerReads() => Scene.Run(() =>
    {
        APIResponse response = null;
        Exception error = null;
        RequestHandler.Post("/achievements/send", new JSONObject { { "key", "pirate" }, { "value", 2 }, { "increment", false } })
            .Then(r => { response = r; });
        RequestHandler.Post("/no/such/route", null).Catch(e => { error = e; });
        Scene.Until(() => response != null && error != null);
        Assert.Equal(2, response.Data["achievements"]["pirate"].AsInt);
        Assert.Equal(ERROR_STATUS.NOT_FOUND, ((AlreNorError)error).Status);
    }, online: true);
}
