/*
 * Initializes the Facebook SDK only while it reports not yet initialized.
 */
namespace AlreNor.Tools.Facebook
{
    public static class FbWraper
    {
        public static void Init()
        {
            if (!global::Facebook.Unity.FB.IsInitialized)
            {
                global::Facebook.Unity.FB.Init();
            }
        }
    }
}
