/*
 * Holds the process-wide terminal connection and starts native requests for a connection, the
 * terminal's state and the user's login state. Each Begin method wraps the native completion in an
 * AsyncResultBridge. The bridge's callback converts the raw result and completes an outer
 * AsyncResult, and the matching End method casts that result back and waits on it.
 * BeginCreateTerminalConnection does not store the connection it creates, so the
 * TerminalConnection property has to be set separately before code such as BlpWorksheet can use
 * it.
 */
using System;
using System.Security;
using Talrotrolp.TerminalApiEx.Interop;
using Talrotrolp.TerminalApiEx.Util;

namespace Talrotrolp.TerminalApiEx
{
    [SecuritySafeCritical]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Assert, Name = "FullTrust")]
    internal class TerminalManager
    {
        /// <summary>
        /// Filled by casting the interop state number, so these values have to match the native
        /// ones; a number not listed here still casts and gives an unnamed value.
        /// </summary>
        public enum TerminalState
        {
            Unknown = -1,
            NotRunning = 0,
            Running = 1,
            RunningElevated = 2
        }

        public enum UserState
        {
            Unknown = -1,
            NotLoggedIn = 0,
            LoggedIn = 1
        }

        /// <summary>
        /// Static, so every caller shares one connection; only the TerminalConnection setter writes
        /// it.
        /// </summary>
        static TerminalConnection   _connection;
        /// <summary>
        /// Holds the wrapper passed to native code, so it stays referenced after
        /// BeginCreateTerminalConnection returns; each call replaces it.
        /// </summary>
        static Action               _onDisconnectCallback;

        public static IAsyncResult BeginCreateTerminalConnection(
            Action onDisconnect, AsyncCallback onComplete, object state)
        {
            // Takes the machine name and application id from BlpApi.
            return BeginCreateTerminalConnection(
                BlpApi.MachineName, BlpApi.AppId, onDisconnect, onComplete, state);
        }

        public static TerminalConnection EndCreateTerminalConnection(
            IAsyncResult asyncResult, int timeoutInMilliseconds)
        {
            BlpApi.DebugLogInfo("TerminalApi:EndCreateTerminalConnection()");

            // Unlike the other End methods, this one waits with a timeout in milliseconds.
            return ((AsyncResult<TerminalConnection>)asyncResult).End(timeoutInMilliseconds);
        }

        public static IAsyncResult BeginCreateTerminalConnection(string machineName, string applicationId,
            Action onDisconnect, AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("TerminalManager:BeginCreateTerminalConnection()");

            // Checked before the disconnect callback is replaced, so a rejected call leaves the
            // previous callback in place; machineName is passed on unchecked.
            if (applicationId == null)
                throw new ArgumentNullException("applicationId");

            // Save off the disconnect callback
            _onDisconnectCallback =
                onDisconnect == null
                    ? (Action)null
                    : delegate
                      {
                          // The library's registration state and event are updated before the
                          // caller's handler runs; with a null onDisconnect no wrapper exists, so
                          // neither update happens.
                          BlpApi.IsRegistered = false;
                          BlpApi.RaiseDisconnectedEvent();
                          onDisconnect();
                      };

            var finalAsyncResult = new AsyncResult<TerminalConnection>(onComplete, state);

            var bridgedAsyncResult
                = new AsyncResultBridge<Connection>(
                    result =>
                    {
                        try
                        {
                            // Only the native pointer from the raw Connection is kept; exceptions
                            // here go to Fail and are not thrown from the native callback.
                            var connection = new TerminalConnection(((AsyncResultBridge<Connection>)result).End().Ptr);
                            finalAsyncResult.Complete(connection);
                        }
                        catch (Exception e)
                        {
                            finalAsyncResult.Fail(e);
                        }
                    }, state);

            Native.CreateTerminalConnection(machineName, applicationId, _onDisconnectCallback,
                bridgedAsyncResult.CompleteFuncPtr);

            return finalAsyncResult;
        }

        public static void DisposeTerminalConnection(TerminalConnection connection)
        {
            BlpApi.DebugLogInfo("TerminalApi:DisposeTerminalConnection()");

            Native.DisposeTerminalConnection(connection.NativeTerminalConnection);
            // Zeroed after the native dispose, so the object no longer holds the released handle.
            connection.NativeTerminalConnection = IntPtr.Zero;
        }

        public static IAsyncResult BeginGetTerminalState(string machineName, AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("TerminalApi:BeginGetTerminalState()");

            var finalAsyncResult = new AsyncResult<TerminalState>(onComplete, state);
            var bridgedAsyncResult = new AsyncResultBridge<Interop.TerminalState>(
                result =>
                    {
                        TerminalState state2 = (TerminalState)((AsyncResultBridge<Interop.TerminalState>)result).End().State;
                        finalAsyncResult.Complete(state2);
                    }, state);

            Native.GetTerminalState(machineName, bridgedAsyncResult.CompleteFuncPtr);

            return finalAsyncResult;
        }

        public static TerminalState EndGetTerminalState(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("TerminalApi:EndGetTerminalState()");

            return ((AsyncResult<TerminalState>)asyncResult).End();
        }

        public static IAsyncResult BeginGetUserState(string machineName, AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("TerminalApi:BeginGetUserState()");

            var finalAsyncResult = new AsyncResult<UserState>(onComplete, state);
            var bridgedAsyncResult = new AsyncResultBridge<Interop.UserState>(
                result =>
                    {
                        UserState userState2 = (UserState)((AsyncResultBridge<Interop.UserState>)result).End().State;
                        finalAsyncResult.Complete(userState2);
                    }, state);

            Native.GetUserState(machineName, bridgedAsyncResult.CompleteFuncPtr);

            return finalAsyncResult;
        }

        public static UserState EndGetUserState(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("TerminalApi:EndGetUserState()");

            return ((AsyncResult<UserState>)asyncResult).End();
        }

        public static void Shutdown()
        {
        }

        public static TerminalConnection TerminalConnection
        {
            get
            {
                // Throws when no connection has been set or the set one reports itself disposed,
                // so every native call made through this getter fails at once with this message.
                // The setter accepts null, and later reads then throw.
                if (_connection == null || _connection.IsDisposed)
                    throw new InvalidOperationException("Not registered. Call BlpApi.Register() first.");
                return _connection;
            }
            set { _connection = value; }
        }
    }
}
