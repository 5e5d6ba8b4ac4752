// Part of the replacement for the vendor's market-data client library (see README.md beside this
// file): the data service. It answers requests from the data folder named by TALROTRO_DATA_DIR,
// reading the folder at each request, so what the folder holds is what comes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Talrotrolp.Blpapi
{
    internal class DataService
    {
        internal const string FolderVariable = "TALROTRO_DATA_DIR";
        internal const string SecuritiesFile = "securities.txt";
        internal const string ListsFolder = "lists";

        internal static readonly List<string> Services = new List<string>
        {
            "//blp/refdata", "//blp/mktdata", "//blp/instruments", "//blp/security-list"
        };

        private readonly string _folder;

        internal DataService(string folder)
        {
            _folder = folder;
        }

        internal static string Folder
        {
            get { return Environment.GetEnvironmentVariable(FolderVariable); }
        }

        internal Message Answer(Request request, CorrelationID correlationId)
        {
            switch (request.Service.Name + " " + request.Operation)
            {
                case "//blp/instruments instrumentListRequest":
                    return InstrumentList(request, correlationId);
                case "//blp/refdata HistoricalDataRequest":
                    return HistoricalData(request, correlationId);
                case "//blp/refdata IntradayBarRequest":
                    return IntradayBars(request, correlationId);
                case "//blp/refdata ReferenceDataRequest":
                    return ReferenceData(request, correlationId);
                case "//blp/security-list sourcesRequest":
                    return Sources(correlationId);
                case "//blp/security-list catalogRequest":
                    return Catalog(request, correlationId);
                case "//blp/security-list securitiesRequest":
                    return ListSecurities(request, correlationId);
                default:
                    throw new NotSupportedException(request.Operation + " on " + request.Service.Name);
            }
        }

        /// <summary>
        /// Securities of the list whose security or description holds the query, ignoring case,
        /// in file order, at most maxResults of them.
        /// </summary>
        private Message InstrumentList(Request request, CorrelationID correlationId)
        {
            string query = (string)request.Values["query"];
            int maxResults = request.Values.TryGetValue("maxResults", out var max) ? (int)max : int.MaxValue;
            var results = new Element("results");
            foreach (var security in ReadSecurities())
            {
                if (results.NumValues >= maxResults)
                {
                    break;
                }
                if (security.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    security.Value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    results.AppendValue(new Element("results")
                        .Add(new Element("security", security.Key))
                        .Add(new Element("description", security.Value)));
                }
            }
            return new Message("InstrumentListResponse", correlationId, results);
        }

        /// <summary>
        /// Daily bars of the first security from startDate to endDate (yyyyMMdd), with the
        /// requested fields of PX_LAST, OPEN, HIGH, LOW and VOLUME.
        /// </summary>
        private Message HistoricalData(Request request, CorrelationID correlationId)
        {
            string security = ((List<string>)request.Values["securities"])[0];
            var fields = (List<string>)request.Values["fields"];
            DateTime start = DateTime.ParseExact((string)request.Values["startDate"], "yyyyMMdd", CultureInfo.InvariantCulture);
            DateTime end = DateTime.ParseExact((string)request.Values["endDate"], "yyyyMMdd", CultureInfo.InvariantCulture);
            var securityData = new Element("securityData").Add(new Element("security", security));
            string folder = SecurityFolder(security);
            if (folder == null)
            {
                return new Message("HistoricalDataResponse", correlationId, securityData.Add(UnknownSecurity("securityError", security)));
            }
            var fieldData = new Element("fieldData");
            foreach (var bar in DailyBars(folder).Where(b => b.Time.Date >= start && b.Time.Date <= end))
            {
                var values = bar.Fields();
                var row = new Element("fieldData").Add(new Element("date", bar.Time.Date));
                foreach (var field in fields.Where(values.ContainsKey))
                {
                    row.Add(new Element(field, values[field]));
                }
                fieldData.AppendValue(row);
            }
            return new Message("HistoricalDataResponse", correlationId, securityData.Add(fieldData));
        }

        /// <summary>
        /// Bars of interval minutes built from the security's intraday bars, those starting from
        /// startDateTime to endDateTime.
        /// </summary>
        private Message IntradayBars(Request request, CorrelationID correlationId)
        {
            string security = (string)request.Values["security"];
            DateTime start = ParseTime((string)request.Values["startDateTime"]);
            DateTime end = ParseTime((string)request.Values["endDateTime"]);
            string folder = SecurityFolder(security);
            if (folder == null)
            {
                return new Message("IntradayBarResponse", correlationId, UnknownSecurity("responseError", security));
            }
            var barTickData = new Element("barTickData");
            foreach (var bar in Build(ReadBars(folder, "intraday.csv"), (int)request.Values["interval"]).Where(b => b.Time >= start && b.Time <= end))
            {
                barTickData.AppendValue(new Element("barTickData")
                    .Add(new Element("time", bar.Time)).Add(new Element("open", bar.Open)).Add(new Element("high", bar.High))
                    .Add(new Element("low", bar.Low)).Add(new Element("close", bar.Close)).Add(new Element("volume", bar.Volume)));
            }
            return new Message("IntradayBarResponse", correlationId, new Element("barData").Add(barTickData));
        }

        /// <summary>
        /// The requested fields of each security from its newest values, a list field from its
        /// file; a field it does not hold comes back in fieldExceptions.
        /// </summary>
        private Message ReferenceData(Request request, CorrelationID correlationId)
        {
            var fields = (List<string>)request.Values["fields"];
            var securityData = new Element("securityData");
            foreach (string security in (List<string>)request.Values["securities"])
            {
                var data = new Element("securityData").Add(new Element("security", security));
                var values = NewestValues(security);
                if (values == null)
                {
                    securityData.AppendValue(data.Add(UnknownSecurity("securityError", security)));
                    continue;
                }
                var fieldData = new Element("fieldData");
                var fieldExceptions = new Element("fieldExceptions");
                string folder = SecurityFolder(security);
                foreach (var field in fields)
                {
                    string list = Path.Combine(folder, field + ".txt");
                    if (File.Exists(list))
                    {
                        fieldData.Add(WeightList(field, list));
                    }
                    else if (values.ContainsKey(field))
                    {
                        fieldData.Add(new Element(field, values[field]));
                    }
                    else
                    {
                        fieldExceptions.AppendValue(new Element("fieldExceptions").Add(new Element("fieldId", field))
                            .Add(Error("errorInfo", "BAD_FLD", "Field not known: " + field)));
                    }
                }
                securityData.AppendValue(data.Add(fieldData).Add(fieldExceptions));
            }
            return new Message("ReferenceDataResponse", correlationId, securityData);
        }

        /// <summary>
        /// A list field, such as an index's members: an array of {security, weight}, one per line
        /// of its file.
        /// </summary>
        private static Element WeightList(string field, string path)
        {
            var list = new Element(field);
            foreach (var member in ReadPairs(path))
            {
                list.AppendValue(new Element(field).Add(new Element("security", member.Key)).Add(new Element("weight", member.Value)));
            }
            return list;
        }

        /// <summary>
        /// A MarketDataEvents message with the newest values of the subscription's fields, or
        /// SubscriptionFailure for an unknown security. state changes whenever the values do.
        /// </summary>
        internal Message MarketData(Subscription subscription, out string state)
        {
            var values = NewestValues(subscription.Security);
            if (values == null)
            {
                state = string.Empty;
                return new Message("SubscriptionFailure", subscription.CorrelationID, UnknownSecurity("reason", subscription.Security));
            }
            var fields = subscription.Fields.Where(values.ContainsKey).ToList();
            state = string.Join("\t", fields.Select(f => f + "=" + Convert.ToString(values[f], CultureInfo.InvariantCulture)));
            return new Message("MarketDataEvents", subscription.CorrelationID, fields.Select(f => new Element(f, values[f])).ToArray());
        }

        /// <summary>
        /// The list sources with their titles and how many lists each holds.
        /// </summary>
        private Message Sources(CorrelationID correlationId)
        {
            var results = new Element("results");
            foreach (var source in ReadPairs(Path.Combine(_folder, ListsFolder, "sources.txt")))
            {
                string folder = Path.Combine(_folder, ListsFolder, source.Key);
                results.AppendValue(new Element("results").Add(new Element("id", source.Key)).Add(new Element("title", source.Value))
                    .Add(new Element("count", Directory.Exists(folder) ? Directory.GetFiles(folder, "*.txt").Length : 0)));
            }
            return new Message("SourcesResponse", correlationId, results);
        }

        /// <summary>
        /// The lists of a source, by id and name, in name order.
        /// </summary>
        private Message Catalog(Request request, CorrelationID correlationId)
        {
            string source = (string)request.Values["source"];
            string folder = Path.Combine(_folder, ListsFolder, source);
            if (!Directory.Exists(folder))
            {
                return new Message("CatalogResponse", correlationId, Error("responseError", "BAD_ARGS", "Unknown list source: " + source));
            }
            var results = new Element("results");
            foreach (var name in Directory.GetFiles(folder, "*.txt").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n))
            {
                results.AppendValue(new Element("results").Add(new Element("id", source + "/" + name)).Add(new Element("name", name)));
            }
            return new Message("CatalogResponse", correlationId, results);
        }

        /// <summary>
        /// The securities of a list.
        /// </summary>
        private Message ListSecurities(Request request, CorrelationID correlationId)
        {
            string id = (string)request.Values["id"];
            string path = Path.Combine(_folder, ListsFolder, id + ".txt");
            if (!File.Exists(path))
            {
                return new Message("SecuritiesResponse", correlationId, Error("responseError", "BAD_ARGS", "Unknown list: " + id));
            }
            var results = new Element("results");
            foreach (var member in ReadPairs(path))
            {
                results.AppendValue(new Element("results").Add(new Element("security", member.Key)));
            }
            return new Message("SecuritiesResponse", correlationId, results);
        }

        private static Element Error(string name, string category, string message)
        {
            return new Element(name).Add(new Element("category", category)).Add(new Element("message", message));
        }

        private static Element UnknownSecurity(string name, string security)
        {
            return Error(name, "BAD_SEC", "Unknown/Invalid security: " + security);
        }

        private static DateTime ParseTime(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// The folder of a security, its name matched ignoring case, or null when there is none.
        /// </summary>
        private string SecurityFolder(string security)
        {
            string root = Path.Combine(_folder, "securities");
            string name = security.Replace('/', '_');
            return Directory.Exists(root)
                ? Directory.GetDirectories(root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        /// <summary>
        /// The fields of fields.txt, and PX_LAST, OPEN, HIGH, LOW and VOLUME of the newest bar
        /// where fields.txt does not give them; null for an unknown security.
        /// </summary>
        private Dictionary<string, object> NewestValues(string security)
        {
            string folder = SecurityFolder(security);
            if (folder == null)
            {
                return null;
            }
            var bars = ReadBars(folder, "intraday.csv");
            if (bars.Count == 0)
            {
                bars = DailyBars(folder);
            }
            var values = bars.Count > 0 ? bars[bars.Count - 1].Fields() : new Dictionary<string, object>();
            foreach (var field in ReadPairs(Path.Combine(folder, "fields.txt")))
            {
                values[field.Key] = field.Value;
            }
            return values;
        }

        /// <summary>
        /// daily.csv, or, where a security has none, daily bars built from its intraday bars.
        /// </summary>
        private static List<Bar> DailyBars(string folder)
        {
            return File.Exists(Path.Combine(folder, "daily.csv")) ? ReadBars(folder, "daily.csv") : Build(ReadBars(folder, "intraday.csv"), 1440);
        }

        /// <summary>
        /// Bars of a bar file: time (UTC), open, high, low, close, volume, comma separated.
        /// </summary>
        private static List<Bar> ReadBars(string folder, string file)
        {
            var bars = new List<Bar>();
            string path = Path.Combine(folder, file);
            if (!File.Exists(path))
            {
                return bars;
            }
            foreach (var parts in File.ReadAllLines(path).Select(l => l.Split(',')).Where(p => p.Length >= 6))
            {
                var numbers = parts.Skip(1).Take(5).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                bars.Add(new Bar { Time = ParseTime(parts[0]), Open = numbers[0], High = numbers[1], Low = numbers[2], Close = numbers[3], Volume = numbers[4] });
            }
            return bars;
        }

        /// <summary>
        /// Bars of the given minutes built from finer ones, as the data service builds them: each
        /// starts at a multiple of its length from midnight UTC and takes the first open, the
        /// highest high, the lowest low, the last close and the summed volume of the bars in it.
        /// </summary>
        private static List<Bar> Build(List<Bar> bars, int minutes)
        {
            var built = new List<Bar>();
            long length = TimeSpan.TicksPerMinute * minutes;
            foreach (var bar in bars)
            {
                var start = new DateTime(bar.Time.Ticks - bar.Time.Ticks % length, DateTimeKind.Utc);
                var last = built.Count > 0 ? built[built.Count - 1] : null;
                if (last == null || last.Time != start)
                {
                    built.Add(new Bar { Time = start, Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume });
                    continue;
                }
                last.High = Math.Max(last.High, bar.High);
                last.Low = Math.Min(last.Low, bar.Low);
                last.Close = bar.Close;
                last.Volume += bar.Volume;
            }
            return built;
        }

        /// <summary>
        /// The securities list: one security a line, then a tab and its description.
        /// </summary>
        internal List<KeyValuePair<string, string>> ReadSecurities()
        {
            return ReadPairs(Path.Combine(_folder, SecuritiesFile));
        }

        /// <summary>
        /// Lines of a key, then a tab and a value; blank lines are skipped.
        /// </summary>
        private static List<KeyValuePair<string, string>> ReadPairs(string path)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            if (!File.Exists(path))
            {
                return pairs;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                var parts = line.Split('\t');
                pairs.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : string.Empty));
            }
            return pairs;
        }

        private class Bar
        {
            internal DateTime Time;
            internal double Open;
            internal double High;
            internal double Low;
            internal double Close;
            internal double Volume;

            /// <summary>
            /// The bar under the field names of historical and live data.
            /// </summary>
            internal Dictionary<string, object> Fields()
            {
                return new Dictionary<string, object> { { "PX_LAST", Close }, { "OPEN", Open }, { "HIGH", High }, { "LOW", Low }, { "VOLUME", Volume } };
            }
        }
    }
}
