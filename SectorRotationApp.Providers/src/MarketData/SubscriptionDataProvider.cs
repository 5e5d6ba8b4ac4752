using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Talrotrolp.Blpapi;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    /// <summary>
    /// Live field subscriptions on //blp/mktdata, one per basket, through the shared session.
    /// Each update fills the subscription's fields and is passed on through MarketDataUpdate.
    /// </summary>
    public class SubscriptionDataProvider : ISubscriptionDataProvider, IDisposable
    {
        private static readonly Name REASON = new Name("reason");
        private static readonly Name MESSAGE = new Name("message");

        private readonly SessionManager _sessionManager;
        /// <summary>
        /// This list is guarded by its own lock, and the session is called outside it.
        /// </summary>
        private readonly List<MarketDataSubscription> _subscriptions = new List<MarketDataSubscription>();

        public event Action<IMarketDataSubscription> MarketDataUpdate;

        public SubscriptionDataProvider(SessionManager sessionManager)
        {
            _sessionManager = sessionManager;
            _sessionManager.SubscribeToEvent("MarketDataEvents", OnMarketData);
            _sessionManager.SubscribeToEvent("SubscriptionFailure", OnSubscriptionFailure);
        }

        /// <summary>
        /// A basket already subscribed, or one without a ticker, is left as it is.
        /// </summary>
        public void Subscribe(Basket basket, IEnumerable<string> fields)
        {
            var subscription = new MarketDataSubscription(basket, fields);
            lock (_subscriptions)
            {
                // The check and the add share the lock, so two calls for one basket add it once.
                if (subscription.Subscription == null || _subscriptions.Any(s => s.Ticker == basket))
                {
                    return;
                }
                _subscriptions.Add(subscription);
            }
            // This is sent after the lock is left. The entry is already listed, so an UnSubscribe
            // in between includes it.
            _sessionManager.GetSession().Subscribe(new List<Subscription> { subscription.Subscription });
        }

        public void UnSubscribe()
        {
            List<Subscription> ended;
            lock (_subscriptions)
            {
                // The list is copied and cleared under the lock, and the session call works on the
                // copy.
                ended = _subscriptions.Select(s => s.Subscription).ToList();
                _subscriptions.Clear();
            }
            // Nothing is sent when no subscription is held.
            if (ended.Count > 0)
            {
                _sessionManager.GetSession().Unsubscribe(ended);
            }
        }

        private void OnMarketData(Message msg)
        {
            var subscription = (MarketDataSubscription)msg.CorrelationID.Object;
            foreach (var field in subscription.DataFields.Where(f => msg.HasElement(f.Name)))
            {
                // Values are parsed the same way as reference data: a double where the text reads
                // as one, else the text.
                field.Value = MarketDataProvider.Value(msg.GetElementAsString(new Name(field.Name)));
            }
            // This is raised for every message, even one that carries none of the subscribed
            // fields.
            MarketDataUpdate?.Invoke(subscription);
        }

        private void OnSubscriptionFailure(Message msg)
        {
            var subscription = (MarketDataSubscription)msg.CorrelationID.Object;
            // The failure is only logged. The subscription stays listed, so a later Subscribe for
            // the same basket is skipped.
            Trace.WriteLine(string.Format("Subscription {0} failed: {1}", subscription.Ticker.Ticker, msg.GetElement(REASON).GetElementAsString(MESSAGE)), "WARN");
        }

        public void Dispose()
        {
            UnSubscribe();
        }
    }
}
