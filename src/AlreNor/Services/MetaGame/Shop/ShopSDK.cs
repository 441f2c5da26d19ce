namespace AlreNor.Services.MetaGame.Shop
{
    public static class ShopSDK
    {
        /// <summary>
        /// Forgets the catalogue, for instance when another application is selected.
        /// </summary>
        public static void Reset()
        {
            ShopController.Reset();
        }
    }
}
