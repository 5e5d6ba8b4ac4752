// Part of the replacement for the vendor's market-data client library (see README.md beside this
// file): the data service. It answers requests from the data folder named by TALROTRO_DATA_DIR,
// reading the folder at each request, so what the folder holds is what comes back.
using System;
using System.Collections.Generic;
using System.IO;

namespace Talrotrolp.Blpapi
{
    internal class DataService
    {
        internal const string FolderVariable = "TALROTRO_DATA_DIR";
        internal const string SecuritiesFile = "securities.txt";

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
        /// The securities list: one security a line, then a tab and its description.
        /// </summary>
        internal List<KeyValuePair<string, string>> ReadSecurities()
        {
            var securities = new List<KeyValuePair<string, string>>();
            string path = Path.Combine(_folder, SecuritiesFile);
            if (!File.Exists(path))
            {
                return securities;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                var parts = line.Split('\t');
                securities.Add(new KeyValuePair<string, string>(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : string.Empty));
            }
            return securities;
        }
    }
}
