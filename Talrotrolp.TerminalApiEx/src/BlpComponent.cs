using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;

using Talrotrolp.TerminalApiEx.Interop;
using Talrotrolp.TerminalApiEx.Util;

namespace Talrotrolp.TerminalApiEx
{
    [System.Security.SecuritySafeCritical]
    [PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
    public class BlpComponent : IDisposable
    {
        internal BlpComponent(string cookie, int acid, IntPtr hwnd)
        {
            Acid = acid;
            _hWnd = hwnd;
            Cookie = cookie;
        }

        public event EventHandler<BlpComponentEventArgs> ComponentEvent;

        internal int Acid { get; }

        /// <summary>
        /// Gets or sets the handle of the Panel in
        /// the Talrotro Terminal to which the BlpComponent is reparented.
        /// <para>
        /// This is done in other components' C++ APIs.
        /// </para>
        /// <para>
        /// If zero, the component is still valid, but no UI will be seen
        /// until the parent HWND is setup and reparent() is called.
        /// </para>
        /// </summary>
        /// <remarks>
        /// This is for advanced use. This is not required to use components unless
        /// your client code wants do something complex like overlapping another window on
        /// a terminal component, or other oddities related to WinForm C++ interop.
        /// </remarks>
        public IntPtr Hwnd
        {
            get => _hWnd;

            set => _hWnd = value;
        }

        public IList<BlpProperty> GetProperties(IList<string> names)
        {
            BlpApi.DebugLogInfo("BlpComponent:GetProperties()");
            return EndGetProperties(BeginGetProperties(names, null, null));
        }

        public virtual IAsyncResult BeginGetProperties(
            IList<string> names,
            AsyncCallback onComplete,
            object state)
        {
            BlpApi.DebugLogInfo("BlpComponent:BeginGetProperties()");
            // A null names list is sent to the native call as an empty array with size 0.
            string[] nameArr = names?.ToArray() ?? null;
            if (null == nameArr)
                nameArr = new string[0];
            var arrSize = nameArr.Length;
            var finalAsyncResult =
                new AsyncResult<IList<BlpProperty>>(onComplete, state);
            // The bridge receives the raw native PropertyList; its callback converts it and
            // completes finalAsyncResult, which is what the caller sees.
            var bridgeResult =
                new AsyncResultBridge<PropertyList>(
                    ar => PropertiesPropertyListReceived(ar, finalAsyncResult),
                    state);
            // Throws NullReferenceException if no terminal connection exists yet, so Register must
            // have completed first.
            Native.GetComponentProperties(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Cookie,
                nameArr,
                arrSize,
                bridgeResult.CompleteFuncPtr);
            return finalAsyncResult;
        }

        public IList<BlpProperty> EndGetProperties(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpComponent:EndGetProperties()");
            return ((AsyncResult<IList<BlpProperty>>)asyncResult).End();
        }

        public void SetProperties(IList<BlpProperty> properties)
        {
            BlpApi.DebugLogInfo("BlpComponent:SetProperties()");
            EndSetProperties(
                BeginSetProperties(properties, null, null));
        }

        public IAsyncResult BeginSetProperties(
            IList<BlpProperty> properties,
            AsyncCallback onComplete,
            object state)
        {
            BlpApi.DebugLogInfo("BlpComponent:BeginSetProperties()");
            var finalAsyncResult =
                new AsyncResultBridge<int>(onComplete, state);
            // Properties are converted and serialized before the native call, which takes them as
            // one serialized value.
            var serializedProperties =
                BlpPropertyBagConverter.Serialize(PropertyUtil.Convert(properties));
            Native.SetComponentProperties(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Cookie,
                serializedProperties,
                finalAsyncResult.CompleteFuncPtr);
            return finalAsyncResult;
        }

        public void EndSetProperties(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpComponent:EndSetProperties()");
            ((AsyncResultBridge<int>)asyncResult).End();
        }

        /// <summary>
        /// Gets the name of the component, if applicable.
        /// </summary>
        /// <remarks>
        ///  This is for advanced use. This is not required to use components unless
        ///  your client code wants do something complex like overlapping another window on
        ///  a terminal component, or other oddities related to WinForm C++ interop.
        /// </remarks>
        public string ComponentName { get; internal set; }

        /// <summary>
        /// Dispose the component contained in the terminal and still have it live as
        /// a non-entitled component.
        /// </summary>
        public void Dispose()
        {
            BlpApi.DebugLogInfo("BlpComponent:Dispose()");
            // Dispose passes OnDestroyComponent as the callback so subscribers receive a destroyed
            // event once the native side confirms.
            EndDispose(
                BeginDispose(
                    new AsyncCallback(OnDestroyComponent),
                    null));
        }

        public IAsyncResult BeginDispose(AsyncCallback onComplete, object state)
        {
            BlpApi.DebugLogInfo("BlpComponent:BeginDispose()");
            AsyncResultBridge<int> asyncResult =
                new AsyncResultBridge<int>(onComplete, state);
            Native.DestroyComponent(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Cookie,
                asyncResult.CompleteFuncPtr);
            return asyncResult;
        }

        public void EndDispose(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpComponent:EndDispose()");
            ((AsyncResultBridge<int>)asyncResult).End();
        }

        /// <summary>
        /// Gets the cookie that uniquely identifies this component to the terminal.
        /// </summary>
        public string Cookie { get; }

        internal bool ShowChrome
        {
            get => _showChrome;

            set => _showChrome = value;
        }

        internal IAsyncResult BeginReparent(
            IntPtr hWndParent,
            AsyncCallback onComplete,
            object state)
        {
            BlpApi.DebugLogInfo("BlpComponent:BeginReparent()");
            AsyncResultBridge<int> asyncResultBridge =
                new AsyncResultBridge<int>(onComplete, state);
            Native.ReparentComponent(
                TerminalManager.TerminalConnection.NativeTerminalConnection,
                Acid,
                hWndParent,
                ShowChrome ? 0 : 2,
                asyncResultBridge.CompleteFuncPtr);
            return asyncResultBridge;
        }

        internal void EndReparent(IAsyncResult asyncResult)
        {
            BlpApi.DebugLogInfo("BlpComponent:EndReparent()");
            ((AsyncResultBridge<int>)asyncResult).End();
        }

        internal void Reparent(IntPtr hWndParent)
        {
            BlpApi.DebugLogInfo("BlpComponent:Reparent()");
            EndReparent(BeginReparent(hWndParent, null, null));
        }

        internal void RaiseComponentEvent(BlpComponentEventArgs args)
        {
            BlpApi.DebugLogInfo("BlpComponent:RaiseComponentEvent");
            if (ComponentEvent != null)
                ComponentEvent(this, args);
        }

        private void OnDestroyComponent(IAsyncResult result)
        {
            RaiseComponentEvent(new BlpComponentDestroyedEventArgs());
        }

        // This callback is fired whenever a new PropertyList struct
        // is passed up from the native code; it completes the caller's result.
        void PropertiesPropertyListReceived(
            IAsyncResult asyncResult,
            AsyncResult<IList<BlpProperty>> finalAsyncResult)
        {
            // Errors from End or deserialization are moved into the caller's result so they
            // surface from EndGetProperties rather than on the callback thread.
            try
            {
                var br = (AsyncResultBridge<PropertyList>)asyncResult;
                var resList =
                    PropertyUtil.Convert(
                        BlpPropertyBagConverter.Deserialize(br.End().Properties));

                finalAsyncResult.Complete(resList);
            }
            catch (Exception ex)
            {
                finalAsyncResult.Fail(ex);
            }
        }

        /// <summary>
        /// Volatile because Hwnd may be read and written from different threads.
        /// </summary>
        private volatile IntPtr _hWnd;
        private bool _showChrome;
    }

    public class BlpContextItem
    {
        public BlpContextItem(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class BlpGroup
    {
        internal BlpGroup(
            string name,
            string type,
            string value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; internal set; }

        public string Type { get; internal set; }

        public string Value { get; internal set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
