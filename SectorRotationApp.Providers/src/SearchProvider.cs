/*
 * Delegates instrument and list searches to two injected data providers. Instrument searches
 * return their result directly. List-type, source and catalog searches return nothing; their
 * results arrive later through the list provider's events, which this class raises again to its
 * own subscribers. The constructor attaches those handlers, so the list provider must not be null
 * when the class is built.
 */
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using SectorRotationApp.Interfaces;

namespace SectorRotationApp.Providers
{
	public class SearchProvider : ISearchProvider, IDisposable, IErrorNotifier
	{
		private readonly IInstrumentSearchDataProvider _apiInstrumentSearchDataProvider;
		private readonly IListSearchDataProvider _apiListSearchDataProvider;
		private readonly SessionManager _sessionManager;
		public event EventHandler<ErrorEventArgs> ErrorOccurred;
		public event Action<IPortfolioRequestResult> UpdateListData;
		public event Action<ISourceRequestResult> UpdateSourceData;

		private static readonly List<string> searchFields = new List<string>()
		{
			"security", "description"
		};

		public SearchProvider(SessionManager sessionManager,
			IInstrumentSearchDataProvider instrumentDataProvider,
			IListSearchDataProvider listSearchDataProvider)
		{
			_sessionManager = sessionManager;
			_apiInstrumentSearchDataProvider = instrumentDataProvider;
			_apiListSearchDataProvider = listSearchDataProvider;
			// Results raised by the list provider after construction reach UpdateListData and
			// UpdateSourceData; nothing passes on results raised before this point.
			_apiListSearchDataProvider.UpdateListData += Provider_UpdateListData;
			_apiListSearchDataProvider.UpdateSourceData += Provider_UpdateSourceData;
		}

		private void Provider_UpdateListData(IPortfolioRequestResult PortfolioDataResult)
		{
			// The null-conditional call drops the result when no one has subscribed.
			UpdateListData?.Invoke(PortfolioDataResult);
		}

		private void Provider_UpdateSourceData(ISourceRequestResult SourceDataResult)
		{
			UpdateSourceData?.Invoke(SourceDataResult);
		}

		public ISearchRequestResult Search(string SearchString)
		{
			return _apiInstrumentSearchDataProvider.Search(SearchString);
		}

		public void SearchListType()
		{
			_apiListSearchDataProvider.SearchType();
		}

		public void SearchSourceResult(string ListType, bool isImport)
		{
			_apiListSearchDataProvider.SearchSourceResult(ListType, isImport);
		}

		public void SearchCatalogResult(string ListId, string listName)
		{
			_apiListSearchDataProvider.SearchCatalogResult(ListId, listName);
		}

		/// <summary>
		/// Both providers must implement IDisposable at run time, or the cast throws
		/// InvalidCastException.
		/// </summary>
		public void Dispose()
		{
			((IDisposable)_apiInstrumentSearchDataProvider).Dispose();
			((IDisposable)_apiListSearchDataProvider).Dispose();
		}
	}
}
