/*
 * Implements ISearchDataProvider by passing a term to an ISearchProvider resolved through the
 * service locator. It pairs each "security" field with a "description" field and keeps only the
 * pairs that contain the term. DoSearch replaces the shared dict with its upper-cased results.
 * SearchByKey then filters that dict by key text, so it sees the last search, or the numbered
 * sample entries if no search has run yet.
 */
using CommonServiceLocator;
using SectorRotationApp.Interfaces;
using SectorRotationApp.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SectorRotationApp
{
    public class MyDataProviderEng : ISearchDataProvider
    {
        /// <summary>
        /// Only DoSearch takes this lock; SearchByKey reads dict without it.
        /// </summary>
        private readonly object saveLock = new object();

        public SrchResult DoSearch(string searchTerm)
        {
            lock (saveLock)
            {
                // The provider is resolved on every call, so it must be registered before the
                // first search. A null result leads to an empty dictionary.
                var result = ServiceLocator.Current.GetInstance<ISearchProvider>().Search(searchTerm);

                var searchList = new List<SearchResult>();

                // These values carry over from one field to the next. A pair is emitted once both
                // are non-empty, in either order, and then both are reset. A repeated "security"
                // before any description overwrites the earlier one.
                string value = string.Empty;
                string desc = string.Empty;

                if (result != null)
                {
                    foreach (var field in result.DataFields)
                    {
                        if (field != null)
                        {
                            if (field.Value != null)
                            {
                                if (field.Name == "security")
                                {
                                    value = (string)field.Value;
                                }
                                else if (field.Name == "description")
                                {
                                    desc = (string)field.Value;
                                }

                                if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(desc))
                                {
                                    var item = new SearchResult { Security = value, Description = desc };

                                    searchList.Add(item);

                                    value = null;
                                    desc = null;
                                }
                            }
                        }
                    }
                }

                // The pairs are grouped by security with case ignored, and the first pair in each
                // group is kept. A pair passes if the term appears in description followed by
                // security, ignoring case. The match can span the join: description "FOO A" plus
                // security "BC" contains "ABC".
                var results = searchList
                    .GroupBy(k => k.Security.ToUpperInvariant())
                    .Select(l => l.FirstOrDefault())
                    .Where(item => (item.Description + item.Security).ToUpperInvariant().Contains(searchTerm.ToUpperInvariant())).Distinct();

                // Grouping makes the upper-cased keys unique, so ToDictionary does not hit
                // duplicates. The field is replaced, so the sample entries are gone after the
                // first search.
                dict = results.ToDictionary(v => (object)v.Security.ToUpperInvariant(), v => v.Description.ToUpperInvariant());

                return new SrchResult
                {
                    SearchTerm = searchTerm,
                    Results = dict,
                };
            }
        }

        /// <summary>
        /// Keys are compared as text, so the sample key 1 matches an argument of "1" or 1.
        /// </summary>
        public SrchResult SearchByKey(object Key)
        {
            var results = dict.Where(item => item.Key.ToString() == Key.ToString()).ToDictionary(v => v.Key, v => v.Value);

            return new SrchResult
            {
                SearchTerm = null,
                Results = results,
            };
        }


        /// <summary>
        /// These sample entries use int keys and remain in place until the first DoSearch.
        /// </summary>
        Dictionary<object, string> dict = new Dictionary<object, string>
        {
            {1,"The badger knows something"},
            {2,"Your head looks something like a pineapple" },
            {3,"Crazy like a box of green frogs"},
            {4,"The billiard table has green cloth" },
            {5,"The sky is blue"},
            {6,"We're going to need some golf shoes" },
            {7,"This is going straight to the pool room" },
            {8,"We're going to  Bonnie Doon" },
            {9,"Spring forward - Fall back" },
            {10,"Gerry had a plan which involved telling all" },
            {11,"When is the summer coming" },
            {12,"Take you time and tell me what you saw"},
            {13,"All hands on deck"}
        };
    }
}
