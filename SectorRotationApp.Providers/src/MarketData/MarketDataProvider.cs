/*
 * Builds requests for //blp/refdata and sends them through the shared session, with a result
 * object as the correlation ID. Each response handler casts that object back and fills it. History
 * requests do not block: GetHistory returns at once, and later OnHistoricalData or OnIntradayBars
 * sets Prices and Dates, or ErrorMessage, then calls Completed on the result built with the
 * caller's callback. Reference requests block: GetReferenceData waits on its result list until
 * OnReferenceData, on the session's thread, fills it and pulses. Weight list fields fill the
 * result's Tickers and Weights instead of a field Value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Talrotrolp.Blpapi;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    /// <summary>
    /// Bar and reference data requests on //blp/refdata through the shared session. Bars come
    /// back as rows of close, open, high, low and volume, the layout the baskets keep.
    /// </summary>
    public class MarketDataProvider : IMarketDataProvider
    {
        /// <summary>
        /// SECURITY serves both as the intraday request parameter and as the security element in
        /// reference answers and weight lists.
        /// </summary>
        private static readonly Name SECURITIES = new Name("securities");
        private static readonly Name SECURITY = new Name("security");
        private static readonly Name FIELDS = new Name("fields");
        private static readonly Name START_DATE = new Name("startDate");
        private static readonly Name END_DATE = new Name("endDate");
        private static readonly Name START_DATE_TIME = new Name("startDateTime");
        private static readonly Name END_DATE_TIME = new Name("endDateTime");
        private static readonly Name INTERVAL = new Name("interval");
        private static readonly Name SECURITY_DATA = new Name("securityData");
        private static readonly Name FIELD_DATA = new Name("fieldData");
        private static readonly Name SECURITY_ERROR = new Name("securityError");
        private static readonly Name RESPONSE_ERROR = new Name("responseError");
        private static readonly Name FIELD_EXCEPTIONS = new Name("fieldExceptions");
        private static readonly Name FIELD_ID = new Name("fieldId");
        private static readonly Name ERROR_INFO = new Name("errorInfo");
        private static readonly Name MESSAGE = new Name("message");
        private static readonly Name BAR_DATA = new Name("barData");
        private static readonly Name BAR_TICK_DATA = new Name("barTickData");
        private static readonly Name DATE = new Name("date");
        private static readonly Name TIME = new Name("time");
        private static readonly Name WEIGHT = new Name("weight");

        /// <summary>
        /// Fields whose value is a list of securities with weights: an index's members and its
        /// groups.
        /// </summary>
        private static readonly List<string> weightFields = new List<string> { "INDX_MWEIGHT", "INDX_GWEIGHT" };

        /// <summary>
        /// Daily fields in column order 0 to 4: close, open, high, low, volume.
        /// BasketProvider.BuildBars reads the columns in this order, so this list, barFields and
        /// that method must stay in step.
        /// </summary>
        private static readonly List<string> historyFields = new List<string> { "PX_LAST", "OPEN", "HIGH", "LOW", "VOLUME" };
        /// <summary>
        /// Intraday bar element names in the same column order as historyFields.
        /// </summary>
        private static readonly List<string> barFields = new List<string> { "close", "open", "high", "low", "volume" };
        private readonly SessionManager _sessionManager;

        public MarketDataProvider(SessionManager sessionManager)
        {
            _sessionManager = sessionManager;
            _sessionManager.SubscribeToEvent("HistoricalDataResponse", OnHistoricalData);
            _sessionManager.SubscribeToEvent("IntradayBarResponse", OnIntradayBars);
            _sessionManager.SubscribeToEvent("ReferenceDataResponse", OnReferenceData);
        }

        /// <summary>
        /// The service is looked up on every access, so it always comes from the current session.
        /// </summary>
        private Service RefData
        {
            get { return _sessionManager.GetSession().GetService("//blp/refdata"); }
        }

        /// <summary>
        /// Asks for the bars of a period from startDate to endDate: an intraday period as bars of
        /// its minutes, any other as daily bars. The callback gets the result once it is in, with
        /// ErrorMessage set and no prices when the security is unknown.
        /// </summary>
        public IMarketDataSyncHistoryResult GetHistory(ITicker ticker, int period, DateTime startDate, DateTime endDate, Action<IMarketDataSyncHistoryResult> asyncCallBack)
        {
            // First throws when the period is not in PeriodEnum; BasketProvider.PopulateMarketData
            // catches exceptions from GetHistory and turns them into a failed result.
            var periodSettings = GlobalPeriodSettings.PeriodEnum.First(p => p.periodNumber == period);
            // The same object is returned, passed as the correlation ID and filled by the handler
            // later.
            var result = new MarketDataSyncHistoryResult(ticker, historyFields, asyncCallBack, null, period);
            Request request;
            if (periodSettings.isIntraDay)
            {
                request = RefData.CreateRequest("IntradayBarRequest");
                request.Set(SECURITY, ticker.Ticker);
                request.Set(INTERVAL, periodSettings.intraMinutes);
                // Format "s" gives yyyy-MM-ddTHH:mm:ss with no offset, so the time is sent as
                // given.
                request.Set(START_DATE_TIME, startDate.ToString("s", CultureInfo.InvariantCulture));
                request.Set(END_DATE_TIME, endDate.ToString("s", CultureInfo.InvariantCulture));
            }
            else
            {
                request = RefData.CreateRequest("HistoricalDataRequest");
                request.Append(SECURITIES, ticker.Ticker);
                historyFields.ForEach(f => request.Append(FIELDS, f));
                // Daily requests take only the date, so the time of day is dropped.
                request.Set(START_DATE, startDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                request.Set(END_DATE, endDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
            // Returns without waiting; Prices and Dates are set later on the session's thread.
            _sessionManager.GetSession().SendRequest(request, new CorrelationID(result));
            return result;
        }

        /// <summary>
        /// Waits for the fields of each ticker. A field the service does not give keeps a null
        /// Value.
        /// </summary>
        public IList<IReferenceDataSyncResult> GetReferenceData(IEnumerable<string> tickers, List<string> fields)
        {
            // One request covers all tickers: one result per ticker, and one DataField per field
            // whose Value stays null until the answer fills it.
            var request = RefData.CreateRequest("ReferenceDataRequest");
            var results = new List<IReferenceDataSyncResult>();
            foreach (var ticker in tickers)
            {
                request.Append(SECURITIES, ticker);
                var result = new ReferenceDataSyncResult(fields) { Ticker = ticker };
                fields.ForEach(f => result.DataFields.Add(new DataField(f)));
                results.Add(result);
            }
            // Fields are appended once, after every security.
            fields.ForEach(f => request.Append(FIELDS, f));
            // The answer is handled on the session's thread, which pulses once the results are in.
            lock (results)
            {
                // The request is sent while the lock is held, and OnReferenceData needs the same
                // lock, so its pulse cannot come before Monitor.Wait releases the lock. Wait has
                // no timeout, so the call returns only after that pulse.
                _sessionManager.GetSession().SendRequest(request, new CorrelationID(results));
                Monitor.Wait(results);
            }
            // Tickers with a security error or a field exception keep null Values.
            return results;
        }

        private void OnHistoricalData(Message msg)
        {
            var result = (MarketDataSyncHistoryResult)msg.CorrelationID.Object;
            var securityData = msg.GetElement(SECURITY_DATA);
            if (securityData.HasElement(SECURITY_ERROR.ToString()))
            {
                // Prices stay null, which BasketProvider.OnHistory reads as a failed fetch.
                result.ErrorMessage = securityData.GetElement(SECURITY_ERROR).GetElementAsString(MESSAGE);
            }
            else
            {
                Fill(result, securityData.GetElement(FIELD_DATA), DATE, historyFields);
            }
            // Completed is called on both the error path and the filled path.
            result.Completed();
        }

        private void OnIntradayBars(Message msg)
        {
            var result = (MarketDataSyncHistoryResult)msg.CorrelationID.Object;
            if (msg.HasElement(RESPONSE_ERROR))
            {
                result.ErrorMessage = msg.GetElement(RESPONSE_ERROR).GetElementAsString(MESSAGE);
            }
            else
            {
                // Intraday bars sit under barData.barTickData and are dated by their time element.
                Fill(result, msg.GetElement(BAR_DATA).GetElement(BAR_TICK_DATA), TIME, barFields);
            }
            result.Completed();
        }

        /// <summary>
        /// One row per bar, the columns in the order of the names given; a missing value stays 0.
        /// </summary>
        private static void Fill(MarketDataSyncHistoryResult result, Element bars, Name date, List<string> columns)
        {
            // Five fixed columns, matching the five names in historyFields and barFields.
            var prices = new double[bars.NumValues, 5];
            var dates = new DateTime[bars.NumValues];
            for (int i = 0; i < bars.NumValues; i++)
            {
                var bar = bars.GetValueAsElement(i);
                dates[i] = bar.GetElementAsDatetime(date);
                for (int c = 0; c < columns.Count; c++)
                {
                    // A missing element leaves 0; for example, a bar without volume adds 0 when
                    // BuildBars sums volume.
                    if (bar.HasElement(columns[c]))
                    {
                        prices[i, c] = bar.GetElementAsFloat64(new Name(columns[c]));
                    }
                }
            }
            result.Prices = prices;
            result.Dates = dates;
        }

        private void OnReferenceData(Message msg)
        {
            // This is the same list GetReferenceData is waiting on.
            var results = (List<IReferenceDataSyncResult>)msg.CorrelationID.Object;
            lock (results)
            {
                try
                {
                    var securityData = msg.GetElement(SECURITY_DATA);
                    for (int i = 0; i < securityData.NumValues; i++)
                    {
                        var data = securityData.GetValueAsElement(i);
                        string ticker = data.GetElementAsString(SECURITY);
                        // A ticker with a security error is logged and skipped, so its fields stay
                        // null.
                        if (data.HasElement(SECURITY_ERROR.ToString()))
                        {
                            Trace.WriteLine(string.Format("Reference data {0}: {1}", ticker, data.GetElement(SECURITY_ERROR).GetElementAsString(MESSAGE)), "WARN");
                            continue;
                        }
                        var fieldData = data.GetElement(FIELD_DATA);
                        // Results are matched by ticker text; if the same ticker was asked twice,
                        // only its first result is filled.
                        var result = results.First(r => r.Ticker == ticker);
                        foreach (var field in result.DataFields.Where(f => fieldData.HasElement(f.Name)))
                        {
                            // Weight fields fill Tickers and Weights and leave Value null.
                            // SetWeights replaces both lists, so when both weight fields are asked
                            // the one handled last wins.
                            if (weightFields.Contains(field.Name))
                            {
                                SetWeights(result, fieldData.GetElement(new Name(field.Name)));
                                continue;
                            }
                            // Every value is read as text, then Value turns it into a number where
                            // it parses.
                            field.Value = Value(fieldData.GetElementAsString(new Name(field.Name)));
                        }
                        // Field exceptions are only logged; those fields keep null Values.
                        var fieldExceptions = data.GetElement(FIELD_EXCEPTIONS);
                        for (int j = 0; j < fieldExceptions.NumValues; j++)
                        {
                            var fieldException = fieldExceptions.GetValueAsElement(j);
                            Trace.WriteLine(string.Format("Reference data {0} {1}: {2}", ticker, fieldException.GetElementAsString(FIELD_ID),
                                fieldException.GetElement(ERROR_INFO).GetElementAsString(MESSAGE)), "WARN");
                        }
                    }
                }
                finally
                {
                    // The waiting caller is released even when the answer could not be read.
                    Monitor.Pulse(results);
                }
            }
        }

        /// <summary>
        /// The securities of a list field and their weights, in the list's order.
        /// </summary>
        private static void SetWeights(IReferenceDataSyncResult result, Element list)
        {
            // Fresh lists on every call, so earlier members are not kept.
            result.Tickers = new List<StaticData>();
            result.Weights = new List<double>();
            for (int i = 0; i < list.NumValues; i++)
            {
                var member = list.GetValueAsElement(i);
                result.Tickers.Add(new StaticData { Ticker = member.GetElementAsString(SECURITY) });
                result.Weights.Add(member.GetElementAsFloat64(WEIGHT));
            }
        }

        /// <summary>
        /// A field's value: a number where it reads as one, else its text.
        /// </summary>
        internal static object Value(string text)
        {
            double number;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separator: "1e3" gives 1000.0, while "1,000" stays text.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : text;
        }
    }
}
