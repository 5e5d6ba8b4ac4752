/*
 * Registers the calling assembly with the terminal and opens the terminal connection.
 * BeginRegisterInternal checks the caller's state, public key token, file path and strong name,
 * fails early with an already-failed result, then stores MachineName, SessionId and AppId and
 * queues connection creation on the thread pool. Each synchronous method pairs its Begin and End
 * calls, and EndRegister sets IsRegistered. AsyncResultBridge turns a native callback of return
 * code and pointer into an AsyncResult<T>, and AsyncResultBridgeManager holds each bridge from
 * construction until that callback runs. Log appends lines to a file under the temp folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;

using Talrotrolp.TerminalApiEx.Interop;
using Talrotrolp.TerminalApiEx.Util;

namespace Talrotrolp.TerminalApiEx
{
    // Utility wrapper class around Assembly.
    class AssemblyWrapper
    {
        public AssemblyWrapper(Assembly assembly)
        {
            // The wrapped assembly is kept as given; every member below reads from it.
            Assembly = assembly;
        }

        internal Assembly Assembly { get; }

        public string Location => Assembly.Location;

        /// <summary>
        /// The token comes from the assembly name and is later turned into the registration AppId.
        /// </summary>
        public byte[] GetPublicKeyToken()
        {
            return Assembly.GetName().GetPublicKeyToken();
        }
    }

    // This class handles the management of objects for which we do not
    // have proper RCW references created.
    class AsyncResultBridgeManager
    {
        /// <summary>
        /// Used as a set: only the keys matter and every value stored is null.
        /// </summary>
        private Dictionary<object, object> _objRefs = new Dictionary<object, object>();

        /// <summary>
        /// The private constructor leaves the static Instance as the only manager.
        /// </summary>
        private AsyncResultBridgeManager() {}

        public bool Contains(object obj)
        {
            bool contains;
            // All three members lock the same dictionary, so callbacks on other threads can
            // register and unregister at once.
            lock (_objRefs)
            {
                contains = _objRefs.ContainsKey(obj);
            }
            return contains;
        }

        public void Register(object obj)
        {
            lock (_objRefs)
            {
                // Registering the same object twice is ignored rather than throwing from
                // Dictionary.Add.
                if (!_objRefs.ContainsKey(obj))
                    _objRefs.Add(obj, null);
            }
        }

        public void Unregiter(object obj)
        {
            lock (_objRefs)
            {
                // Removing an object that was never registered is a no-op.
                _objRefs.Remove(obj);
            }
        }

        /// <summary>
        /// A static field keeps every registered bridge reachable, and with it the CompleteFuncPtr
        /// delegate handed to native code, until OnComplete unregisters it.
        /// </summary>
        public static AsyncResultBridgeManager Instance =
            new AsyncResultBridgeManager();
    }

    [System.Security.SecuritySafeCritical]
    class AsyncResultBridge<T> : AsyncResult<T>
    {
        /// <summary>
        /// Registers itself at construction, so the bridge stays reachable from the moment its
        /// delegate can be handed out.
        /// </summary>
        public AsyncResultBridge(AsyncCallback callback, object state)
            : base(callback, state)
        {
            // The method group becomes one delegate instance, and that same instance is returned
            // to every caller of CompleteFuncPtr.
            CompleteFuncPtr = OnComplete;
            AsyncResultBridgeManager.Instance.Register(this);
        }

        public CompleteFunc CompleteFuncPtr
        {
            get
            {
                return _onComplete;
            }

            private set
            {
                _onComplete = value;
            }
        }

        /// <summary>
        /// Return code 0 means success, and the pointer then refers to a T structure or is zero;
        /// any other code is a failure, and the pointer, if set, holds an ANSI error text.
        /// </summary>
        private void OnComplete(int returnCode, IntPtr resultPtr)
        {
            try
            {
                if (0 == returnCode)
                {
                    if (IntPtr.Zero != resultPtr)
                    {
                        // PtrToStructure builds a managed T from the native memory.
                        var res =
                            (T)Marshal.PtrToStructure(resultPtr, typeof(T));
                        Complete(res);
                    }
                    else
                    {
                        // A success with no payload completes with default(T), for example 0 when
                        // T is int.
                        Complete(default(T));
                    }
                }
                else
                {
                    // For code 5 with error text "bad cookie" the message is "Failed with '5'."
                    // then a newline then "Error: bad cookie".
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Failed with '{0}'.", returnCode);
                    if (IntPtr.Zero != resultPtr)
                    {
                        string error = Marshal.PtrToStringAnsi(resultPtr);
                        sb.AppendLine();
                        sb.AppendFormat("Error: {0}", error);
                    }

                    Fail(new Exception(sb.ToString()), false);
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while completing is only traced and not rethrown from the
                // native callback.
                Trace.WriteLine(
                    string.Format("Unexpected exception: {0}", ex));
            }
            finally
            {
                // Runs on success, failure and exception alike, so every bridge is released after
                // its first callback.
                AsyncResultBridgeManager.Instance.Unregiter(this);
            }
        }

        private CompleteFunc _onComplete = null;
    }

    /// <summary>
    /// This class is the startpoint for the Talrotro Terminal API.
    /// </summary>
    [SecuritySafeCritical]
    [PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
    public static class BlpApi
    {
        /// <summary>
        /// These three fields are written only after BeginRegisterInternal passes all its checks,
        /// and BeginCreateTerminalConnection reads MachineName and AppId.
        /// </summary>
        internal static string MachineName;
        internal static string AppId;
        internal static string SessionId;

        /// <summary>
        /// Gets or sets a value indicating whether the registration
        /// for the Api has ben done so su ccesfully.
        /// </summary>
        public static bool IsRegistered { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether debug logging
        /// should be enabled for the API.
        /// </summary>
        public static bool DebugLogging { get; set; }

        /// <summary>
        /// Gets or sets the number of milliseconds to wait for
        /// blocking operations before timing out and throwing an exception.
        /// </summary>
        public static int Timeout { get; set; } = DefaultTimeout;

        /// <summary>
        /// Register with Talrotro Terminal.
        /// </summary>
        public static void Register()
        {
            // Blocks until the connection attempt started by BeginRegisterInternal finishes.
            DebugLogInfo("BlpApi:Register()");

            // NOTE: Assembly.GetCallingAssembly is a static method call.
            //       It finds the Assembly of the piece of code
            //       that is currently executing.
            EndRegister(
                BeginRegisterInternal(
                    new AssemblyWrapper(Assembly.GetCallingAssembly()),
                    null,
                    null,
                    null));
        }

        /// <summary>
        /// Register with Talrotro Terminal.
        /// </summary>
        /// <param name="machineName">The remote machine name.</param>
        public static void RegisterRemote(string machineName)
        {
            DebugLogInfo("BlpApi:RegisterRemote()");
            // Same path as Register, except that machineName is passed on to the connection call.
            EndRegisterRemote(
                BeginRegisterInternal(
                    new AssemblyWrapper(Assembly.GetCallingAssembly()),
                    machineName,
                    null,
                    null));
        }

        /// <summary>
        /// Begin asynchronous registration with Talrotro Terminal.
        /// </summary>
        /// <param name="onComplete">Action to trigger on completion.</param>
        /// <param name="state">Some data to trigger on completion.</param>
        /// <returns>An asynchronous result.</returns>
        public static IAsyncResult BeginRegister(
            AsyncCallback onComplete,
            object state)
        {
            DebugLogInfo("BlpApi:BeginRegister()");
            return BeginRegisterInternal(
                new AssemblyWrapper(Assembly.GetCallingAssembly()),
                null,
                onComplete,
                state);
        }

        /// <summary>
        /// End asynchronous registration with Talrotro Terminal.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        public static void EndRegister(IAsyncResult asyncResult)
        {
            DebugLogInfo("BlpApi:EndRegister()");
            ((AsyncResult)asyncResult).End();
            // Set only once End has returned, so a registration that ends with an exception from
            // End leaves IsRegistered false.
            IsRegistered = true;
        }

        /// <summary>
        /// Begin asynchronous registration with Talrotro Terminal.
        /// </summary>
        /// <param name="machineName">The remote machine name.</param>
        /// <param name="onComplete">Action to trigger on completion.</param>
        /// <param name="state">Some data to trigger on completion.</param>
        /// <returns>An asynchronous result.</returns>
        public static IAsyncResult BeginRegisterRemote(
            string machineName,
            AsyncCallback onComplete,
            object state)
        {
            DebugLogInfo("BlpApi:BeginRegisterRemote()");
            return BeginRegisterInternal(
                new AssemblyWrapper(Assembly.GetCallingAssembly()),
                machineName,
                onComplete,
                state);
        }

        /// <summary>
        /// End asynchronous registration with a remote Talrotro Terminal.
        /// </summary>
        /// <param name="asyncResult">Asynchronous result.</param>
        public static void EndRegisterRemote(IAsyncResult asyncResult)
        {
            DebugLogInfo("BlpApi:EndRegisterRemote()");
            ((AsyncResult)asyncResult).End();
            IsRegistered = true;
        }

        /// <summary>
        /// Occurs when Talrotro has been disconnected.
        /// </summary>
        public static event EventHandler Disconnected;

        internal static void RaiseDisconnectedEvent()
        {
            DebugLogInfo("BlpApi:RaiseDisconnectedEvent");
            // With no subscribers the event is skipped; handlers get a null sender.
            if (null != Disconnected)
                Disconnected(null, System.EventArgs.Empty);
        }

        internal static IAsyncResult BeginRegisterInternal(
            AssemblyWrapper callingAssembly,
            string machineName,
            AsyncCallback onComplete,
            object state)
        {
            // A second registration does not throw here; it returns a result that has already
            // failed, and the error shows up when End is called.
            if (IsRegistered)
            {
                string message = "Already registered.";
                LogError(message);
                var asyncResult = new AsyncResult(onComplete, state);
                asyncResult.Fail(new InvalidOperationException(message), true);
                return asyncResult;
            }

            Trace.WriteLine(string.Format(
                "Calling Assembly name: {0}", callingAssembly.Assembly.FullName));

            // An empty or null string from the token conversion rejects the caller.
            string appId = StringUtil.ToEightDigitHexString(
                callingAssembly.GetPublicKeyToken());
            if (string.IsNullOrEmpty(appId))
            {
                string message =
                    "Invalid calling assembly's public key.";
                LogError(message);
                var asyncResult = new AsyncResult(onComplete, state);
                asyncResult.Fail(new InvalidOperationException(message), true);
                return asyncResult;
            }

            // Location is the empty string for assemblies loaded from bytes, and File.Exists then
            // returns false.
            string filePath = callingAssembly.Location;
            if (!File.Exists(filePath))
            {
               string message =
                   $"Could not validate the calling assembly's path: {filePath}.";
               LogError(message);
               var asyncResult = new AsyncResult(onComplete, state);
               asyncResult.Fail(new InvalidOperationException(message), true);
               return asyncResult;
            }

            // An exception from the signature check is logged and counts as a failed verification.
            bool verified = false;
            try
            {
                verified = ClrUtil.VerifyStrongNameSignature(filePath);
            }
            catch (Exception e)
            {
                LogError(e.ToString());
            }

            if (!verified)
            {
                string message =
                    "Strong name validation of the calling assembly failed.";
                LogError(message);
                var asyncResult = new AsyncResult(onComplete, state);
                asyncResult.Fail(new InvalidOperationException(message), true);
                return asyncResult;
            }

            MachineName = machineName;
            // Each successful registration gets a fresh GUID as its session id.
            SessionId = Guid.NewGuid().ToString();
            // The hex id is wrapped in braces, so "0A1B2C3D" becomes "{0A1B2C3D}".
            AppId = $"{{{appId}}}";

            DebugLogInfo("MachineName = " + MachineName);
            DebugLogInfo("SessionId = " + SessionId);
            DebugLogInfo("AppId = " + AppId);

            return BeginCreateTerminalConnection(onComplete, state);
        }

        /// <summary>
        /// The DebugLog variants skip even the call to Log unless DebugLogging is on.
        /// </summary>
        internal static void DebugLogInfo(string message)
        {
            if (DebugLogging)
            {
                Log(_infoSeverity, message);
            }
        }

        internal static void DebugLogWarn(string message)
        {
            if (DebugLogging)
            {
                Log(_warnSeverity, message);
            }
        }

        internal static void DebugLogError(string message)
        {
            if (DebugLogging)
            {
                Log(_errorSeverity, message);
            }
        }

        internal static void LogInfo(string message)
        {
            Log(_infoSeverity, message);
        }

        internal static void LogWarn(string message)
        {
            Log(_warnSeverity, message);
        }

        internal static void LogError(string message)
        {
            Log(_errorSeverity, message);
        }

        [System.Security.Permissions.PermissionSet(
            System.Security.Permissions.SecurityAction.Assert,
            Name = "FullTrust")]
        internal static void Log(string severity, string text)
        {
            // With DebugLogging off only ERROR lines get written, so LogInfo and LogWarn then
            // write nothing; null or empty text is never logged.
            if ((!DebugLogging && severity != _errorSeverity) ||
                string.IsNullOrEmpty(text))
            {
                return;
            }

            System.DateTime now = System.DateTime.Now;
            var builder = new System.Text.StringBuilder();
            // Each line is stamped with month-day and the time to the millisecond.
            string strDate = now.ToString("MM-dd HH:mm:ss.fff");
            // The first line written in the process is preceded by an "API Started" banner line
            // with the same stamp.
            if (!_logCalled)
            {
                builder.Append(strDate);
                builder.Append(" [INFO] ");
                builder.Append("===================== API Started =====================\r\n");
                _logCalled = true;
            }
            builder.Append(strDate);
            builder.Append(" [");
            if (!string.IsNullOrEmpty(severity))
            {
                builder.Append(severity);
            }
            builder.Append("] ");
            builder.Append(text);
            // Text that already ends with a newline gets no extra line break.
            if (!text.EndsWith("\n"))
            {
                builder.Append("\r\n");
            }

            // AppendAllText creates the file but not the Talrotro\Log folder, so that folder has
            // to exist already.
            string path = Path.Combine(
                Path.GetTempPath(),
                "Talrotro\\Log\\TerminalApi.log");
            File.AppendAllText(
                path,
                builder.ToString(),
                Encoding.ASCII);
        }

        /// <summary>
        /// The returned result completes on a thread pool thread once TerminalManager finishes, or
        /// fails with whatever exception the connection attempt raised.
        /// </summary>
        private static IAsyncResult BeginCreateTerminalConnection(
            AsyncCallback onComplete,
            object state)
        {
            var finalAsyncResult = new AsyncResult(onComplete, state);
            ThreadPool.QueueUserWorkItem(
                o =>
                {
                    try
                    {
                        // The blocking End call waits at most Timeout milliseconds, and the
                        // resulting connection is stored in TerminalManager for later native
                        // calls.
                        TerminalManager.TerminalConnection =
                            TerminalManager.EndCreateTerminalConnection(
                                TerminalManager.BeginCreateTerminalConnection(
                                    MachineName,
                                    AppId,
                                        _onDisconnectedAction,
                                        null,
                                        null),
                                Timeout );
                        finalAsyncResult.Complete(false);
                    }
                    catch (Exception ex)
                    {
                        finalAsyncResult.Fail(ex);
                    }
                }, null);
            return finalAsyncResult;
        }

        /// <summary>
        /// Set by the first Log call that passes the filter.
        /// </summary>
        private static bool _logCalled;

        private const string _infoSeverity = "INFO";
        private const string _warnSeverity = "WARN";
        private const string _errorSeverity = "ERROR";

        /// <summary>
        /// 15000 milliseconds, that is 15 seconds, the starting value of Timeout.
        /// </summary>
        internal const int DefaultTimeout = 15000;
        /// <summary>
        /// A no-op handed to the connection as its disconnect action.
        /// </summary>
        internal static Action _onDisconnectedAction = () => {};
    }
}
