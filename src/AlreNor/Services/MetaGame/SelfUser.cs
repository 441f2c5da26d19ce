using AlreNor.Libs.JSON;

namespace AlreNor.Services.MetaGame
{
    /// <summary>
    /// The player's profile, as the server gives it.
    /// </summary>
    public class SelfUser : JSONObjectClass
    {
    }
}
