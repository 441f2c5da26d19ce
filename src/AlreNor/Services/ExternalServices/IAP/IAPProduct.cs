/*
 * Pairs a store product id with its Unity IAP product type, for IAPManager.Init to register.
 */
using UnityEngine.Purchasing;

namespace AlreNor.Services.ExternalServices.IAP
{
    public class IAPProduct
    {
        public string Id { get; private set; }
        public ProductType Type { get; private set; }

        public IAPProduct(string id, ProductType type)
        {
            Id = id;
            Type = type;
        }
    }
}
