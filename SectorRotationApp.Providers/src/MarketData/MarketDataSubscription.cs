/*
 * Pairs one basket with the fields to stream for it. Each field name gets an empty DataField, and
 * a Subscription is built on the basket's ticker with this object as its correlation ID, so
 * updates can be routed back to it.
 */
using System.Collections.Generic;
using System.Linq;
using Talrotrolp.Blpapi;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    internal class MarketDataSubscription : IMarketDataSubscription
    {
        #region Public Properties
        public ITicker Ticker { get; private set; }
        public bool? IsLeftGrid { get; private set; }
        public IList<IDataField> DataFields { get; private set; }
        public Subscription Subscription { get; private set; }
        #endregion

         #region Constructors
        internal MarketDataSubscription(Basket basket, IEnumerable<string> fields)
        {
            Ticker = basket;
            DataFields = new List<IDataField>();
            IsLeftGrid = basket.isLeft;

            foreach (var field in fields)
                DataFields.Add(new DataField(field));

            // A null or empty ticker leaves Subscription null while DataFields is still filled, so
            // callers must check it before subscribing.
            if (!string.IsNullOrEmpty(Ticker.Ticker))
            {
                Subscription = new Subscription(
                    Ticker.Ticker,
                    fields.ToList(),
                    new CorrelationID(this)
                );
            }
        }
        #endregion
    }
}
