/*
 * Sends requests to the //blp/security-list service and turns the answers into result objects
 * raised through two events. Each request carries its result object as the correlation ID, and the
 * handlers registered in the constructor cast it back and fill it. Source answers go to
 * UpdateSourceData, while catalog and securities answers go to UpdateListData. An import catalog
 * request never raises its own result: OnCatalog sends one securities request per list, and
 * OnSecurities raises each answer that carries no error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Talrotrolp.Blpapi;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.MarketData
{
    /// <summary>
    /// The list sources, the lists of a source and the securities of a list, from the
    /// //blp/security-list service, for the portfolio import screen. Answers arrive through
    /// UpdateSourceData and UpdateListData.
    /// </summary>
    public class ListSearchDataProvider : IListSearchDataProvider
    {
        /// <summary>
        /// Service name used by every request this class sends.
        /// </summary>
        private const string SECURITY_LIST = "//blp/security-list";
        /// <summary>
        /// Element names for requests and answers, created once and reused for every message.
        /// </summary>
        private static readonly Name SOURCE = new Name("source");
        private static readonly Name ID = new Name("id");
        private static readonly Name NAME = new Name("name");
        private static readonly Name TITLE = new Name("title");
        private static readonly Name COUNT = new Name("count");
        private static readonly Name SECURITY = new Name("security");
        private static readonly Name RESULTS = new Name("results");
        private static readonly Name RESPONSE_ERROR = new Name("responseError");
        private static readonly Name MESSAGE = new Name("message");

        /// <summary>
        /// GetSession is called on every send, so each request goes to the session current at that
        /// moment.
        /// </summary>
        private readonly SessionManager _sessionManager;

        public event Action<IPortfolioRequestResult> UpdateListData;
        public event Action<ISourceRequestResult> UpdateSourceData;

        public ListSearchDataProvider(SessionManager sessionManager)
        {
            _sessionManager = sessionManager;
            // Handlers are registered by answer type; each request operation below is answered by
            // the matching response type.
            _sessionManager.SubscribeToEvent("SourcesResponse", OnSources);
            _sessionManager.SubscribeToEvent("CatalogResponse", OnCatalog);
            _sessionManager.SubscribeToEvent("SecuritiesResponse", OnSecurities);
        }

        /// <summary>
        /// Raises UpdateSourceData with every list source, its title and how many lists it holds.
        /// </summary>
        public void SearchType()
        {
            // No parameter is set; the empty SourceRequestResult is filled by OnSources.
            Send("sourcesRequest", null, null, new SourceRequestResult());
        }

        /// <summary>
        /// Raises UpdateListData once with the source's lists as id and name fields, or, to
        /// import, once for each list with its securities.
        /// </summary>
        public void SearchSourceResult(string ListType, bool isImport)
        {
            // In OnCatalog, listRequestType decides whether the lists are raised as they are or
            // each fetched for its securities.
            var result = new PortfolioRequestResult(ListType)
            {
                listRequestType = isImport ? PortfolioRequestResult.ListRequestType.import : PortfolioRequestResult.ListRequestType.catalog
            };
            Send("catalogRequest", SOURCE, ListType, result);
        }

        /// <summary>
        /// Raises UpdateListData with the list's securities.
        /// </summary>
        public void SearchCatalogResult(string ListId, string listName)
        {
            // The list name is carried in the result so the raised result has it, since the answer
            // holds only securities.
            Send("securitiesRequest", ID, ListId, new PortfolioRequestResult(ListId) { PortfolioName = listName, listRequestType = PortfolioRequestResult.ListRequestType.securities });
        }

        private void Send(string operation, Name name, string value, object result)
        {
            var request = _sessionManager.GetSession().GetService(SECURITY_LIST).CreateRequest(operation);
            // A null name gives a request with no parameter, as the sources request uses.
            if (name != null)
            {
                request.Set(name, value);
            }
            // The result object becomes the correlation ID; it is the only link between this
            // request and its answer.
            _sessionManager.GetSession().SendRequest(request, new CorrelationID(result));
        }

        private void OnSources(Message msg)
        {
            var result = (SourceRequestResult)msg.CorrelationID.Object;
            var results = msg.GetElement(RESULTS);
            for (int i = 0; i < results.NumValues; i++)
            {
                var source = results.GetValueAsElement(i);
                // SortPos keeps the order in which the service listed the sources.
                result.Sources.Add(new ListSource
                {
                    SourceId = source.GetElementAsString(ID),
                    SourceName = source.GetElementAsString(ID),
                    SourceTitle = source.GetElementAsString(TITLE),
                    SourceCount = (int)source.GetElementAsFloat64(COUNT),
                    SortPos = i
                });
            }
            UpdateSourceData?.Invoke(result);
        }

        private void OnCatalog(Message msg)
        {
            var result = (PortfolioRequestResult)msg.CorrelationID.Object;
            // An error answer stops here, and no event is raised for this request.
            if (Failed(msg, result))
            {
                return;
            }
            var results = msg.GetElement(RESULTS);
            for (int i = 0; i < results.NumValues; i++)
            {
                var list = results.GetValueAsElement(i);
                // In import mode each list triggers its own securities request with a new import
                // result, so this catalog result is never raised.
                if (result.listRequestType == PortfolioRequestResult.ListRequestType.import)
                {
                    Send("securitiesRequest", ID, list.GetElementAsString(ID), new PortfolioRequestResult(list.GetElementAsString(ID))
                    {
                        PortfolioName = list.GetElementAsString(NAME),
                        listRequestType = PortfolioRequestResult.ListRequestType.import
                    });
                    continue;
                }
                // Catalog mode adds an id field and then a name field per list, so consumers read
                // them in pairs; for example, three lists give six DataFields.
                result.DataFields.Add(new DataField(ID.ToString()) { Value = list.GetElementAsString(ID) });
                result.DataFields.Add(new DataField(NAME.ToString()) { Value = list.GetElementAsString(NAME) });
            }
            // Only catalog mode raises here; import results are raised per list from OnSecurities.
            if (result.listRequestType == PortfolioRequestResult.ListRequestType.catalog)
            {
                UpdateListData?.Invoke(result);
            }
        }

        private void OnSecurities(Message msg)
        {
            // The result is either a securities or an import result, and both are raised the same
            // way.
            var result = (PortfolioRequestResult)msg.CorrelationID.Object;
            if (Failed(msg, result))
            {
                return;
            }
            var results = msg.GetElement(RESULTS);
            for (int i = 0; i < results.NumValues; i++)
            {
                var member = results.GetValueAsElement(i);
                // Tickers are added in the order the service lists them.
                result.Tickers.Add(member.GetElementAsString(SECURITY));
            }
            UpdateListData?.Invoke(result);
        }

        /// <summary>
        /// An unknown source or list is only logged: passed on, it would read as a list with no
        /// tickers and empty the portfolio that updates from it.
        /// </summary>
        private bool Failed(Message msg, PortfolioRequestResult result)
        {
            // Tickers is set to a new empty list on both paths, and OnSecurities then appends to
            // it.
            result.Tickers = new List<string>();
            if (!msg.HasElement(RESPONSE_ERROR))
            {
                return false;
            }
            // The warning names the list by PortfolioId, since nothing is raised for it.
            Trace.WriteLine(string.Format("List {0}: {1}", result.PortfolioId, msg.GetElement(RESPONSE_ERROR).GetElementAsString(MESSAGE)), "WARN");
            return true;
        }

        public void Dispose()
        {
        }
    }
}
