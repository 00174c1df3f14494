/*
 * Reads loyalty data for one order on demand and streams later changes.
 */
using System;
using Plugin.App.Models.GuestScreen;

namespace Plugin.App.Interfaces
{
    public interface ILoyaltyService
    {
        IObservable<LoyaltyData> LoyaltyChanged { get; }

        LoyaltyData GetLoyaltyContext(Guid orderId);
    }
}
