/*
 * Loads price data for every basket with a ticker, for the benchmark and for the currency crosses
 * needed to express them in the portfolio's base currency. PopulateTalrotroPriceData stops the
 * refresh timer, sets each basket's per-period sufficiency flags, and builds the cross-rate
 * baskets. It then queues two background Work requests per instrument, picking the periods by
 * trader mode, and hands the crosses to PopulateCurrencyData on the thread pool. Every queued
 * request increments _outstandingRequests, and each queueing step first waits on WaitCode with
 * that count passing 120 as its condition. SaveSetupSettings persists the setup list on its own
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Code;
using SectorRotationApp.Shared.Models;
using SectorRotationApp.Providers;
using CommonServiceLocator;
using SectorRotationApp.Application.Settings;

namespace SectorRotationApp.Application.Views
{
	public partial class MainViewModel : INotifyPropertyChanged
	{
        private void PopulateTalrotroPriceData(object state)
		{
			// isAllRequested stays false until every basket request below has been queued.
			this.isAllRequested = false;
			this.started = false;
			// The flag arrays are indexed directly by periodNumber, so one extra slot is allocated
			// and index 0 is never set below.
			var periodCount = pBase.Count() + 1;
			if (timer != null)
			{
				// The handler is detached before the timer is dropped so the old timer cannot
				// raise OnTimedEvent again.
				timer.Elapsed -= OnTimedEvent;
				timer.Stop();
				timer = null;
			}
			timerCreated = false;

			IBasketProvider basketProvider = ServiceLocator.Current.GetInstance<IBasketProvider>();
			List<Basket> currencyPairs = new List<Basket>();

			this.CalculationPortfolio.isBenchPopulated = false;

			// benchCcyBasket is cleared only in this case; otherwise it keeps its previous value
			// unless the benchmark-cross block below rebuilds it.
			if ((this.LeftPortfolio.IsRelative && this.CalculationPortfolio.Currencies == null) || (this.CalculationPortfolio.Currencies != null && this.CalculationPortfolio.Currencies.Count() == 0))
			{
				// if we don't need to ask for the cross ccys, empty benchCcyBasket.
				benchCcyBasket = null;
			}

			// get prices for basket
			foreach (var basket in baskets.Where(k => !String.IsNullOrEmpty(k.Ticker)).OrderByDescending(k => String.IsNullOrEmpty(k.CurncyUpper)).ThenBy(k => k.CurncyUpper))
			{
				basket.hasSufficientBasketData = new bool[periodCount];
				basket.hasSufficientBenchCcyData = new bool[periodCount];
				basket.hasSufficientBenchData = new bool[periodCount];
				basket.hasSufficientCurrencyData = new bool[periodCount];

				foreach(var p in pBase)
				{
					// Null entries and period 0 are skipped, so slot 0 of each flag array keeps
					// its default false.
					if(p != null && p.periodNumber > 0)
					{
						basket.hasSufficientBasketData[p.periodNumber] = false;
						// Currency data counts as present when no base currency is set or the
						// basket is already quoted in it, so no cross rate is needed.
						if(string.IsNullOrEmpty(this.CalculationPortfolio.BaseCurrency) || ((!string.IsNullOrEmpty(basket.CurncyUpper) && basket.CurncyUpper == this.CalculationPortfolio.BaseCurrency.ToUpper())))
						{
							basket.hasSufficientCurrencyData[p.periodNumber] = true;
						}
						else
						{
							basket.hasSufficientCurrencyData[p.periodNumber] = false;
						}

						if(basket.CurncyUpper == "NA")
						{
							// these are in percentage, for example inflation break-even.
							basket.hasSufficientCurrencyData[p.periodNumber] = true;
							basket.Curncy = string.Empty;
						}
						// Only absolute baskets with no Pair need no benchmark series.
						if (!basket.isRelative && string.IsNullOrEmpty(basket.Pair))
						{
							basket.hasSufficientBenchData[p.periodNumber] = true;
						}
						else
						{
							basket.hasSufficientBenchData[p.periodNumber] = false;
						}
						var baseCurrencyEmpty = string.IsNullOrEmpty(this.calculationPortfolio.BaseCurrency);
						bool benchmarkCurrencyEmpty = true;
						bool benchIsInBaseCurrency = true;
						if(this.benchmarkBasket != null)
						{
							benchmarkCurrencyEmpty = string.IsNullOrEmpty(this.benchmarkBasket.CurncyUpper);
							benchIsInBaseCurrency = (this.benchmarkBasket.CurncyUpper == this.calculationPortfolio.BaseCurrency);
						}
						var basketCurrencyEmpty = string.IsNullOrEmpty(basket.CurncyUpper);
						// Benchmark-currency data is needed only for a relative basket when the
						// base, basket and benchmark currencies are all set and the benchmark is
						// not in the base currency; any other combination marks it as already
						// sufficient.
						basket.hasSufficientBenchCcyData[p.periodNumber] = !basket.isRelative || baseCurrencyEmpty || basketCurrencyEmpty || benchmarkCurrencyEmpty || benchIsInBaseCurrency;
					}
				}

			}

			if (BenchmarkBasket != null && !String.IsNullOrEmpty(this.BenchmarkBasket.Ticker))
			{
				// Throttle on the shared request count before queueing more fetches.
				new WaitCode().WaitForVariableAsync(() => { return outstandingRequests > 120; }, 2d).Wait();
				BenchmarkBasket.isCalled = false;
				BenchmarkBasket._callsCompleted = 0;
				BenchmarkBasket.isInTraderMode = this.isInTraderMode;
				// Trader mode requests periods 7 and 10; normal mode requests periods 7 and 3.
				if (this.isInTraderMode)
				{
					var firstWork = new Work() { Data = this.BenchmarkBasket, Period = 7, asyncCallBack = OnBenchmarkDataPopulated };
					ThreadPool.QueueUserWorkItem(firstWork.DoWork);
				    Interlocked.Increment(ref _outstandingRequests);
                    var secondWork = new Work() { Data = this.BenchmarkBasket, Period = 10, asyncCallBack = OnBenchmarkDataPopulated };
					ThreadPool.QueueUserWorkItem(secondWork.DoWork);
				    Interlocked.Increment(ref _outstandingRequests);
				}
				else
				{
					var firstWork = new Work() { Data = this.BenchmarkBasket, Period = 7 };
					firstWork.asyncCallBack = OnBenchmarkDataPopulated;
					var secondWork = new Work() { Data = this.BenchmarkBasket, Period = 3 };
					secondWork.asyncCallBack = OnBenchmarkDataPopulated;
					ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                }
			}
            if (!String.IsNullOrEmpty(this.leftPortfolio.Benchmark) && this.BenchmarkBasket != null && this.BenchmarkBasket.CurncyUpper != null && this.BenchmarkBasket.CurncyUpper != this.CalculationPortfolio.BaseCurrency && !String.IsNullOrEmpty(this.CalculationPortfolio.BaseCurrency))
			{
				// Builds the cross ticker as base currency followed by the benchmark currency,
				// e.g. base "USD" and benchmark "EUR" give "USDEUR CURNCY".
				var xRate = this.CalculationPortfolio.BaseCurrency + this.BenchmarkBasket.CurncyUpper + " CURNCY";
				benchCcyBasket = new Basket() { timePeriod = this.calculationPortfolio.TimePeriod, Ticker = xRate };
				if (currencyPairs.Where(k => k.Ticker.ToUpper() == xRate).Count() < 1)
				{
					currencyPairs.Add(benchCcyBasket);
				}
				new WaitCode().WaitForVariableAsync(() => { return outstandingRequests > 120; }, 2d).Wait();
                benchCcyBasket.isInTraderMode = this.isInTraderMode;
                if (this.isInTraderMode)
                {
                    var firstWork = new Work() { Data = benchCcyBasket, Period = 7, asyncCallBack = OnBenchCcyBasketDataPopulated };
                    ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
                    Interlocked.Increment(ref _outstandingRequests);
                    var secondWork = new Work() { Data = benchCcyBasket, Period = 10, asyncCallBack = OnBenchCcyBasketDataPopulated };
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);                    
                    Interlocked.Increment(ref _outstandingRequests);
				}
				else
				{
					var firstWork = new Work() { Data = benchCcyBasket, Period = 7, asyncCallBack = OnBenchCcyBasketDataPopulated };
					var secondWork = new Work() { Data = benchCcyBasket, Period = 3, asyncCallBack = OnBenchCcyBasketDataPopulated };
					ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                }
            }


			// Sorting by currency keeps baskets of one currency together; after the first one adds
			// a cross, the ticker check below skips the rest.
			foreach(var basket in baskets.Where(k => !String.IsNullOrEmpty(k.Ticker)).OrderBy(k => k.CurncyUpper))
			{
				//add any currencies we don't have to a base currency list
				if (basket.Curncy != null)
				{
					// Any basket currency not yet offered in BaseCurrencies is added, so the
					// base-currency choice covers every quoted currency.
					if (!this.BaseCurrencies.Select(k => k.CcyValue).Distinct().Contains(basket.CurncyUpper))
					{
						AddBaseCurrency(basket.CurncyUpper);
					}
					if (!String.IsNullOrEmpty(this.CalculationPortfolio.BaseCurrency) && basket.CurncyUpper != this.CalculationPortfolio.BaseCurrency.ToUpper() && !String.IsNullOrEmpty(this.CalculationPortfolio.BaseCurrency))
					{
						string xRate = this.CalculationPortfolio.BaseCurrency + basket.CurncyUpper + " CURNCY";
						if (currencyPairs.Where(k => k.Ticker == xRate).Count() < 1)
						{
							// With IsLeftPortfolio null, one cross basket is made per period (3 to
							// 9 in trader mode, 1 to 6 otherwise); all share the same ticker.
							if (this.CalculationPortfolio.IsLeftPortfolio == null)
							{
								var timeFramesCompare = new List<PeriodBase>();
								if (isInTraderMode)
								{
									timeFramesCompare = pBase.Where(k => k != null && k.periodNumber >= 3 && k.periodNumber < 10).ToList();
								}
								else
								{
									timeFramesCompare = pBase.Where(k => k != null && k.periodNumber >= 1 && k.periodNumber < 7).ToList();
								}
								// The list holds PeriodBase items but is iterated as
								// PeriodSettings, so each entry is cast on enumeration.
								foreach (PeriodSettings time in timeFramesCompare)
								{
									Basket xRateBasket = new Basket() { timePeriod = time.periodNumber, Ticker = xRate, Curncy = String.Empty, assetClass = BbgAssetClass.cross, LengthOfTradingDay = new TimeSpan(24, 0, 0)};
								    // Starts two days earlier than the period's calendarDaysBack
								    // offset from now.
								    xRateBasket.startDate = DateTime.UtcNow.AddDays(time.calendarDaysBack - 2);
									// Only periods above 3 inherit the basket's end date.
									if (xRateBasket.timePeriod > 3)
									{
										xRateBasket.endDate = basket.endDate;
									}
									xRateBasket.CCY_MULT_FACTOR = 1.0;
									xRateBasket.assetClass = BbgAssetClass.cross;
									xRateBasket.LengthOfTradingDay = new TimeSpan(24, 0, 0);
									currencyPairs.Add(xRateBasket);
								}
							}
                            else
							{
								var xRateBasket = new Basket() { Ticker = xRate, Curncy = String.Empty };
								// A new Basket here has no timePeriod set, so this branch uses its
								// default value.
								if (xRateBasket.timePeriod < 3)
								{
									xRateBasket.endDate = basket.endDate;
								}
								xRateBasket.CCY_MULT_FACTOR = 1.0;
								currencyPairs.Add(xRateBasket);
							}
						}
					}
				}
			}
			// BaseCurrencies may have grown above through AddBaseCurrency, so bindings are
			// refreshed once after the loop.
			OnPropertyChanged("BaseCurrencies");
			if (currencyPairs.Count() > 0)
			{
				CurrencyBaskets = currencyPairs.Distinct();
				// The benchmark's own ticker is left out of the currency list.
				CalculationPortfolio.Currencies = CurrencyBaskets.Where(k => k.Ticker != this.CalculationPortfolio.Benchmark);
				if (CalculationPortfolio.Currencies != null && this.calculationPortfolio.Currencies.ToList().Count() > 0)
				{
					// QUOTE_FACTOR reference data is fetched synchronously before the price fetch
					// for the crosses is queued.
					basketProvider.PopulateReferenceData(CalculationPortfolio.Currencies, new List<String>() { "QUOTE_FACTOR" });
					ThreadPool.QueueUserWorkItem(this.PopulateCurrencyData, bgTokenSource.Token);
				}
			}

			foreach (Basket basket in baskets.Where(k => !String.IsNullOrEmpty(k.Ticker)).OrderByDescending(k => String.IsNullOrEmpty(k.CurncyUpper)).ThenBy(k => k.CurncyUpper))
			{
				// Same throttle as above, applied before each basket's pair of requests.
				new WaitCode().WaitForVariableAsync(() => { return _outstandingRequests > 120; }, 2d).Wait();
				basket.isCalled = false;
				basket._callsCompleted = 0;
				// Eleven slots cover period numbers 0 through 10, the highest period requested.
				basket.isAllCalled = new bool[11];
                basket.isLocalAllCalled = new bool[11];
				basket.isInTraderMode = this.isInTraderMode;
				basket.IsCountedShort = false;
				basket.IsCounted = false;
				basket._basketProviderFillTimeFrameAttempts = 0;
				basket._basketProviderFillTimeFrameAttemptsRelative = 0;
				if (this.isInTraderMode)
				{
					var firstWork = new Work() { Data = basket, Period = 7 };
					firstWork.asyncCallBack = OnBasketDataPopulated;
					var secondWork = new Work() { Data = basket, Period = 10 };
					secondWork.asyncCallBack = OnBasketDataPopulated;
					ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
				}
                else
				{
					var firstWork = new Work() { Data = basket, Period = 7 };
					firstWork.asyncCallBack = OnBasketDataPopulated;
					var secondWork = new Work() { Data = basket, Period = 3 };
					secondWork.asyncCallBack = OnBasketDataPopulated;
					ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                }
			}
			isAllRequested = true;
			// The method name is passed as the caller tag.
			ScheduleTryCompleteWhenNoNumeratorsRemain("PopulateTalrotroPriceData");
		}

		/// <summary>
		/// Queues price requests for every basket in CurrencyBaskets on the thread pool; it runs
		/// after PopulateTalrotroPriceData has built that set and fetched its quote factors.
		/// </summary>
		private void PopulateCurrencyData(Object state)
		{
			foreach (Basket ccyBskt in CurrencyBaskets)
			{
				ccyBskt.assetClass = BbgAssetClass.cross;
				ccyBskt.LengthOfTradingDay = new TimeSpan(24, 0, 0);
				new WaitCode().WaitForVariableAsync(() => { return outstandingRequests > 120; }, 2d).Wait();
				var timePer = ccyBskt.timePeriod;
				// When the timer is running and this period already has real dates, the request is
				// narrowed to recent data instead of the full history.
				if ((this.timerStarted) && (ccyBskt.allTimeFrameDates[timePer] != null && ccyBskt.allTimeFrameDates[timePer].Any(k => k != DateTime.MinValue)))
				{
                    var intraM = pBase.Where(k => k != null && k.periodNumber == ccyBskt.timePeriod).FirstOrDefault().intraMinutes;
                    // Restarts one bar before the last loaded date, e.g. last date 10:00 with
                    // intraMinutes 5 gives a start of 09:55.
                    ccyBskt.startDate = ccyBskt.allTimeFrameDates[timePer].Where(k => k != DateTime.MinValue).Last().AddMinutes(-intraM);
				}
				ccyBskt.isInTraderMode = this.isInTraderMode;
				ccyBskt.CallCompletedCount = 0;
				// Updates use the trader-mode periods 7 and 10 as well; otherwise periods 7 and 3
				// are requested.
				if (this.isInTraderMode || this.isUpdate)
				{
					var firstWork = new Work() { Data = ccyBskt, Period = 7 };
					firstWork.asyncCallBack = OnCcyBasketDataPopulated;
					var secondWork = new Work() { Data = ccyBskt, Period = 10 };
					secondWork.asyncCallBack = OnCcyBasketDataPopulated;
					ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
				}
				else
				{
					var firstWork = new Work() { Data = ccyBskt, Period = 7 };
					firstWork.asyncCallBack = OnCcyBasketDataPopulated;
					var secondWork = new Work() { Data = ccyBskt, Period = 3 };
					secondWork.asyncCallBack = OnCcyBasketDataPopulated;
					ThreadPool.QueueUserWorkItem(firstWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                    ThreadPool.QueueUserWorkItem(secondWork.DoWork, this.bgTokenSource.Token);
				    Interlocked.Increment(ref _outstandingRequests);
                }
			}
		}

		#region methods

		/// <summary>
		/// Serializes the setup list sorted by SetupName then SetupStage and stores it through the
		/// SetupSettings provider on a new thread; the call returns at once, and testElements is
		/// read when the thread runs, not when this is called.
		/// </summary>
		public void SaveSetupSettings()
		{
			var setupData = new Thread(() => { var p = SettingsProviderLocator.GetProvider<SetupSettings>(); var d = SetupSettings.SerializeTestStage(testElements.OrderBy(k => k.SetupName).ThenBy(k => k.SetupStage).ToList()); p.Set(new SetupSettings { setupData = d }); });
			setupData.Start();
		}
		#endregion
	}
}
