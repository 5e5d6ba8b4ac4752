using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Talrotrolp.TerminalApiEx.Interop;
using Talrotrolp.TerminalApiEx.Util;
using Component = Talrotrolp.TerminalApiEx.Interop.Component;

namespace Talrotrolp.TerminalApiEx
{
  /// <summary>
  /// Service provides methods to access a Talrotro Anywhere terminal resource
  /// </summary>
  [SecuritySafeCritical]
  [PermissionSet(SecurityAction.Assert, Name = "FullTrust")]
  public static class BlpTerminal
  {
    #region methods

    #region RunFunction
    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="tails">function tails</param>
    public static void RunFunction(string mnemonic, string panel, string tails = null)
    {
      BlpApi.DebugLogInfo("BlpTerminal:RunFunction()");

      // The synchronous overloads block by passing the Begin result straight to the matching End
      // call, so they return only once the terminal has completed the request.
      EndRunFunction(BeginRunFunction(mnemonic, panel, tails, null, null));
    }

    /// <summary>
    /// This API runs function and sets properties for component.
    /// Properties are set before component is displayed first time.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="properties">Properties for component.</param>
    public static void RunFunction(string mnemonic, string panel, IList<BlpProperty> properties, string tails = null)
    {
      BlpApi.DebugLogInfo("BlpTerminal:RunFunction()");

      EndRunFunction(BeginRunFunction(mnemonic, panel, properties, tails, null, null));
    }

    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="securities">List of securities.</param>
    /// <param name="tails">function tails</param>
    public static void RunFunction(string mnemonic, string panel, IEnumerable<string> securities, string tails = null)
    {
      BlpApi.DebugLogInfo("BlpTerminal:RunFunction()");

      EndRunFunction(BeginRunFunction(mnemonic, panel, securities, tails, null, null));
    }

    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="securities">List of securities.</param>
    /// <param name="properties">Properties for component.</param>
    /// <param name="tails">function tails</param>
    public static void RunFunction(string mnemonic, string panel, IEnumerable<string> securities, IList<BlpProperty> properties, string tails = null)
    {
      BlpApi.DebugLogInfo("BlpTerminal:RunFunction()");

      EndRunFunction(BeginRunFunction(mnemonic, panel, securities, properties, tails, null, null));
    }

    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="tails">function tails</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginRunFunction(string mnemonic, string panel, string tails,
      AsyncCallback onComplete, object state)
    {
        // Empty arrays are passed instead of null so the full overload always receives non-null
        // securities and properties.
        return BeginRunFunction(mnemonic, panel, new string[0], new BlpProperty[0], tails, onComplete, state);
    }

    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="properties">Properties for component.</param>
    /// <param name="tails">function tails</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginRunFunction(string mnemonic, string panel, IList<BlpProperty> properties, string tails,
      AsyncCallback onComplete, object state)
    {
        // Securities default to an empty array, which the documentation treats as "no securities
        // specified".
        return BeginRunFunction(mnemonic, panel, new string[0], properties, tails, onComplete, state);
    }

    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="securities">List of securities.</param>
    /// <param name="tails">function tails</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginRunFunction(string mnemonic, string panel, IEnumerable<string> securities, string tails,
      AsyncCallback onComplete, object state)
    {
        // Properties default to an empty array so the serializer always gets a collection.
        return BeginRunFunction(mnemonic, panel, securities, new BlpProperty[0], tails, onComplete, state);
    }

    /// <summary>
    /// This API allowes to specify a command (standard Talrotro function - one or two letters)
    /// as well as securities that will be set on then function when it is displayed.
    /// When no securities are specified, current from the same function opened in the given panel will be used
    /// Securities are set in the "group context" and will be removed after 24 hours. If securities are not specified, 
    /// the RunFunction creates a temporary group (separate from standard Openfin groups "1"..."8") which 
    /// will be deleted when the function closes.
    /// </summary>
    /// <param name="mnemonic">Code for the talrotro function, for example CF, GP, EE, EA, WRAP, </param>
    /// <param name="panel">Panel id of a container the function is to be displayed.
    /// Valid range is 0 … 9 If panel == BBG_RESOLVE_AUTO then the function will
    /// be displayed in the current panel. If the panel does not exist then a new
    /// one is created.</param>
    /// <param name="securities">List of securities.</param>
    /// <param name="properties">Properties for component.</param>
    /// <param name="tails">function tails</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginRunFunction(string mnemonic, string panel, IEnumerable<string> securities, IList<BlpProperty> properties, string tails,
      AsyncCallback onComplete, object state)
    {
        BlpApi.DebugLogInfo("BlpTerminal:BeginRunFunction()");
        // An AsyncResultBridge<int> is used only to signal completion; the integer result is never
        // read by EndRunFunction.
        var asyncResult = new AsyncResultBridge<int>(onComplete, state);

        // ToArray takes a snapshot, so later changes to the caller's collection do not affect the
        // request.
        var secs = securities != null ? securities.ToArray() : null;
        // A null securities argument becomes an empty array, so the native call never receives a
        // null array.
        if (secs == null) secs = new string[0];

        // The count is passed next to the array because the native side gets a raw array with no
        // length of its own; for three securities nSecs is 3.
        var nSecs = secs.Length;
        // Properties are converted and then serialized into a directives value before the
        // component is shown, which is why they apply before first display.
        var directives = BlpPropertyBagConverter.Serialize(PropertyUtil.Convert(properties));
        // Int16.Parse throws on a panel string that is not a whole number or is outside
        // -32768..32767. In that case no native request is made and no IAsyncResult is returned.
        Native.RunFunction(TerminalManager.TerminalConnection.NativeTerminalConnection,
          mnemonic, Int16.Parse(panel), tails, secs, nSecs, directives, asyncResult.CompleteFuncPtr);

        return asyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginRunFunction.
    /// </summary>
    /// <param name="asyncResult">Used to get result of RunFunction operation.</param>
    public static void EndRunFunction(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndRunFunction()");

      // The cast requires the IAsyncResult returned by a BeginRunFunction overload; a result from
      // any other Begin method throws InvalidCastException.
      var result = (AsyncResultBridge<int>)asyncResult;
      // End blocks until the native completion arrives.
      result.End();
    }
    #endregion

    /// <summary>
    /// Determines whether is the user logged in.
    /// </summary>
    /// <returns><c>true</c> if is the user logged in otherwise, <c>false</c></returns>
    public static bool IsLoggedIn()
    {
      BlpApi.DebugLogInfo("BlpTerminal:IsLoggedIn()");

      // The user state is queried for BlpApi.MachineName, and only the LoggedIn state counts as
      // logged in.
      var userState = TerminalManager.EndGetUserState(
        TerminalManager.BeginGetUserState(BlpApi.MachineName, null, null));

      return userState == TerminalManager.UserState.LoggedIn;
    }

    #region Components

    /// <summary>
    /// This API creates new term component with a given application name.
    /// If a null or an empty string or an incorrect component name is passed, Exception is thrown.
    /// </summary>
    /// <param name="name">Component name.</param>
    /// <returns>BlpComponent object allowing manipulate term component.</returns>
    public static BlpComponent CreateComponent(string name)
    {
      BlpApi.DebugLogInfo("BlpTerminal:CreateComponent()");

      return EndCreateComponent(BeginCreateComponent(name, null, null));
    }
    
    /// <summary>
    /// This API creates new term component with a given application name and set given properties.
    /// If a null or an empty string or an incorrect component name is passed, Exception is thrown.
    /// </summary>
    /// <param name="name">Component name.</param>
    /// <param name="properties">Component properties.</param>
    /// <returns>BlpComponent object allowing manipulate term component.</returns>
    public static BlpComponent CreateComponent(string name, IList<BlpProperty> properties)
    {
      BlpApi.DebugLogInfo("BlpTerminal:CreateComponent()");

      return EndCreateComponent(BeginCreateComponent(name, properties, null, null));
    }

    /// <summary>
    /// This API creates new term component with a given application name.
    /// If a null or an empty string or an incorrect component name is passed, Exception is thrown.
    /// </summary>
    /// <param name="name">Component name.</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    /// <returns>BlpComponent object allowing manipulate term component.</returns>
    public static IAsyncResult BeginCreateComponent(string name,
      AsyncCallback onComplete, object state)
    {
      // A new empty list stands in for "no properties", so the conversion always receives a
      // collection.
      return BeginCreateComponent(name, new List<BlpProperty>(), onComplete, state);
    }
    
    /// <summary>
    /// This API creates new term component with a given application name and set given properties.
    /// If a null or an empty string or an incorrect component name is passed, Exception is thrown.
    /// Properties are set before component is displayed first time.
    /// </summary>
    /// <param name="name">Component name.</param>
    /// <param name="properties">Component properties.</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    /// <returns>BlpComponent object allowing manipulate term component.</returns>
    public static IAsyncResult BeginCreateComponent(string name, IList<BlpProperty> properties,
      AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginCreateComponent()");

      // Two results are used here. The native call completes an inner bridge that carries the raw
      // Component, and the caller only sees this outer result, which carries the wrapped
      // BlpComponent.
      var finalAsyncResult = new AsyncResult<BlpComponent>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            // Any exception from End or from the conversion is recorded on the outer result rather
            // than propagating out of the completion callback.
            try
            {
              // The inner End is called inside the callback, so a native failure reaches the catch
              // below.
              var comp = Interop.Util.CreateComponent(((AsyncResultBridge<Component>)result).End());
              finalAsyncResult.Complete(comp);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      // The caller's state object is also attached to the inner bridge, but the caller's
      // onComplete goes only on the outer result.
      var nestedAsyncResult = new AsyncResultBridge<Component>(completeFunc, state);

      var directives = BlpPropertyBagConverter.Serialize(PropertyUtil.Convert(properties));
      Native.CreateComponent(TerminalManager.TerminalConnection.NativeTerminalConnection,
        name, directives, nestedAsyncResult.CompleteFuncPtr);

      // The outer result is returned, so EndCreateComponent must be given this object and not the
      // inner bridge.
      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginCreateComponent.
    /// </summary>
    /// <param name="asyncResult">Used to get result of CreateComponent operation.</param>
    /// <returns>BlpComponent object allowing manipulate term component.</returns>
    public static BlpComponent EndCreateComponent(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndCreateComponent()");

      // The cast fails for any IAsyncResult that did not come from BeginCreateComponent.
      var result = (AsyncResult<BlpComponent>)asyncResult;

      return result.End();
    }

    /// <summary>
    /// This API returns a list of component names that are supported by the
    /// Talrotro Anywhere terminal, or not filters.
    /// </summary>
    /// <returns>List of available components.</returns>
    public static IList<string> GetAvailableComponents()
    {
      return EndGetAvailableComponents(BeginGetAvailableComponents(null, null));
    }

    /// <summary>
    /// This API returns a list of component names that are supported by the
    /// Talrotro Anywhere terminal, or not filters.
    /// </summary>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    /// <returns>List of available components.</returns>
    public static IAsyncResult BeginGetAvailableComponents(AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginGetAvailableComponents()");

      var finalAsyncResult = new AsyncResult<IList<string>>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            try
            {
              // ComponentTypes holds Count and a pointer to an array of Count ANSI string
              // pointers.
              var componentTypes = ((AsyncResultBridge<ComponentTypes>)result).End();

              var types = new List<string>();

              // With a count of zero the copy is skipped and an empty list is returned, so a Types
              // pointer is never read when there are no entries.
              if (componentTypes.Count > 0)
              {
                // The pointer array is copied out first, then each entry is read as an ANSI
                // string. For a Count of 3, three IntPtrs are copied and three names are added.
                var typesArray = new IntPtr[componentTypes.Count];
                // Marshal.Copy reads exactly Count pointers starting at Types, so Types must point
                // to at least that many entries.
                Marshal.Copy(componentTypes.Types, typesArray, 0, componentTypes.Count);
                for (var i = 0; i < componentTypes.Count; ++i)
                {
                  // Each name is copied into a managed string, so the list stays valid after the
                  // native buffer is gone.
                  var componentName = Marshal.PtrToStringAnsi(typesArray[i]);
                  types.Add(componentName);
                }
              }

              finalAsyncResult.Complete(types);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      var asyncResult = new AsyncResultBridge<ComponentTypes>(completeFunc, state);

      // The call is issued after both results exist, so the completion callback always has its
      // outer result to complete.
      Native.GetAllComponentTypes(TerminalManager.TerminalConnection.NativeTerminalConnection,
        asyncResult.CompleteFuncPtr);

      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginGetAvailableComponents.
    /// </summary>
    /// <param name="asyncResult">Used to get result of 
    /// GetAvailableComponents operation.</param>
    /// <returns>List of available components.</returns>
    public static IList<string> EndGetAvailableComponents(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndGetAvailableComponents()");

      var result = (AsyncResult<IList<string>>)asyncResult;

      return result.End();
    }

    /// <summary>
    /// This API destroys all terminal components tied to TalrotroEx.
    /// </summary>
    public static void DestroyAllComponents()
    {
      BlpApi.DebugLogInfo("BlpTerminal:DestroyAllComponents()");

      EndDestroyAllComponents(BeginDestroyAllComponents(null, null));
    }

    /// <summary>
    /// This API destroys all terminal components tied to TalrotroEx.
    /// </summary>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginDestroyAllComponents(AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginDestroyAllComponents()");

      // Completion carries no payload; the bridge only reports success or failure.
      var asyncResult = new AsyncResultBridge<int>(onComplete, state);

      Native.DestroyAllComponents(TerminalManager.TerminalConnection.NativeTerminalConnection,
        asyncResult.CompleteFuncPtr);

      return asyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginDestroyAllComponents.
    /// </summary>
    /// <param name="asyncResult">Used to get result of 
    /// DestroyAllComponents operation.</param>
    public static void EndDestroyAllComponents(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndDestroyAllComponents()");

      var result = (AsyncResultBridge<int>)asyncResult;
      result.End();
    }
    #endregion

    #region Groups

    /// <summary>
    /// This API sets (or overwrites) context for named group.
    /// </summary>
    /// <param name="name">Group name.</param>
    /// <param name="value">Context value.</param>
    public static void SetGroupContext(string name, string value)
    {
      BlpApi.DebugLogInfo("BlpTerminal:SetGroupContext()");

      EndSetGroupContext(BeginSetGroupContext(name, value, null, null));
    }

    /// <summary>
    /// This API sets (or overwrites) context for named group.
    /// </summary>
    /// <param name="name">Group name.</param>
    /// <param name="value">Context value.</param>
    /// <param name="cookie">User defined value that is passed back verbatim in 
    /// operation callback. This allows to make each request unique.</param>
    public static void SetGroupContext(string name, string value, string cookie)
    {
      BlpApi.DebugLogInfo("BlpTerminal:SetGroupContext()");

      EndSetGroupContext(BeginSetGroupContext(name, value, cookie, null, null));
    }

    /// <summary>
    /// This API sets (or overwrites) context for named group.
    /// </summary>
    /// <param name="name">Group name.</param>
    /// <param name="value">Context value.</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginSetGroupContext(string name, string value,
      AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginSetGroupContext()");

      // A null cookie is passed when the caller gives none.
      return BeginSetGroupContext(name, value, null, onComplete, state);
    }

    /// <summary>
    /// This API sets (or overwrites) context for named group.
    /// </summary>
    /// <param name="name">Group name.</param>
    /// <param name="value">Context value.</param>
    /// <param name="cookie">User defined value that is passed back verbatim in 
    /// operation callback. This allows to make each request unique.</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginSetGroupContext(string name, string value, string cookie,
      AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginSetGroupContext()");

      var asyncResult = new AsyncResultBridge<int>(onComplete, state);

      // The cookie is passed to the native side unchanged, to be handed back in the operation
      // callback.
      Native.SetGroupSecurity(TerminalManager.TerminalConnection.NativeTerminalConnection,
        name, value, cookie, asyncResult.CompleteFuncPtr);

      return asyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginSetGroupContext.
    /// </summary>
    /// <param name="asyncResult">Used to get result of BeginSetGroupContext 
    /// operation.</param>
    public static void EndSetGroupContext(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndSetGroupContext()");

      var result = (AsyncResultBridge<int>)asyncResult;
      result.End();
    }

    /// <summary>
    /// This API returns a list of defined Talrotro group names with corresponding
    /// contexts. It returns full list of groups and their security override in 
    /// a single call.
    /// </summary>
    /// <returns>List of <see cref="BlpGroup"/>.</returns>
    public static IList<BlpGroup> GetAllGroups()
    {
      BlpApi.DebugLogInfo("BlpTerminal:GetAllGroups()");

      return EndGetAllGroups(BeginGetAllGroups(null, null));
    }

    /// <summary>
    /// This API returns a list of defined Talrotro group names with corresponding
    /// contexts. It returns full list of groups and their security override in 
    /// a single call.
    /// </summary>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    /// <returns>List of <see cref="BlpGroup"/>.</returns>
    public static IAsyncResult BeginGetAllGroups(AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginGetAllGroups()");

      var finalAsyncResult = new AsyncResult<IList<BlpGroup>>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            try
            {
              // GroupList holds Count and a pointer to Count Group structures stored back to back.
              var groupList = ((AsyncResultBridge<GroupList>)result).End();

              var groups = new List<BlpGroup>();

              // The step size is the marshalled size of Group, not its managed size, because the
              // native array uses the marshalled layout.
              var size = Marshal.SizeOf(typeof(Group));
              // If the marshalled size were 16 bytes, the third group would be read at Groups +
              // 32.
              var groupPtr = groupList.Groups;
              // A Count of zero yields an empty list, and the Groups pointer is not dereferenced.
              for (var i = 0; i < groupList.Count; ++i)
              {
                // Each struct is copied into a managed BlpGroup before the pointer moves on.
                var group = Interop.Util.CreateGroup((Group)Marshal.PtrToStructure(groupPtr,
                  typeof(Group)));
                groups.Add(group);
                groupPtr += size;
              }

              finalAsyncResult.Complete(groups);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      var asyncResult = new AsyncResultBridge<GroupList>(completeFunc, state);

      Native.GetAllGroups(TerminalManager.TerminalConnection.NativeTerminalConnection,
        asyncResult.CompleteFuncPtr);

      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginGetAllGroups.
    /// </summary>
    /// <param name="asyncResult">Used to get result of GetAllGroups operation.</param>
    /// <returns>List of <see cref="BlpGroup"/>.</returns>
    public static IList<BlpGroup> EndGetAllGroups(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndGetAllGroups()");

      var result = (AsyncResult<IList<BlpGroup>>)asyncResult;

      return result.End();
    }

    /// <summary>
    /// This API returns context for specified group name.
    /// </summary>
    /// <param name="name">Group name.</param>
    /// <returns>Returned group.</returns>
    public static BlpGroup GetGroupContext(string name)
    {
      BlpApi.DebugLogInfo("BlpTerminal:GetGroupContext()");

      return EndGetGroupContext(BeginGetGroupContext(name, null, null));
    }

    /// <summary>
    /// This API returns context for specified group name.
    /// </summary>
    /// <param name="name">Group name.</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    /// <returns>Returned group.</returns>
    public static IAsyncResult BeginGetGroupContext(string name,
      AsyncCallback onComplete, object state)
    {

      BlpApi.DebugLogInfo("BlpTerminal:BeginGetGroupContext()");

      var finalAsyncResult = new AsyncResult<BlpGroup>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            try
            {
              // The single Group struct returned by the native call is converted the same way as
              // each entry of GetAllGroups.
              var group = Interop.Util.CreateGroup(((AsyncResultBridge<Group>)result).End());
              finalAsyncResult.Complete(group);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      var asyncResult = new AsyncResultBridge<Group>(completeFunc, state);

      Native.GetGroup(TerminalManager.TerminalConnection.NativeTerminalConnection,
        name, asyncResult.CompleteFuncPtr);

      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginGetGroupContext.
    /// </summary>
    /// <param name="asyncResult">Used to get result of 
    /// GetGroupContext operation.</param>
    /// <returns>Returned group.</returns>
    public static BlpGroup EndGetGroupContext(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndGetGroupContext()");

      var result = (AsyncResult<BlpGroup>)asyncResult;

      return result.End();
    }
    #endregion

    #region Worksheets
    /// <summary>
    /// This API returns a list of existing worksheets.
    /// </summary>
    /// <returns>List of <see cref="BlpWorksheet"/>.</returns>
    public static IList<BlpWorksheet> GetAllWorksheets()
    {
      BlpApi.DebugLogInfo("BlpTerminal:GetAllWorksheets()");

      return EndGetAllWorksheets(BeginGetAllWorksheets(null, null));
    }

    /// <summary>
    /// This API returns a list of existing worksheets.
    /// </summary>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    /// <returns>List of <see cref="BlpWorksheet"/>.</returns>
    public static IAsyncResult BeginGetAllWorksheets(
      AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginGetAllWorksheets()");

      var finalAsyncResult = new AsyncResult<IList<BlpWorksheet>>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            try
            {
              var worksheetList = ((AsyncResultBridge<WorksheetList>)result).End();
              
              var worksheets = new List<BlpWorksheet>();

              // Worksheets are walked like groups: Count contiguous structures, each the
              // marshalled size of Worksheet.
              var size = Marshal.SizeOf(typeof(Worksheet));
              // If Worksheet marshalled to 24 bytes, entry i would be read at Worksheets + 24 × i.
              var worksheetPtr = worksheetList.Worksheets;
              // A Count of zero leaves the list empty and never reads the pointer.
              for (var i = 0; i < worksheetList.Count; ++i)
              {
                var worksheet = Interop.Util.CreateWorksheet((Worksheet)Marshal.PtrToStructure(worksheetPtr,
                  typeof(Worksheet)));
                worksheets.Add(worksheet);
                worksheetPtr += size;
              }

              finalAsyncResult.Complete(worksheets);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      var asyncResult = new AsyncResultBridge<WorksheetList>(completeFunc, state);

      Native.GetAllWorksheets(TerminalManager.TerminalConnection.NativeTerminalConnection,
        asyncResult.CompleteFuncPtr);

      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginGetAllWorksheets.
    /// </summary>
    /// <param name="asyncResult">Used to get result of GetAllWorksheets operation.</param>
    public static IList<BlpWorksheet> EndGetAllWorksheets(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndGetAllWorksheets()");

      var result = (AsyncResult<IList<BlpWorksheet>>)asyncResult;

      return result.End();
    }

    /// <summary>
    /// This API returns a specified worksheet.
    /// </summary>
    /// <param name="id">Worksheet identifier.</param>
    /// <returns><see cref="BlpWorksheet"/> object returned from API</returns>
    public static BlpWorksheet GetWorksheet(string id)
    {
      BlpApi.DebugLogInfo("BlpTerminal:GetWorksheet()");

      return EndGetWorksheet(BeginGetWorksheet(id, null, null));
    }

    /// <summary>
    /// This API returns a specified worksheet.
    /// </summary>
    /// <param name="id">Worksheet identifier.</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginGetWorksheet(string id,
      AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginGetWorksheet()");

      var finalAsyncResult = new AsyncResult<BlpWorksheet>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            try
            {
              var worksheet = Interop.Util.CreateWorksheet(((AsyncResultBridge<Worksheet>)result).End());
              finalAsyncResult.Complete(worksheet);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      var asyncResult = new AsyncResultBridge<Worksheet>(completeFunc, state);

      // The id is passed as given, with no check on the managed side.
      Native.GetWorksheet(TerminalManager.TerminalConnection.NativeTerminalConnection,
        id, asyncResult.CompleteFuncPtr);

      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginGetWorksheet.
    /// </summary>
    /// <param name="asyncResult">Used to get result of GetWorksheet operation.</param>
    public static BlpWorksheet EndGetWorksheet(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndGetWorksheet()");

      var result = (AsyncResult<BlpWorksheet>)asyncResult;
      
      return result.End();
    }

    /// <summary>
    /// This API creates new worsheet and containing specified components.
    /// If securities is null or an empty collection, then this worksheet will be empty.
    /// </summary>
    /// <param name="name">Worksheet name</param>
    /// <param name="securities">List of securities this worksheet should contain</param>
    /// <returns>Worksheet object returned from API.</returns>
    public static BlpWorksheet CreateWorksheet(string name, IList<string> securities)
    {
      BlpApi.DebugLogInfo("BlpTerminal:CreateWorksheet()");

      return EndCreateWorksheet(BeginCreateWorksheet(name, securities, null, null));
    }

    /// <summary>
    /// This API creates new worsheet and containing specified components.
    /// If securities is null or an empty collection, then this worksheet will be empty.
    /// </summary>
    /// <param name="name">Worksheet name</param>
    /// <param name="securities">List of securities this worksheet should contain</param>
    /// <param name="onComplete">Callback to indicate operation completion.</param>
    /// <param name="state">A user-defined object that qualifies or contains 
    /// information about an asynchronous operation.</param>
    public static IAsyncResult BeginCreateWorksheet(string name, IList<string> securities,
      AsyncCallback onComplete, object state)
    {
      BlpApi.DebugLogInfo("BlpTerminal:BeginCreateWorksheet()");

      var finalAsyncResult = new AsyncResult<BlpWorksheet>(onComplete, state);

      AsyncCallback completeFunc =
        result =>
          {
            try
            {
              var worksheetNew = Interop.Util.CreateWorksheet(((AsyncResultBridge<Worksheet>)result).End());
              finalAsyncResult.Complete(worksheetNew);
            }
            catch (Exception e)
            {
              finalAsyncResult.Fail(e);
            }
          };

      var asyncResult = new AsyncResultBridge<Worksheet>(completeFunc, state);

      // A null securities list becomes an empty array, which the documentation describes as an
      // empty worksheet.
      var secs = securities != null ? securities.ToArray() : null;
      if (secs == null) secs = new string[0];

      // The length is passed separately because the native side receives a bare array.
      var nSecs = secs.Length;
      Native.CreateWorksheet(TerminalManager.TerminalConnection.NativeTerminalConnection,
        name, secs, nSecs, asyncResult.CompleteFuncPtr);

      return finalAsyncResult;
    }

    /// <summary>
    /// Ends an asynchronous operation started by BeginCreateWorksheet.
    /// </summary>
    /// <param name="asyncResult">Used to get result of CreateWorksheet operation.</param>
    public static BlpWorksheet EndCreateWorksheet(IAsyncResult asyncResult)
    {
      BlpApi.DebugLogInfo("BlpTerminal:EndCreateWorksheet()");

      var result = (AsyncResult<BlpWorksheet>)asyncResult;
      
      return result.End();
    }
    #endregion
    #endregion

    #region events

    #region group events
    /// <summary>
    /// This lock guards _groupEvent and orders subscribe and unsubscribe against each other.
    /// </summary>
    internal static readonly object GroupEventLock = new object();
    /// <summary>
    /// The native handler is held in a static field, so the delegate handed to native code stays
    /// reachable as long as the class is loaded.
    /// </summary>
    internal static GroupEventHandler _groupEventHandler = eventArgs =>
    {
      var blpGroups = new List<BlpGroup>();
      // eventArgs.Group points to a single native Group struct, which is copied before it is
      // wrapped.
      var group = (Group)Marshal.PtrToStructure(eventArgs.Group, typeof(Group));
      blpGroups.Add(Interop.Util.CreateGroup(group));

      // Each native notification is raised as a one-element list, with a null sender and the
      // cookie passed through.
      RaiseGroupEvent(null, new BlpGroupContextChangedEventArgs(blpGroups, eventArgs.Cookie, true));
    };
    /// <summary>
    /// Listeners receive three argument kinds on this event: context changes, subscribe success and
    /// errors. Handlers should check the runtime type.
    /// </summary>
    internal static EventHandler<BlpGroupEventArgs> _groupEvent;

    /// <summary>
    /// Event raised when the list of groups or any group's context has changed.
    /// </summary>
    public static event EventHandler<BlpGroupEventArgs> GroupEvent
    {
        add
        {
            lock (GroupEventLock)
            {
                // The listener count is taken before adding, so only a 0 to 1 transition starts a
                // native subscription.
                var oldListeners = _groupEvent != null
                    ? _groupEvent.GetInvocationList().Length
                    : 0;

                // Later listeners share the subscription already made, so the native subscribe is
                // requested only once per active period. Adding null starts nothing.
                if (oldListeners == 0 && value != null)
                {
                    // The subscribe request is issued while the lock is held, so a concurrent
                    // remove cannot unsubscribe before it is sent.
                    BeginSubscribeGroupEvents(
                        asyncResult =>
                        {
                            try
                            {
                                EndSubscribeGroupEvents(asyncResult);
                                // Success is reported through the same event, so every current
                                // listener gets a BlpGroupSuccessEventArgs.
                                RaiseGroupEvent(null, new BlpGroupSuccessEventArgs());
                            }
                            catch (Exception e)
                            {
                                // A failed subscribe is delivered to listeners as an event and is
                                // never thrown to the code that added the handler.
                                RaiseGroupEvent(null, new BlpGroupErrorEventArgs("Subscribe to component group events failed.", e));
                            }
                        }, null);
                }

                // Added after the request, still under the lock the success event waits on. An add
                // before BlpApi.Register throws there and leaves the list as it was.
                _groupEvent += value;
            }
        }
        remove
        {
            lock (GroupEventLock)
            {
                var oldListeners = _groupEvent != null
                    ? _groupEvent.GetInvocationList().Length
                    : 0;

                // Removing a handler that was never added leaves the list unchanged.
                _groupEvent -= value;

                // A remove while there are no listeners issues no native call.
                if (oldListeners > 0)
                {
                    // Unsubscribe is requested only when the last listener has gone.
                    if (_groupEvent == null || _groupEvent.GetInvocationList().Length < 1)
                    {
                        BeginUnsubscribeGroupEvents(
                            asyncResult =>
                            {
                                try
                                {
                                    // Success of the unsubscribe is not announced, and by now
                                    // there may be no listeners left to hear it.
                                    EndUnsubscribeGroupEvents(asyncResult);
                                }
                                catch (Exception e)
                                {
                                    // Failure is raised to whichever listeners exist at that
                                    // moment, which may be none.
                                    RaiseGroupEvent(null, new BlpGroupErrorEventArgs("Unsubscribe to component group events failed.", e));
                                }
                            }, null);
                    }
                }
            }
        }
    }

    internal static IAsyncResult BeginSubscribeGroupEvents(AsyncCallback onComplete, object state)
    {
        BlpApi.DebugLogInfo("BlpTerminal:BeginSubscribeGroupEvents()");

        var asyncResult = new AsyncResultBridge<int>(onComplete, state);

        // The static _groupEventHandler is passed to native code, so every subscription uses the
        // same delegate instance.
        Native.SubscribeGroupEvents(TerminalManager.TerminalConnection.NativeTerminalConnection,
            _groupEventHandler, asyncResult.CompleteFuncPtr);
        return asyncResult;
    }

    internal static void EndSubscribeGroupEvents(IAsyncResult asyncResult)
    {
        BlpApi.DebugLogInfo("BlpTerminal:EndSubscribeGroupEvents()");

        var result = (AsyncResultBridge<int>)asyncResult;
        result.End();
    }

    internal static IAsyncResult BeginUnsubscribeGroupEvents(AsyncCallback onComplete, object state)
    {
        BlpApi.DebugLogInfo("BlpTerminal:BeginUnsubscribeGroupEvents()");

        var asyncResult = new AsyncResultBridge<int>(onComplete, state);

        Native.UnsubscribeGroupEvents(TerminalManager.TerminalConnection.NativeTerminalConnection,
          asyncResult.CompleteFuncPtr);
        return asyncResult;
    }

    internal static void EndUnsubscribeGroupEvents(IAsyncResult asyncResult)
    {
        BlpApi.DebugLogInfo("BlpTerminal:EndUnsubscribeGroupEvents()");

        var result = (AsyncResultBridge<int>)asyncResult;
        result.End();
    }

    internal static void RaiseGroupEvent(object sender, BlpGroupEventArgs args)
    {
        EventHandler<BlpGroupEventArgs> handler;
        // The delegate is copied under the lock and invoked outside it, so handlers may add or
        // remove listeners without blocking on GroupEventLock.
        lock (GroupEventLock)
        {
            handler = _groupEvent;
        }

        // With no listeners the event is dropped silently.
        if (handler != null)
        {
            handler(sender, args);
        }
    }
    #endregion
    #endregion
  }
}
