/*
 * Builds the built-in catalogue of sixteen Portfolio objects with fixed ticker lists, and returns
 * them in one new List on each call. Control runs straight down through one region block per
 * portfolio. Each block creates a Portfolio with its identity fields, attaches a fresh
 * ObservableCollection as its Tickers, passes NamedValuePair entries with ascending Position
 * values to AddTicker, and appends the portfolio to the result. Three locals, portfolio, tickers
 * and namedValuePair, are reassigned from block to block instead of being redeclared. A closing
 * loop gives every portfolio the same Sort, BaseCurrency and TimePeriod values before the list
 * goes back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Providers.Data
{
    /// <summary>
    /// Static factory for the built-in portfolio set. It holds no state, so every call builds a
    /// fresh, independent list of new Portfolio objects. Callers may change what they get back
    /// without affecting later calls.
    /// </summary>
    public static class DefaultPortfolioGenerator
    {
        /// <summary>
        /// Returns sixteen portfolios in a fixed order: Macro Futures, eight regional sector sets
        /// (Europe, HK, Japan, Korea, UK, US, China, Taiwan), six world equity sets, then Currency.
        /// The list is never empty and never null. Code that picks a default by index depends on
        /// this order, so append new portfolios at the end rather than inserting them in the
        /// middle.
        /// </summary>
        public static List<Portfolio> CreatePortfolios()
        {
            // Portfolios go into this list in the order the regions below appear. That order is
            // the order of the returned list.
            var portfolios = new List<Portfolio>();
            // This is only a placeholder. Each portfolio replaces it with its own collection
            // before any ticker is added, so no two portfolios share a ticker collection.
            var tickers = new ObservableCollection<NamedValuePair>();
            // namedValuePair is declared once at method scope so that every region block below can
            // reuse one local. It serves all 261 ticker entries across the sixteen portfolios,
            // being reassigned to a new instance before each entry's Position and Ticker are set.
            var namedValuePair = new NamedValuePair();

            #region Macro Futures

            // The portfolio built next is the only one with Group set to World Equity whose
            // Benchmark is not MXWD Index. So filtering the result by Group gives seven World
            // Equity portfolios, while filtering by that benchmark gives only the six near the end
            // of the method.
            namedValuePair = new NamedValuePair();
            // Every portfolio sets Name, Group, Id and Benchmark in its initializer. BaseCurrency
            // is set to empty here and set to empty again in the defaults loop at the end, so the
            // value in the initializer has no effect on what is returned.
            var portfolio = new Portfolio
            {
                Name = "Macro Futures",
                Group = "World Equity",
                Id = "MacroFutures1",
                Benchmark = "MMW1 Index",
                BaseCurrency = string.Empty
            };

            // A new collection is created for each portfolio. If the previous portfolio's
            // collection were reused, both portfolios would end up holding the same tickers.
            tickers = new ObservableCollection<NamedValuePair>();
            // Tickers must be assigned before the first AddTicker call, because every addition
            // below goes through the portfolio and expects the collection to be in place.
            portfolio.Tickers = tickers;

            // Every ticker is built on a new NamedValuePair, so each AddTicker call receives a
            // distinct object. Setting Position and Ticker for the next entry therefore cannot
            // alter an object that was already passed in.
            namedValuePair = new NamedValuePair();
            // Positions are zero-based and rise by one in the same order the tickers are added.
            // Within each portfolio they run without gaps from 0 to count minus one. For example,
            // this portfolio has 13 tickers, so positions run 0 to 12. When adding, removing or
            // reordering tickers, renumber the rest so the sequence stays contiguous and matches
            // insertion order.
            namedValuePair.Position = 0;
            // Tickers are terminal security strings, a code followed by a market sector word such
            // as Comdty, Index or Curncy. They are passed through exactly as written, so the
            // spelling and the single space must match what the data source expects.
            namedValuePair.Ticker = "CO1 Comdty";
            // The second argument is false for every ticker this factory adds. Keep it the same
            // for new entries so they are handled the same way as the existing ones.
            portfolio.AddTicker(namedValuePair, false);

            // Each later entry repeats the same four steps: a new instance, a Position one higher
            // than the previous entry, the Ticker text, then AddTicker. Here Position 1 follows
            // the 0 set just above.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            // The codes that end in the digit 1 before the space, from CO1 at position 0 through
            // VG1 at position 10, make up eleven entries. That digit is part of the ticker text
            // and has no connection to the Position value.
            namedValuePair.Ticker = "HG1 Comdty";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "JB1 Comdty";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "KM1 Index";
            // KM1 Index at position 3 is the first entry that ends in Index. Positions 3 to 10 all
            // end in Index, and the Comdty entries sit on either side of them, at 0 to 2 and at 11
            // to 12. The suffix therefore does not group the entries by position.
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "MES1 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "NI1 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "RTA1 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "SP1 Index";
            // SP1 Index here and the US sector benchmark SPX Index are different strings. Any
            // comparison by ticker text treats them as unrelated entries.
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "TP1 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "UX1 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "VG1 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            // The last two entries use a different code form from the generic first-contract
            // tickers above them. They still follow the same contiguous position numbering.
            namedValuePair.Ticker = "JBA Comdty";
            portfolio.AddTicker(namedValuePair, false);

            // JB1 Comdty at position 2 and JBA Comdty at position 11 share their first two letters
            // but are two separate entries in this list. Removing or renaming one does not affect
            // the other, although the later positions would still need renumbering.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "TYA Comdty";
            // TYA Comdty is the last Macro Futures entry. A new ticker appended after it would
            // take position 13, the current count.
            portfolio.AddTicker(namedValuePair, false);

            // The portfolio is added to the result only once all its tickers are in place. The
            // region blocks below repeat this same pattern: create, attach a new collection, add
            // tickers, then add to the list.
            portfolios.Add(portfolio);
            #endregion

            #region Europe

            // This is the sector version of Europe, in group Equity Index Sectors, benchmarked
            // against its regional index. It has 19 tickers, positions 0 to 18.
            portfolio = new Portfolio
            {
                Name = "Europe",
                Group = "Equity Index Sectors",
                Id = "Europe1",
                Benchmark = "SXXP Index",
                BaseCurrency = string.Empty
            };

            // This is a new collection for this portfolio, as in the block above.
            tickers = new ObservableCollection<NamedValuePair>();
            // This assignment copies the reference, not the collection. When the local tickers is
            // replaced in the next block, this portfolio's Tickers still points to the collection
            // created here.
            portfolio.Tickers = tickers;

            // The Europe sector portfolio becomes index 1 of the returned list, directly after
            // Macro Futures.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            // Every one of the 19 Europe sector codes begins with SX, and so does the benchmark
            // SXXP Index. The whole list is added in ordinal string order, from SX3P to SXTP.
            namedValuePair.Ticker = "SX3P Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "SX4P Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "SX6P Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "SX7P Index";
            portfolio.AddTicker(namedValuePair, false);

            // SX86P at position 4 comes before SX8P at position 5 in ordinal order. Both strings
            // share SX8, and the digit 6 sorts before the letter P, so the longer code comes
            // first.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "SX86P Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "SX8P Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "SXAP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "SXDP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "SXEP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "SXFP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "SXIP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "SXKP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "SXMP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 13;
            namedValuePair.Ticker = "SXNP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 14;
            namedValuePair.Ticker = "SXOP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 15;
            namedValuePair.Ticker = "SXPP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 16;
            namedValuePair.Ticker = "SXQP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 17;
            namedValuePair.Ticker = "SXRP Index";
            portfolio.AddTicker(namedValuePair, false);

            // SXTP at position 18 closes the Europe sector list. Because the entries follow
            // ordinal order, inserting a ticker that sorts between two existing ones would shift
            // every later Position up by one.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 18;
            namedValuePair.Ticker = "SXTP Index";
            portfolio.AddTicker(namedValuePair, false);

            // This portfolio is appended at index 1. The world equity Europe appended later at
            // index 13 has the same Name, so a search by Name that stops at the first match in
            // list order returns this one.
            portfolios.Add(portfolio);
            #endregion

            #region HK

            // HK sector set, 11 tickers, positions 0 to 10, benchmarked against the regional
            // composite used as the sector parent.
            portfolio = new Portfolio
            {
                Name = "HK",
                Group = "Equity Index Sectors",
                Id = "HK1",
                Benchmark = "HSCI Index",
                BaseCurrency = string.Empty
            };

            // HK becomes index 2 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // All eleven HK codes begin with HSCI, which is the full benchmark code. They are
            // added in alphabetical order from HSCICG to HSCIUT, so a new sector code belongs at
            // the position its text sorts to.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "HSCICG Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "HSCICO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "HSCIEN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "HSCIFN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "HSCIIN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "HSCIIT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "HSCIMT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "HSCIPC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "HSCISV Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "HSCITC Index";
            portfolio.AddTicker(namedValuePair, false);

            // HSCIUT at position 10 is the final HK entry, and the next free position would be 11.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "HSCIUT Index";
            portfolio.AddTicker(namedValuePair, false);

            // The Asia portfolio further down lists HSI Index, not this portfolio's HSCI Index
            // benchmark. So HK, unlike Japan, Korea and Taiwan, has no benchmark that reappears as
            // an Asia member.
            portfolios.Add(portfolio);
            #endregion

            #region Japan

            // Japan sector set. At 33 tickers, positions 0 to 32, it is one of the larger lists.
            // Its benchmark ticker also appears as a member of the Asia world equity portfolio
            // further down.
            portfolio = new Portfolio
            {
                Name = "Japan",
                Group = "Equity Index Sectors",
                Id = "Japan1",
                Benchmark = "TPX Index",
                BaseCurrency = string.Empty
            };

            // Japan becomes index 3 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // All 33 Japan codes start with TP and run in alphabetical order from TPAIR to TPWSAL.
            // For example, TPFINC precedes TPFISH because N sorts before S at the fifth character.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "TPAIR Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "TPCOMM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "TPCONT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "TPELEC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "TPELMH Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "TPFINC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "TPFISH Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "TPFOOD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "TPGLAS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "TPINSU Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "TPIRON Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "TPLAND Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "TPMACH Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 13;
            namedValuePair.Ticker = "TPMART Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 14;
            namedValuePair.Ticker = "TPMETL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 15;
            namedValuePair.Ticker = "TPMINN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 16;
            namedValuePair.Ticker = "TPNBNK Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 17;
            namedValuePair.Ticker = "TPNCHM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 18;
            namedValuePair.Ticker = "TPNMET Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 19;
            namedValuePair.Ticker = "TPOIL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 20;
            namedValuePair.Ticker = "TPPAPR Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 21;
            namedValuePair.Ticker = "TPPHRM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 22;
            namedValuePair.Ticker = "TPPREC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 23;
            namedValuePair.Ticker = "TPPROD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 24;
            namedValuePair.Ticker = "TPREAL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 25;
            namedValuePair.Ticker = "TPRETL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 26;
            namedValuePair.Ticker = "TPRUBB Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 27;
            namedValuePair.Ticker = "TPSECR Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 28;
            namedValuePair.Ticker = "TPSERV Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 29;
            namedValuePair.Ticker = "TPTEXT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 30;
            namedValuePair.Ticker = "TPTRAN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 31;
            namedValuePair.Ticker = "TPWARE Index";
            portfolio.AddTicker(namedValuePair, false);

            // TPWSAL at position 32 is the last Japan entry. TPWARE just before it sorts first
            // because A precedes S at the fourth character.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 32;
            namedValuePair.Ticker = "TPWSAL Index";
            portfolio.AddTicker(namedValuePair, false);

            // Japan is appended at index 3. Its benchmark TPX Index reappears, spelled the same,
            // as position 4 of the Asia portfolio at index 10.
            portfolios.Add(portfolio);
            #endregion

            #region Korea

            // Korea sector set, 19 tickers, positions 0 to 18. Its benchmark ticker also appears
            // as a member of the Asia world equity portfolio.
            portfolio = new Portfolio
            {
                Name = "Korea",
                Group = "Equity Index Sectors",
                Id = "Korea1",
                Benchmark = "KOSPI Index",
                BaseCurrency = string.Empty
            };

            // Korea becomes index 4 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // All nineteen Korea codes begin with KOSP, the first four letters of the benchmark
            // KOSPI, and they run alphabetically from KOSPBMET to KOSPWHOL.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "KOSPBMET Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "KOSPCHEM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "KOSPCOMM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "KOSPCONS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "KOSPELEC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "KOSPELGS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "KOSPFBEV Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "KOSPFIN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "KOSPMACH Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "KOSPMDEQ Index";
            portfolio.AddTicker(namedValuePair, false);

            // KOSPMDEQ at position 9 precedes KOSPMED at position 10 because D sorts before E at
            // the sixth character. The order is ordinal, so code length plays no part.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "KOSPMED Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "KOSPMISC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "KOSPNMET Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 13;
            namedValuePair.Ticker = "KOSPPPRD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 14;
            namedValuePair.Ticker = "KOSPSERV Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 15;
            namedValuePair.Ticker = "KOSPTRAN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 16;
            namedValuePair.Ticker = "KOSPTREQ Index";
            portfolio.AddTicker(namedValuePair, false);

            // KOSPTRAN, KOSPTREQ and KOSPTXAP at positions 15 to 17 share the KOSPT prefix, and
            // their order is settled by the sixth character: R, R, X, with A before E for the
            // first two.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 17;
            namedValuePair.Ticker = "KOSPTXAP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 18;
            namedValuePair.Ticker = "KOSPWHOL Index";
            portfolio.AddTicker(namedValuePair, false);

            // Korea is appended at index 4. Its benchmark KOSPI Index is position 1 of the Asia
            // portfolio.
            portfolios.Add(portfolio);
            #endregion

            #region UK

            // UK sector set, 38 tickers, positions 0 to 37. The tickers are not in alphabetical
            // order. Their order is carried only by the Position values and the insertion order,
            // so both must change together.
            portfolio = new Portfolio
            {
                Name = "UK",
                Group = "Equity Index Sectors",
                Id = "UK1",
                Benchmark = "NMX Index",
                BaseCurrency = string.Empty
            };

            // UK becomes index 5 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // Every UK code starts with F3, while the benchmark is NMX Index. So unlike the
            // Europe, HK, Japan, Korea and Taiwan sets, the member prefix does not repeat the
            // start of the benchmark text.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "F3BANK Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "F3MNG Index";
            portfolio.AddTicker(namedValuePair, false);

            // UK codes vary in length, from five characters before the space in F3MNG at position
            // 1 to seven in F3MOBTE at position 2. Nothing in this method pads or trims them.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "F3MOBTE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "F3OILG Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "F3SUPP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "F3LEIS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "F3LIFE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "F3MEDA Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "F3RETG Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "F3FDRT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "F3AERO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "F3UTLO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "F3OTHR Index";
            portfolio.AddTicker(namedValuePair, false);

            // F3HOUGE at position 13 sits between F3OTHR and F3TELE. This shows again that the UK
            // sequence comes from its Position values and not from sorting the strings.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 13;
            namedValuePair.Ticker = "F3HOUGE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 14;
            namedValuePair.Ticker = "F3TELE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 15;
            namedValuePair.Ticker = "F3REITS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 16;
            namedValuePair.Ticker = "F3PHRM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 17;
            namedValuePair.Ticker = "F3INVC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 18;
            namedValuePair.Ticker = "F3INSU Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 19;
            namedValuePair.Ticker = "F3TRAN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 20;
            namedValuePair.Ticker = "F3HLTH Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 21;
            namedValuePair.Ticker = "F3TOBC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 22;
            namedValuePair.Ticker = "F3CONS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 23;
            namedValuePair.Ticker = "F3REISV Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 24;
            namedValuePair.Ticker = "F3BEVG Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 25;
            namedValuePair.Ticker = "F3PERC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 26;
            namedValuePair.Ticker = "F3ENGN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 27;
            namedValuePair.Ticker = "F3SOFT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 28;
            namedValuePair.Ticker = "F3DIND Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 29;
            namedValuePair.Ticker = "F3AUTO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 30;
            namedValuePair.Ticker = "F3OESDE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 31;
            namedValuePair.Ticker = "F3ELEC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 32;
            namedValuePair.Ticker = "F3FOOD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 33;
            namedValuePair.Ticker = "F3ELTR Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 34;
            namedValuePair.Ticker = "F3CHEM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 35;
            namedValuePair.Ticker = "F3INFT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 36;
            namedValuePair.Ticker = "F3PAPR Index";
            portfolio.AddTicker(namedValuePair, false);

            // F3METL at position 37 is the final UK entry. With 38 tickers, UK is the
            // second-largest list after US and ahead of Japan's 33.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 37;
            namedValuePair.Ticker = "F3METL Index";
            portfolio.AddTicker(namedValuePair, false);

            // UK is appended at index 5.
            portfolios.Add(portfolio);
            #endregion

            #region US

            // US sector set, 48 tickers, positions 0 to 47, the largest list here. Its benchmark
            // ticker is also a member of the North America world equity portfolio.
            portfolio = new Portfolio
            {
                Name = "US",
                Group = "Equity Index Sectors",
                Id = "US1",
                Benchmark = "SPX Index",
                BaseCurrency = string.Empty
            };

            // US becomes index 6 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // All 48 US codes begin with S5, but the text after that prefix is not in alphabetical
            // order. For example, S5DBNK at position 0 is followed by S5INSS and then S5INRE.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "S5DBNK Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "S5INSS Index";
            portfolio.AddTicker(namedValuePair, false);

            // S5INRE at position 2 would sort before S5INSS at position 1 in ordinal order,
            // because R precedes S at the fifth character. Their Position values, not their text,
            // set the sequence here.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "S5INRE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "S5BIOT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "S5HCEP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "S5CMEQ Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "S5DPOS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "S5IOIL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "S5AERO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "S5ELUT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "S5HYPC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "S5APLS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "S5INBK Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 13;
            namedValuePair.Ticker = "S5APRE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 14;
            namedValuePair.Ticker = "S5HOMI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 15;
            namedValuePair.Ticker = "S5AIRL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 16;
            namedValuePair.Ticker = "S5ITEL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 17;
            namedValuePair.Ticker = "S5AMGT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 18;
            namedValuePair.Ticker = "S5HOPR Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 19;
            namedValuePair.Ticker = "S5CBST Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 20;
            namedValuePair.Ticker = "S5ITCS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 21;
            namedValuePair.Ticker = "S5INDC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 22;
            namedValuePair.Ticker = "S5HCDS Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 23;
            namedValuePair.Ticker = "S5GENM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 24;
            namedValuePair.Ticker = "S5CFIN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 25;
            namedValuePair.Ticker = "S5DRUG Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 26;
            namedValuePair.Ticker = "S5FEXD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 27;
            namedValuePair.Ticker = "S5AUTR Index";
            portfolio.AddTicker(namedValuePair, false);

            // S5AUTR at position 27 and S5AUTM at position 28 differ only in their last letter,
            // and they also run against alphabetical order. A renumbering that sorted the text
            // would swap them.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 28;
            namedValuePair.Ticker = "S5AUTM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 29;
            namedValuePair.Ticker = "S5INDM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 30;
            namedValuePair.Ticker = "S5HMEN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 31;
            namedValuePair.Ticker = "S5APAC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 32;
            namedValuePair.Ticker = "S5CMER Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 33;
            namedValuePair.Ticker = "S5ELCO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 34;
            namedValuePair.Ticker = "S5CSTF Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 35;
            namedValuePair.Ticker = "S5HCSV Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 36;
            namedValuePair.Ticker = "S5DEPT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 37;
            namedValuePair.Ticker = "S5AIRF Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 38;
            namedValuePair.Ticker = "S5BRDC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 39;
            namedValuePair.Ticker = "S5HOTL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 40;
            namedValuePair.Ticker = "S5FDRE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 41;
            namedValuePair.Ticker = "S5FERT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 42;
            namedValuePair.Ticker = "S5DIVC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 43;
            namedValuePair.Ticker = "S5INSB Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 44;
            namedValuePair.Ticker = "S5BUIL Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 45;
            namedValuePair.Ticker = "S5CSTM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 46;
            namedValuePair.Ticker = "S5HCTE Index";
            portfolio.AddTicker(namedValuePair, false);

            // S5FOOT at position 47 is the last US entry. It is also the highest Position value
            // assigned anywhere in this method.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 47;
            namedValuePair.Ticker = "S5FOOT Index";
            portfolio.AddTicker(namedValuePair, false);

            // US is appended at index 6. Its benchmark SPX Index is position 1 of the North
            // America portfolio at index 14.
            portfolios.Add(portfolio);
            #endregion

            #region China

            // China sector set, 10 tickers, positions 0 to 9. The tickers are numbered codes that
            // run in sequence, and their order matches the numbering.
            portfolio = new Portfolio
            {
                Name = "China",
                Group = "Equity Index Sectors",
                Id = "China1",
                Benchmark = "SHSZ300 Index",
                BaseCurrency = string.Empty
            };

            // China becomes index 7 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // Position equals the numeric part of the code minus 399908. For example, SZ399908 is
            // 0, SZ399913 is 5 and SZ399917 is 9, so each entry's place can be checked from its
            // code alone.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "SZ399908 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "SZ399909 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "SZ399910 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "SZ399911 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "SZ399912 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "SZ399913 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "SZ399914 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "SZ399915 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "SZ399916 Index";
            portfolio.AddTicker(namedValuePair, false);

            // SZ399917 at position 9 is the last China entry. By the same rule, a next code
            // SZ399918 would take position 10.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "SZ399917 Index";
            portfolio.AddTicker(namedValuePair, false);

            // China is appended at index 7. Its benchmark SHSZ300 Index does not appear in the
            // Asia portfolio, which holds SHCOMP Index instead.
            portfolios.Add(portfolio);
            #endregion

            #region Taiwan

            // Taiwan sector set, 28 tickers, positions 0 to 27. Its benchmark ticker is also a
            // member of the Asia world equity portfolio.
            portfolio = new Portfolio
            {
                Name = "Taiwan",
                Group = "Equity Index Sectors",
                Id = "Taiwan1",
                Benchmark = "TWSE Index",
                BaseCurrency = string.Empty
            };

            // Taiwan becomes index 8 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // All 28 Taiwan codes start with TWSE, the full benchmark code, and they are added
            // alphabetically from TWSEAUTO to TWSETRAN.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "TWSEAUTO Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "TWSEBKI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "TWSEBMC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "TWSECEM Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "TWSECHI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "TWSECII Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "TWSECON Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "TWSECPE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "TWSEDEPT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "TWSEEAW Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "TWSEECI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "TWSEEPD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "TWSEFOOD Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 13;
            namedValuePair.Ticker = "TWSEGLP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 14;
            namedValuePair.Ticker = "TWSEISI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 15;
            namedValuePair.Ticker = "TWSEMACH Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 16;
            namedValuePair.Ticker = "TWSEOEG Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 17;
            namedValuePair.Ticker = "TWSEOEI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 18;
            namedValuePair.Ticker = "TWSEOPE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 19;
            namedValuePair.Ticker = "TWSEOTHR Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 20;
            namedValuePair.Ticker = "TWSEPLAS Index";
            portfolio.AddTicker(namedValuePair, false);

            // TWSEPLAS at position 20 precedes TWSEPP at position 21 because L sorts before P at
            // the sixth character, even though TWSEPP is the shorter code.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 21;
            namedValuePair.Ticker = "TWSEPP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 22;
            namedValuePair.Ticker = "TWSERUB Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 23;
            namedValuePair.Ticker = "TWSESCI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 24;
            namedValuePair.Ticker = "TWSESTEE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 25;
            namedValuePair.Ticker = "TWSETEXT Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 26;
            namedValuePair.Ticker = "TWSETOUR Index";
            portfolio.AddTicker(namedValuePair, false);

            // TWSETRAN at position 27 ends the Taiwan list. It follows TWSETOUR because R sorts
            // after O at the sixth character.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 27;
            namedValuePair.Ticker = "TWSETRAN Index";
            portfolio.AddTicker(namedValuePair, false);

            // Taiwan is appended at index 8, the last of the eight Equity Index Sectors
            // portfolios. Its benchmark TWSE Index is position 3 of the Asia portfolio.
            portfolios.Add(portfolio);
            #endregion

            #region Asian

            // The region label above this block differs from the Name assigned here. Code that
            // looks portfolios up goes by Name, Id and Group, not by region labels. This is the
            // first of six world equity portfolios that all share the same world benchmark.
            portfolio = new Portfolio
            {
                Name = "ASEAN",
                Group = "World Equity",
                Id = "ASEAN1",
                Benchmark = "MXWD Index",
                BaseCurrency = string.Empty
            };

            // ASEAN becomes index 9 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // Unlike the sector sets, ASEAN's five tickers are not in alphabetical order. FSSTI at
            // position 4 would sort first if the strings were sorted.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "JCI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "PCOMP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "SENSEX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "SET Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "FSSTI Index";
            portfolio.AddTicker(namedValuePair, false);

            // ASEAN is appended at index 9.
            portfolios.Add(portfolio);
            #endregion

            #region Asia

            // Asia world equity set, five country indices at positions 0 to 4, benchmarked against
            // the same world index as the other world equity portfolios.
            portfolio = new Portfolio
            {
                Name = "Asia",
                Group = "World Equity",
                Id = "Asia1",
                Benchmark = "MXWD Index",
                BaseCurrency = string.Empty
            };

            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // Asia's five tickers are in alphabetical order, from HSI to TPX. Three of them match
            // earlier sector benchmarks exactly: KOSPI (Korea, index 4), TWSE (Taiwan, index 8)
            // and TPX (Japan, index 3).
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "HSI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "KOSPI Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "SHCOMP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "TWSE Index";
            portfolio.AddTicker(namedValuePair, false);

            // TPX Index here is the same string as Japan's Benchmark, including the single space.
            // Any code that matches the two by text depends on them staying identical.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "TPX Index";
            portfolio.AddTicker(namedValuePair, false);

            // Asia is appended at index 10.
            portfolios.Add(portfolio);
            #endregion

            #region Australasia

            // Australasia has only two tickers, positions 0 and 1. It is the smallest portfolio
            // built here.
            portfolio = new Portfolio
            {
                Name = "Australasia",
                Group = "World Equity",
                Id = "Australasia1",
                Benchmark = "MXWD Index",
                BaseCurrency = string.Empty
            };

            // Australasia becomes index 11 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // With only positions 0 and 1, removing one ticker would leave a single entry, which
            // must then sit at position 0 to keep the numbering contiguous.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "AS51 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "NZSE Index";
            portfolio.AddTicker(namedValuePair, false);

            // Australasia is appended at index 11.
            portfolios.Add(portfolio);
            #endregion

            #region Emerging Europe

            // Emerging Europe world equity set, four tickers, positions 0 to 3.
            portfolio = new Portfolio
            {
                Name = "Emerging Europe",
                Group = "World Equity",
                Id = "EmergingEurope1",
                Benchmark = "MXWD Index",
                BaseCurrency = string.Empty
            };

            // Emerging Europe becomes index 12 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // The order here comes from Position alone: ASE, XU100, INDEXCF, PSI20. That sequence
            // is not alphabetical.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "ASE Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "XU100 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "INDEXCF Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "PSI20 Index";
            portfolio.AddTicker(namedValuePair, false);

            // Emerging Europe is appended at index 12.
            portfolios.Add(portfolio);
            #endregion

            #region Europe

            // This portfolio has the same Name as the sector Europe portfolio built earlier, but
            // its own Id. The two also differ in Group, Benchmark and tickers.
            portfolio = new Portfolio
            {
                Name = "Europe",
                Group = "World Equity",
                Id = "Europe2",
                Benchmark = "MXWD Index",
                BaseCurrency = string.Empty
            };

            // This is a new collection. The sector Europe portfolio keeps its own separate list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // Of the 13 entries, AEX, ATX, BEL20, CAC and DAX come first in alphabetical order.
            // The order breaks after SX5E and UKX, which precede FTSEMIB, and as elsewhere
            // Position follows insertion order rather than the text.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "AEX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "ATX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "BEL20 Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "CAC Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "DAX Index";
            portfolio.AddTicker(namedValuePair, false);

            // SX5E shares the SX prefix with the sector Europe tickers but is not one of them. The
            // two Europe portfolios therefore hold ticker sets with no entry in common, and
            // neither contains the other's benchmark.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "SX5E Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "UKX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "FTSEMIB Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 8;
            namedValuePair.Ticker = "IBEX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 9;
            namedValuePair.Ticker = "KAX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 10;
            namedValuePair.Ticker = "OMX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 11;
            namedValuePair.Ticker = "OSEAX Index";
            portfolio.AddTicker(namedValuePair, false);

            // SMI Index at position 12 is the last entry here, the same highest position as in
            // Macro Futures.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 12;
            namedValuePair.Ticker = "SMI Index";
            portfolio.AddTicker(namedValuePair, false);

            // The world equity Europe is appended at index 13, twelve places after the sector
            // Europe.
            portfolios.Add(portfolio);
            #endregion

            #region North America

            // North America world equity set, eight tickers, positions 0 to 7.
            portfolio = new Portfolio
            {
                Name = "North America",
                Group = "World Equity",
                Id = "NorthAmerica1",
                Benchmark = "MXWD Index",
                BaseCurrency = string.Empty
            };

            // North America becomes index 14 of the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // North America's eight tickers are not alphabetical. INDU comes first, and RAY, which
            // would sort before RTY, comes last.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "INDU Index";
            portfolio.AddTicker(namedValuePair, false);

            // SPX Index at position 1 is the exact Benchmark string of the US sector portfolio at
            // index 6. Outside the Asia portfolio, it is the only sector benchmark that also
            // appears as a member.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "SPX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "SPTSX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "TRAN Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "CCMP Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 5;
            namedValuePair.Ticker = "NDX Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 6;
            namedValuePair.Ticker = "RTY Index";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 7;
            namedValuePair.Ticker = "RAY Index";
            portfolio.AddTicker(namedValuePair, false);

            // North America is appended at index 14. It is the last of the six portfolios
            // benchmarked against MXWD Index.
            portfolios.Add(portfolio);
            #endregion

            #region Currencies

            // The only portfolio in the Currencies group. It holds five currency tickers at
            // positions 0 to 4 against the dollar index benchmark. Its Name is singular while its
            // Group is plural.
            portfolio = new Portfolio
            {
                Name = "Currency",
                Group = "Currencies",
                Id = "Currencies1",
                Benchmark = "DXY Curncy",
                BaseCurrency = string.Empty
            };

            // Currency becomes index 15, the final position in the returned list.
            tickers = new ObservableCollection<NamedValuePair>();
            portfolio.Tickers = tickers;

            // The currency tickers are three-letter codes followed by Curncy, the same sector word
            // used by the benchmark DXY Curncy. No other portfolio built here uses Curncy.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 0;
            namedValuePair.Ticker = "EUR Curncy";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 1;
            namedValuePair.Ticker = "CAD Curncy";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 2;
            namedValuePair.Ticker = "GBP Curncy";
            portfolio.AddTicker(namedValuePair, false);

            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 3;
            namedValuePair.Ticker = "JPY Curncy";
            portfolio.AddTicker(namedValuePair, false);

            // CHF Curncy at position 4 is the last ticker this method adds. No AddTicker call
            // follows it.
            namedValuePair = new NamedValuePair();
            namedValuePair.Position = 4;
            namedValuePair.Ticker = "CHF Curncy";
            portfolio.AddTicker(namedValuePair, false);

            // This Add brings the count to sixteen: Macro Futures, eight sector sets, six world
            // equity sets and Currency. The 261 ticker entries added across all blocks are left as
            // they are by the loop below, which sets only portfolio-level fields.
            portfolios.Add(portfolio);
            #endregion

            #region Defaults

            // clear the base currency and set the sort order and time period for all portfolios
            foreach (var port in portfolios)
            {
                // The defaults loop runs after every portfolio has been added to the list, so it
                // reaches all sixteen. A portfolio added after this loop would not get these
                // values. Sort is set to the same value for all of them.
                port.Sort = 1;
                // This overwrites whatever BaseCurrency was set during construction, so every
                // returned portfolio ends up with an empty base currency no matter what its
                // initializer set.
                port.BaseCurrency = string.Empty;
                // Every portfolio gets the same TimePeriod value. Change it here to change the
                // default for the whole set at once, rather than editing individual portfolios.
                port.TimePeriod = 3;
            }

            #endregion

            // The caller receives the populated list. Each portfolio's Tickers collection is the
            // observable collection created in its own block, so later edits made through that
            // collection raise change notifications.
            return portfolios;
        }
    }
}
