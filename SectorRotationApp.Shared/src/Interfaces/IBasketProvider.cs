using System;
using System.Collections.Generic;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface IBasketProvider : IDisposable
    {
        event Action<IMarketDataSubscription> TalrotroDataUpdate;
        event Action<bool> UpdateTimedData;

        void PopulateMarketData(Basket basket, int period, Action<Basket> asyncCallBack);
        void PopulateMarketData(Basket basket, int period, DateTime startDate, Action<Basket> asyncCallBack);
        void PopulateTimeFramesRelative(Basket basket, int period, bool timerStarted);
        void PopulateReferenceData(IEnumerable<Basket> baskets, List<string> fields);
        void StartTimer(DateTime startTime, int periodInMinutes, bool isLeftGrid);
        void StopTimer();
        void Subscribe(IEnumerable<Basket> baskets);
        void UnSubscribe();
    }
}
