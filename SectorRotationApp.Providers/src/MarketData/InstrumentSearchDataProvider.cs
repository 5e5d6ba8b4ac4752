/*
 * Searches instruments by free text through a shared session owned by a SessionManager. The
 * constructor only registers InitializeService as a ready callback, and that callback opens the
 * "//blp/instruments" service once and sets _isInitialized. Until it has run, and whenever the
 * session is inactive, Search throws. Search sends an instrumentListRequest whose correlation ID
 * wraps a fresh SearchRequestResult, subscribes a handler for "InstrumentListResponse" events,
 * then blocks polling a flag that the handler sets once ProcessSearchResponse has filled the
 * result. The public SearchResult field points at the latest Search call's result, and the
 * separate ProcessEventCallBack path appends into it.
 */
using System.Collections.Generic;
using System.Threading;
using Talrotrolp.Blpapi;
using SectorRotationApp.Shared.Models;
using SectorRotationApp.Interfaces;
using System;

namespace SectorRotationApp.Providers.MarketData
{
    public class InstrumentSearchDataProvider:IInstrumentSearchDataProvider, IDisposable, IErrorNotifier {
        #region Constants
        private const string Host = "localhost";
        private const int Port = 8194;

        private static readonly string DEFAULT_QUERY_STRING = "IBM";
        private static readonly int DEFAULT_MAX_RESULTS = 14;

        private static readonly string[] FILTERS_INSTRUMENTS = { "yellowKeyFilter", "languageOverride" };

        private static readonly Name INSTRUMENT_LIST_REQUEST = Name.GetName("instrumentListRequest");
        private static readonly Name INSTRUMENT_LIST_RESPONSE = Name.GetName("InstrumentListResponse");
        private static readonly Name PARSEKY_ELEMENT = Name.GetName("parseky");
        private static readonly Name NAME_ELEMENT = Name.GetName("name");
        private static readonly Name TICKER_ELEMENT = Name.GetName("ticker");

        private static readonly Name QUERY_ELEMENT = Name.GetName("query");
        private static readonly Name MAX_RESULTS_ELEMENT = Name.GetName("maxResults");
        private static readonly Name SECURITY_ELEMENT = Name.GetName("security");
        private static readonly Name DESCRIPTION_ELEMENT = Name.GetName("description");
        private static readonly Name RESULTS_ELEMENT = Name.GetName("results");
        private readonly Session _session;
        private readonly SessionManager _sessionManager;
        #endregion

        #region Private Members
        private readonly string d_queryString = DEFAULT_QUERY_STRING;
        private readonly Name d_requestType = INSTRUMENT_LIST_REQUEST;
        /// <summary>
        /// Sent as maxResults with every search, so one response lists at most 14 instruments.
        /// </summary>
        private readonly int d_maxResults = DEFAULT_MAX_RESULTS;
        private readonly Dictionary<string, string> d_filters = new Dictionary<string, string>();
        #endregion

        #region Event Handling
        public event EventHandler<ErrorEventArgs> ErrorOccurred;
        
        /// <summary>
        /// The event's second argument is always null here, and with no subscribers the call does
        /// nothing.
        /// </summary>
        private void OnErrorOccurred(string errorMessage)
        {
            ErrorOccurred?.Invoke(this, new ErrorEventArgs(errorMessage, null));
        }
#endregion
        #region Fields
        /// <summary>
        /// Reassigned at the start of every Search, before the request is sent, and read by
        /// OnProcessSearchResponse.
        /// </summary>
        public SearchRequestResult SearchResult;
        /// <summary>
        /// Seeds each new SearchRequestResult with a "security" and a "description" placeholder
        /// field; ProcessSearchResponse clears these and writes one such pair per returned
        /// instrument.
        /// </summary>
        private static readonly List<string> searchFields = new List<string> { "security", "description" };
        private Service _instrumentService;
        private bool _isInitialized;
        private readonly object _initLock = new object();
        #endregion

        #region Constructors
        /// <summary>
        /// No service is opened here. The SessionManager calls InitializeService when its session
        /// is ready, and until that succeeds Search throws InvalidOperationException.
        /// </summary>
        public InstrumentSearchDataProvider(SessionManager sessionManager)
        {
            _sessionManager = sessionManager;
            _sessionManager.AddReadyCallBack(InitializeService);
        }
        #endregion

