using System;
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface ISubscriptionDataProvider
    {
        event Action<IMarketDataSubscription> MarketDataUpdate;

        /// <summary>
        /// A basket that is already subscribed is skipped.
        /// </summary>
        void Subscribe(Basket basket, IEnumerable<string> fields);
        void UnSubscribe();
    }
}
