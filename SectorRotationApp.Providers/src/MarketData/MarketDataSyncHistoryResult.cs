/*
 * Holds one history request (its ticker, fields and time period) and its results as Dates plus a
 * Prices matrix, while acting as an IAsyncResult. The caller can wait on AsyncWaitHandle, poll
 * IsCompleted or supply a callback. The fetching side fills the data and then calls Completed,
 * which signals the handle if one exists and invokes the callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SectorRotationApp.Interfaces;

namespace SectorRotationApp.Providers.MarketData
{
    public class MarketDataSyncHistoryResult : IMarketDataSyncHistoryResult, IAsyncResult
    {
        #region Public Properties
        public string ErrorMessage { get; set; }
        private ManualResetEvent _asyncWaitHandler;
        #endregion

        #region IAsyncResult Members

        internal MarketDataSyncHistoryResult(ITicker ticker, IEnumerable<string> fields,
            Action<IMarketDataSyncHistoryResult> asyncCallBack, object asyncState, int timePeriod)
        {

            Ticker = ticker;
            TimePeriod = timePeriod;
            AsyncCallback = asyncCallBack;
            AsyncState = asyncState;
            _fields = new List<IDataField>();
            foreach (var field in fields)
                _fields.Add(new DataField(field));
        }
        public Action<IMarketDataSyncHistoryResult> AsyncCallback { get; private set; }

        public object AsyncState { get; private set; }

        private readonly List<IDataField> _fields;
        public IList<IDataField> DataFields
        {
            get { return _fields; }
        }

        public IEnumerable<DateTime> Dates { get; set; }
        public double[,] Prices { get; set; }
        public ITicker Ticker { get; private set; }
        public bool isPartial { get; set; }
        public int TimePeriod { get; set; }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                // Created lazily with double-checked locking on this object. The handle starts in
                // the IsCompleted state, so a handle first requested after Completed is already
                // signaled.
                if (_asyncWaitHandler == null)
                {
                    lock (this)
                    {
                        if (_asyncWaitHandler == null)
                        {
                            _asyncWaitHandler = new ManualResetEvent(IsCompleted);
                        }
                    }
                }
                return this._asyncWaitHandler;
            }
        }

        /// <summary>
        /// Always false: completion is reported only through Completed.
        /// </summary>
        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted { get; private set; }
        #endregion

        #region Public Methods
        internal void Completed()
        {
            lock (this)
            {
                IsCompleted = true;
                if (_asyncWaitHandler != null)
                    _asyncWaitHandler.Set();
            }
            // Invoked after the lock is released, so the callback does not run while holding the
            // lock on this object.
            AsyncCallback?.Invoke(this);
        }
        #endregion
    }
}