        #region Initialization
        private void InitializeService()
        {
            // The lock plus the flag make repeated or concurrent ready callbacks open the service
            // at most once. After a failed open the flag stays false, so a later ready callback
            // tries again. Failures are reported through ErrorOccurred rather than thrown back
            // into the session manager.
            lock (_initLock)
            {
                if (!_isInitialized)
                {
                    try
                    {
                        if (_sessionManager.OpenService("//blp/instruments"))
                        {
                            _instrumentService = _sessionManager.GetSession().GetService("//blp/instruments");
                            _isInitialized = true;
                        }
                        else
                        {
                            OnErrorOccurred("Failed to open //blp/instruments service");
                        }
                    }
                    catch (Exception ex)
                    {
                        OnErrorOccurred($"Error initializing InstrumentSearchDataProvider: {ex.Message}");
                    }
                }
            }
        }
        #endregion

        #region Search Methods
        /// <summary>
        /// Blocks the caller until a matching response arrives, polling every 100 ms for at most
        /// 10 seconds; with no response by then it throws a TimeoutException.
        /// </summary>
        public ISearchRequestResult Search(string SearchString)
        {
            // Sits outside the try block, so the not-initialized InvalidOperationException reaches
            // the caller directly instead of being wrapped as a send failure.
            EnsureInitialized();

            var request = _instrumentService.CreateRequest(d_requestType.ToString());
            var searchResult = new SearchRequestResult(searchFields);
            SearchResult = searchResult;

            request.Set(QUERY_ELEMENT, SearchString);
            request.Set(MAX_RESULTS_ELEMENT, d_maxResults);

            // The result object itself is the correlation identity, and the handler compares it by
            // reference, so InstrumentListResponse messages for other searches on the same session
            // are ignored.
            var correlationId = new CorrelationID(searchResult);
            var isCompleted = false;

            // Runs on whichever thread the SessionManager delivers events on. The flag is set only
            // after the result is filled, so when the polling loop exits because of it the data is
            // complete.
            Action<Message> responseHandler = (msg) => {
                if (msg.CorrelationID.Object == searchResult)
                {
                    ProcessSearchResponse(msg);
                    isCompleted = true;
                }
            };

            try
            {
                // Subscribing before SendRequest ensures that a response arriving immediately
                // still finds the handler.
                _sessionManager.SubscribeToEvent("InstrumentListResponse", responseHandler);

                _sessionManager.GetSession().SendRequest(request, correlationId);

                // Wait for response
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Checks every 100 ms against a 10 s deadline, so about 100 checks at most; a
                // processed response is noticed up to 100 ms later.
                while (!isCompleted && DateTime.UtcNow < deadline)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                // Wraps failures from subscribing, sending or waiting. The TimeoutException below
                // is raised after this block, so it reaches the caller unwrapped.
                throw new System.InvalidOperationException("Failed to send search request", ex);
            }
            finally
            {
                // Runs on success, failure and timeout alike, so handlers do not pile up on the
                // SessionManager across repeated searches; a response arriving after this point is
                // not seen.
                _sessionManager.UnsubscribeFromEvent("InstrumentListResponse", responseHandler);
            }

            if (!isCompleted)
                throw new TimeoutException(string.Format("No response to the search for '{0}'.", SearchString));
            return searchResult;
        }
        #endregion

        #region Response Processing
        /// <summary>
        /// Fills the result named by the message's correlation ID, not the SearchResult field.
        /// Tickers is replaced and the placeholder DataFields are cleared. Each entry under
        /// "results" then adds its security string to Tickers and a security, description pair to
        /// DataFields. For example, three results give three tickers and six fields in that
        /// alternating order, while an empty results array leaves both lists empty.
        /// </summary>
        private void ProcessSearchResponse(Message msg)
        {
            var request = msg.CorrelationID.Object as SearchRequestResult;
            if (request != null)
            {
                var results = msg.GetElement(RESULTS_ELEMENT);
                request.Tickers = new List<string>();
                request.DataFields.Clear();
                
                for (int i = 0; i < results.NumValues; i++)
                {
                    var result = results.GetValueAsElement(i);
                    var ticker = result.GetElementAsString(SECURITY_ELEMENT);
                    var description = result.GetElementAsString(DESCRIPTION_ELEMENT);
                    
                    request.Tickers.Add(ticker);
                    
                    var securityField = new DataField("security") { Value = ticker };
                    var descField = new DataField("description") { Value = description };
                    
                    request.DataFields.Add(securityField);
                    request.DataFields.Add(descField);
                }
            }
        }

        /// <summary>
        /// Initialization requires both the flag the ready callback set and a session that is
        /// active right now.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!_isInitialized || !_sessionManager.IsSessionActive)
            {
                throw new InvalidOperationException(
                    "InstrumentSearchDataProvider is not initialized. Please wait for initialization to complete.");
            }
        }

