/*
 * Wraps one worksheet of a terminal connection: the id, name and active flag are fixed at
 * construction, while the securities list is fetched from the native layer and cached for a
 * limited time. Each operation has a Begin/End pair built on AsyncResultBridge, whose
 * CompleteFuncPtr is handed to a Native call, and a blocking method that calls End on the result
 * of Begin. Every native call reaches the connection through TerminalManager.TerminalConnection,
 * so the calls throw when no live connection is set. A fetch builds a new BlpWorksheet through
 * Interop.Util.CreateWorksheet and takes its already filled list, and that list refills the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Talrotrolp.TerminalApiEx.Interop;
using Talrotrolp.TerminalApiEx.Util;

namespace Talrotrolp.TerminalApiEx
{
    [SecuritySafeCritical]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Assert, Name = "FullTrust")]
    public class BlpWorksheet
    {
        /// <summary>
        /// Null means no list is held yet, so the Securities getter fetches one.
        /// </summary>
        private IList<String>   _securities;                                // Leave this as a backing field
        private TimeSpan        _securitiesCacheExpiration = new TimeSpan(0, 0, 15);
        /// <summary>
        /// Time of the last non-null assignment to Securities; each read compares its age with
        /// SecuritiesCacheExpiration.
        /// </summary>
        private DateTime        _timestampSetSecurities;

        internal BlpWorksheet(String id, String name, Boolean isActive)
        {
            Id = id;
            Name = name;
            IsActive = isActive;
        }

        /// <summary>
        /// Interop.Util.CreateWorksheet calls this with a non-null list, so a worksheet built here
        /// starts with a fresh cache and reading its Securities needs no native call.
        /// </summary>
        internal BlpWorksheet(String id, String name, Boolean isActive, IList<String> securities)
            : this(id, name, isActive)
        {
            Securities = securities;
        }

        // ==========================================================
        // Properties
        // ==========================================================

        public String Id { get; }
        public String Name { get; }
        public Boolean IsActive { get; }

        internal IList<String> Securities
        {
            get
            {
                // With the default 15-second expiration, a list stored 16 seconds ago is fetched
                // again through GetSecurities, which blocks on the native call; a list stored 10
                // seconds ago is returned as is.
                if (_securities == null ||
                    DateTime.Now - _timestampSetSecurities > SecuritiesCacheExpiration)
                    Securities = GetSecurities();

                return _securities;
            }
            private set
            {
                // A null assignment is ignored, so both the old list and its timestamp stay in
                // place.
                if (value == null)
                    return;

                _securities = value;
                _timestampSetSecurities = DateTime.Now;
            }
        }

        internal TimeSpan SecuritiesCacheExpiration
        {
            get { return _securitiesCacheExpiration; }
            set { _securitiesCacheExpiration = value; }
        }

        // ==========================================================
        // Methods
        // ==========================================================

        internal void InvalidateSecuritiesCache()
        {
            // Clearing the list already forces a new fetch on the next read; the timestamp is
            // reset as well, so the age check also fails.
            _securities = null;
            _timestampSetSecurities = DateTime.MinValue;
        }

        public IList<String> GetSecurities()
        {
            BlpApi.DebugLogInfo("BlpWorksheet:GetSecurities()");

            return EndGetSecurities(BeginGetSecurities(null, null));
        }

        public void AppendSecurities(IList<String> securities)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:AppendSecurities()");

            EndAppendSecurities(BeginAppendSecurities(securities, null, null));
        }

        public void ReplaceSecurities(IList<String> securities)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:ReplaceSecurities()");

            EndReplaceSecurities(BeginReplaceSecurities(securities, null, null));
        }

        public void RemoveSecurities(IList<String> securities)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:RemoveSecurities()");

            EndRemoveSecurities(BeginRemoveSecurities(securities, null, null));
        }

        /// <summary>
        /// The native call completes a bridge typed for the raw Worksheet. Its callback converts
        /// that to a BlpWorksheet and completes the outer result with the list, so callers only see
        /// IList&lt;String&gt;. Errors from End or from the conversion go to finalAsyncResult.Fail
        /// and do not escape the callback. The outer result is the one returned here, and
        /// EndGetSecurities expects it.
        /// </summary>
        public IAsyncResult BeginGetSecurities(AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:BeginGetSecurities()");

            var finalAsyncResult = new AsyncResult<IList<String>>(onComplete, state);

            var bridgedAsyncResult
                = new AsyncResultBridge<Worksheet>(
                    result =>
                        {
                            try
                            {
                                BlpWorksheet worksheet = Interop.Util.CreateWorksheet(((AsyncResultBridge<Worksheet>)result).End());
                                finalAsyncResult.Complete(worksheet.Securities);
                            }
                            catch (Exception e)
                            {
                                finalAsyncResult.Fail(e);
                            }
                        }, state);

            Native.GetWorksheet(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Id,
                bridgedAsyncResult.CompleteFuncPtr);

            return finalAsyncResult;
        }

        public IList<String> EndGetSecurities(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:EndGetSecurities()");

            // The cast succeeds only for a result that BeginGetSecurities returned; any other
            // IAsyncResult throws InvalidCastException.
            return ((AsyncResult<IList<String>>)asyncResult).End();
        }

        public IAsyncResult BeginAppendSecurities(IList<String> securities, AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:BeginAppendSecurities()");

            // There is no value to convert, so the bridge itself is returned, and
            // EndAppendSecurities casts it back to AsyncResultBridge<int>.
            var bridgedAsyncResult = new AsyncResultBridge<int>(onComplete, state);
            // A null list becomes an empty array, so the native call gets an empty array with a
            // count of 0 instead of null.
            var sec = (securities != null ? securities.ToArray() : null) ?? new string[]{};
            var secCount = sec.Length;

            Native.AddWorksheetSecurities(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Id,
                sec,
                secCount,
                bridgedAsyncResult.CompleteFuncPtr);

            return bridgedAsyncResult;
        }

        public void EndAppendSecurities(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:EndAppendSecurities()");

            ((AsyncResultBridge<int>)asyncResult).End();
        }

        public IAsyncResult BeginReplaceSecurities(IList<String> securities, AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:BeginReplaceSecurities()");

            var bridgedAsyncResult = new AsyncResultBridge<int>(onComplete, state);
            var sec = (securities != null ? securities.ToArray() : null) ?? new string[]{};
            var secCount = sec.Length;

            // The arguments are prepared the same way as in BeginAppendSecurities, but they go to
            // SetWorksheetSecurities.
            Native.SetWorksheetSecurities(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Id,
                sec,
                secCount,
                bridgedAsyncResult.CompleteFuncPtr);

            return bridgedAsyncResult;
        }

        public void EndReplaceSecurities(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:EndReplaceSecurities()");

            ((AsyncResultBridge<int>)asyncResult).End();
        }

        public IAsyncResult BeginRemoveSecurities(IList<String> securities, AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:BeginRemoveSecurities()");

            var bridgedAsyncResult = new AsyncResultBridge<int>(onComplete, state);
            var sec = (securities != null ? securities.ToArray() : null) ?? new string[]{};
            var secCount = sec.Length;

            // None of Append, Replace or Remove clears the cached list, so Securities can return
            // the earlier list until it expires or InvalidateSecuritiesCache is called.
            Native.RemoveWorksheetSecurities(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Id,
                sec,
                secCount,
                bridgedAsyncResult.CompleteFuncPtr);

            return bridgedAsyncResult;
        }

        public void EndRemoveSecurities(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpWorksheet:EndRemoveSecurities()");

            ((AsyncResultBridge<int>)asyncResult).End();
        }
    }
}