        /// <summary>
        /// Element names for the reference data path; OnProcessSearchResponse checks ResponseError
        /// before reading any results.
        /// </summary>
        private static class Names
        {
            public static readonly Name SecurityData = new Name("securityData");
            public static readonly Name Securities = new Name("securities");
            public static readonly Name Security = new Name("security");
            public static readonly Name FieldData = new Name("fieldData");
            public static readonly Name ResponseError = new Name("responseError");
            public static readonly Name SecurityError = new Name("securityError");
            public static readonly Name FieldExceptions = new Name("fieldExceptions");
            public static readonly Name FieldId = new Name("fieldId");
            public static readonly Name ErrorInfo = new Name("errorInfo");
            public static readonly Name Category = new Name("category");
            public static readonly Name Message = new Name("message");
            public static readonly Name Fields = new Name("fields");
            public static readonly Name Overrides = new Name("overrides");
        }

        /// <summary>
        /// Compared with msg.MessageType.ToString() in ProcessEventCallBack to decide which
        /// messages are skipped and which are parsed.
        /// </summary>
        private static class BBCommMessageType
        {
            public const string SessionStarted = "SessionStarted";
            public const string ServiceOpened = "ServiceOpened";
            public const string SessionStartupFailure = "SessionStartupFailure";
            public const string SessionTerminated = "SessionTerminated";
            public const string MarketDataEvents = "MarketDataEvents";
            public const string InstrumentListResponse = "InstrumentListResponse";
            public const string ReferenceDataResponse = "ReferenceDataResponse";
        }

        private static class ElementNames
        {
            public const string TickerAndExchange = "Member Ticker and Exchange Code";
            public const string PctWeight = "Percentage Weight";
            public const string GrpTicker = "Group Ticker";
        }

        /// <summary>
        /// The leading space lets a suffix be appended straight to a bare ticker, so "IBM" plus
        /// Equity gives "IBM Equity".
        /// </summary>
        private static class TickerSuffix
        {
            public const string Equity = " Equity";
            public const string Index = " Index";
        }
        #endregion

        /// <summary>
        /// Skips the four session and service lifecycle message types and hands instrument list and
        /// reference data responses to OnProcessSearchResponse; any other type is passed over. An
        /// exception stops handling of the event's remaining messages and is not rethrown.
        /// </summary>
        private void ProcessEventCallBack(Event eventObject, Session session)
        {
            try
            {
                foreach (Message msg in eventObject)
                {
                    string messageType = msg.MessageType.ToString();
                    
                    // Skip session and service management messages
                    if (messageType == BBCommMessageType.SessionStarted ||
                        messageType == BBCommMessageType.ServiceOpened ||
                        messageType == BBCommMessageType.SessionStartupFailure ||
                        messageType == BBCommMessageType.SessionTerminated)
                    {
                        continue;
                    }

                    // Process only data messages
                    if (messageType == BBCommMessageType.InstrumentListResponse ||
                        messageType == BBCommMessageType.ReferenceDataResponse)
                    {
                        OnProcessSearchResponse(msg);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike ProcessSearchResponse, this appends to the SearchResult field without clearing it
        /// and leaves Tickers untouched, so its pairs follow whatever fields the latest search
        /// already holds. A message carrying responseError is dropped with no change.
        /// </summary>
        private void OnProcessSearchResponse(Message msg)
        {
            if (msg.HasElement(Names.ResponseError))
            {
                var error = msg.GetElement(Names.ResponseError);
                return;
            }

            var results = msg.GetElement(RESULTS_ELEMENT);
            var numResults = results.NumValues;
            
            for (var i = 0; i < numResults; i++)
            {
                var result = results.GetValueAsElement(i);
                var securityField = new DataField(SECURITY_ELEMENT.ToString());
                var descField = new DataField(DESCRIPTION_ELEMENT.ToString());
                
                securityField.Value = result.GetElementAsString(SECURITY_ELEMENT);
                descField.Value = result.GetElementAsString(DESCRIPTION_ELEMENT);
                
                SearchResult.DataFields.Add(securityField);
                SearchResult.DataFields.Add(descField);
            }
        }

        #region IDisposable Implementation
        /// <summary>
        /// Deregisters the logging callback; the session and the instruments service stay with the
        /// SessionManager and are not closed here.
        /// </summary>
        public void Dispose()
        {
            // Clean up any remaining resources
            Logging.DeregisterCallback();
        }
        #endregion
    }
}
