// Stand-in for the terminal program's native library (a host program that cannot be had). It keeps
// connections, components, groups and worksheets in memory and "runs" functions by writing them to
// a log: the file named by TALROTRO_TERMINAL_LOG, else <temp>/Talrotro/TerminalStandIn.log. Every
// call completes its callback on a pool thread, as the native library does; the terminal never
// disconnects, so onDisconnect is not called. See README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace Talrotrolp.TerminalApiEx.Interop
{
    public static class Native
    {
        public const string LogVariable = "TALROTRO_TERMINAL_LOG";

        public static string LogPath =>
            Environment.GetEnvironmentVariable(LogVariable) ??
            Path.Combine(Path.GetTempPath(), "Talrotro", "TerminalStandIn.log");

        private class TerminalComponent
        {
            public string Name;
            public int Acid;
            public Dictionary<string, XElement> Properties = new Dictionary<string, XElement>();
        }

        private static readonly object _lock = new object();
        private static readonly string[] _componentTypes = { "BCHART" };
        private static readonly HashSet<IntPtr> _connections = new HashSet<IntPtr>();
        private static readonly Dictionary<IntPtr, GroupEventHandler> _groupSubscribers = new Dictionary<IntPtr, GroupEventHandler>();
        private static readonly Dictionary<string, TerminalComponent> _components = new Dictionary<string, TerminalComponent>();
        private static readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();
        private static readonly Dictionary<string, Worksheet> _worksheets = new Dictionary<string, Worksheet>();
        private static readonly Dictionary<string, List<string>> _worksheetSecurities = new Dictionary<string, List<string>>();
        private static string _activeWorksheetId;
        private static int _lastId;

        public static void CreateTerminalConnection(string machineName, string applicationId, Action onDisconnect, CompleteFunc complete)
        {
            Answer(complete, memory =>
            {
                var handle = new IntPtr(++_lastId);
                _connections.Add(handle);
                Trace.WriteLine(string.Format("Terminal stand-in: connection {0} for {1} on {2}.", handle, applicationId, machineName ?? "this machine"));
                return new Connection { Ptr = handle };
            });
        }

        public static void DisposeTerminalConnection(IntPtr connection)
        {
            lock (_lock)
            {
                _connections.Remove(connection);
                _groupSubscribers.Remove(connection);
            }
        }

        /// <summary>
        /// The machine name is ignored and the answer is always State 1, running; the states -1, 0
        /// and 2 that the TerminalState struct documents never come back from this stub.
        /// </summary>
        public static void GetTerminalState(string machineName, CompleteFunc complete)
        {
            Answer(complete, memory => new TerminalState { State = 1 });
        }

        /// <summary>
        /// The machine name is ignored and the answer is always State 1, logged in; the states -1
        /// and 0 that the UserState struct documents never come back from this stub.
        /// </summary>
        public static void GetUserState(string machineName, CompleteFunc complete)
        {
            Answer(complete, memory => new UserState { State = 1 });
        }

        public static void RunFunction(IntPtr connection, string mnemonic, short panel, string tails,
            string[] securities, int securityCount, string directives, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                if (string.IsNullOrWhiteSpace(mnemonic))
                    throw new ArgumentException("No function mnemonic given.");

                string path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.AppendAllText(path, string.Format(
                    "{0:o} RunFunction mnemonic={1} panel={2} tails={3} securities=[{4}] properties={5}{6}",
                    DateTime.Now, mnemonic, panel, tails, string.Join(", ", securities.Take(securityCount)),
                    directives, Environment.NewLine));
                return null;
            });
        }

        /// <summary>
        /// This stub opens no window: the returned Component always has Hwnd zero, and only the
        /// names in _componentTypes (one entry) are accepted.
        /// </summary>
        public static void CreateComponent(IntPtr connection, string name, string directives, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                if (!_componentTypes.Contains(name))
                    throw new ArgumentException(string.Format("Unknown component '{0}'.", name));

                var component = new TerminalComponent { Name = name, Acid = ++_lastId };
                SetProperties(component, directives);
                string cookie = Guid.NewGuid().ToString();
                _components.Add(cookie, component);
                return new Component { Name = name, Cookie = cookie, Acid = component.Acid, Hwnd = IntPtr.Zero };
            });
        }

        public static void GetAllComponentTypes(IntPtr connection, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
                new ComponentTypes { Count = _componentTypes.Length, Types = memory.Strings(_componentTypes) });
        }

        public static void DestroyAllComponents(IntPtr connection, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                _components.Clear();
                return null;
            });
        }

        public static void DestroyComponent(IntPtr connection, string cookie, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                FindComponent(cookie);
                _components.Remove(cookie);
                return null;
            });
        }

        public static void GetComponentProperties(IntPtr connection, string cookie, string[] names, int nameCount, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                var properties = FindComponent(cookie).Properties;
                var wanted = nameCount > 0 ? names.Take(nameCount) : properties.Keys;
                var list = new XElement("Properties", wanted.Where(properties.ContainsKey).Select(n => properties[n]));
                return new PropertyList { Properties = list.ToString(SaveOptions.DisableFormatting) };
            });
        }

        public static void SetComponentProperties(IntPtr connection, string cookie, string properties, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                SetProperties(FindComponent(cookie), properties);
                return null;
            });
        }

        /// <summary>
        /// This stub only checks that some component holds this acid. The parent and flags
        /// arguments are ignored and nothing changes, so later calls see no difference after a
        /// reparent.
        /// </summary>
        public static void ReparentComponent(IntPtr connection, int acid, IntPtr parent, int flags, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                if (!_components.Values.Any(c => c.Acid == acid))
                    throw new ArgumentException(string.Format("Unknown component {0}.", acid));
                return null;
            });
        }

        public static void SetGroupSecurity(IntPtr connection, string name, string security, string cookie, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                if (string.IsNullOrEmpty(name))
                    throw new ArgumentException("No group name given.");

                var group = new Group { Name = name, Type = "Security", Security = security };
                _groups[name] = group;
                var handlers = _groupSubscribers.Values.ToList();
                // The group event goes only to handlers subscribed when the group was set, on a
                // separate pool thread. It can therefore reach them before or after the completion
                // callback of this call.
                ThreadPool.QueueUserWorkItem(o => RaiseGroupEvent(handlers, group, cookie));
                return null;
            });
        }

        public static void GetAllGroups(IntPtr connection, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
                new GroupList { Count = _groups.Count, Groups = memory.Structs(_groups.Values.ToList()) });
        }

        public static void GetGroup(IntPtr connection, string name, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                Group group;
                if (name == null || !_groups.TryGetValue(name, out group))
                    throw new ArgumentException(string.Format("Unknown group '{0}'.", name));
                return group;
            });
        }

        public static void SubscribeGroupEvents(IntPtr connection, GroupEventHandler handler, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                _groupSubscribers[connection] = handler;
                return null;
            });
        }

        public static void UnsubscribeGroupEvents(IntPtr connection, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                _groupSubscribers.Remove(connection);
                return null;
            });
        }

        public static void GetAllWorksheets(IntPtr connection, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
                new WorksheetList
                {
                    Count = _worksheets.Count,
                    Worksheets = memory.Structs(_worksheets.Keys.Select(id => ToWorksheet(id, memory)).ToList())
                });
        }

        public static void GetWorksheet(IntPtr connection, string id, CompleteFunc complete)
        {
            Answer(connection, complete, memory => ToWorksheet(id, memory));
        }

        public static void CreateWorksheet(IntPtr connection, string name, string[] securities, int securityCount, CompleteFunc complete)
        {
            Answer(connection, complete, memory =>
            {
                string id = (++_lastId).ToString();
                _worksheets.Add(id, new Worksheet { Id = id, Name = name });
                _worksheetSecurities.Add(id, securities.Take(securityCount).ToList());
                _activeWorksheetId = id;
                return ToWorksheet(id, memory);
            });
        }

        public static void AddWorksheetSecurities(IntPtr connection, string id, string[] securities, int securityCount, CompleteFunc complete)
        {
            EditWorksheet(connection, id, complete, list => list.AddRange(securities.Take(securityCount)));
        }

        public static void SetWorksheetSecurities(IntPtr connection, string id, string[] securities, int securityCount, CompleteFunc complete)
        {
            EditWorksheet(connection, id, complete, list =>
            {
                list.Clear();
                list.AddRange(securities.Take(securityCount));
            });
        }

        public static void RemoveWorksheetSecurities(IntPtr connection, string id, string[] securities, int securityCount, CompleteFunc complete)
        {
            EditWorksheet(connection, id, complete, list => list.RemoveAll(s => securities.Take(securityCount).Contains(s)));
        }

        private static void EditWorksheet(IntPtr connection, string id, CompleteFunc complete, Action<List<string>> edit)
        {
            Answer(connection, complete, memory =>
            {
                FindWorksheet(id);
                edit(_worksheetSecurities[id]);
                return null;
            });
        }

        private static Worksheet ToWorksheet(string id, Memory memory)
        {
            var worksheet = FindWorksheet(id);
            var securities = _worksheetSecurities[id];
            worksheet.IsActive = id == _activeWorksheetId;
            worksheet.SecurityCount = securities.Count;
            worksheet.Securities = memory.Strings(securities);
            return worksheet;
        }

        private static Worksheet FindWorksheet(string id)
        {
            Worksheet worksheet;
            if (id == null || !_worksheets.TryGetValue(id, out worksheet))
                throw new ArgumentException(string.Format("Unknown worksheet '{0}'.", id));
            return worksheet;
        }

        private static TerminalComponent FindComponent(string cookie)
        {
            TerminalComponent component;
            if (cookie == null || !_components.TryGetValue(cookie, out component))
                throw new ArgumentException(string.Format("Unknown component '{0}'.", cookie));
            return component;
        }

        private static void SetProperties(TerminalComponent component, string properties)
        {
            foreach (var property in XElement.Parse(properties).Elements("Property"))
                component.Properties[(string)property.Attribute("Name")] = property;
        }

        private static void RaiseGroupEvent(List<GroupEventHandler> handlers, Group group, string cookie)
        {
            var memory = new Memory();
            try
            {
                var eventArgs = new GroupEventData { Group = memory.Structs(new[] { group }), Cookie = cookie };
                foreach (var handler in handlers)
                    handler(eventArgs);
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("Terminal stand-in: group event handler failed: {0}", e));
            }
            finally
            {
                memory.Free();
            }
        }

        private static void Answer(IntPtr connection, CompleteFunc complete, Func<Memory, object> work)
        {
            Answer(complete, memory =>
            {
                if (!_connections.Contains(connection))
                    throw new InvalidOperationException("Not connected to the terminal.");
                return work(memory);
            });
        }

        // The work runs under the lock on a pool thread. Its result struct is copied to unmanaged
        // memory that lives until the callback returns; an exception completes with 1 and its text.
        private static void Answer(CompleteFunc complete, Func<Memory, object> work)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                var memory = new Memory();
                try
                {
                    object result;
                    int returnCode = 0;
                    try
                    {
                        lock (_lock)
                        {
                            result = work(memory);
                        }
                    }
                    catch (Exception e)
                    {
                        returnCode = 1;
                        result = e.Message;
                    }

                    IntPtr resultPtr = IntPtr.Zero;
                    if (result is string error)
                        resultPtr = memory.String(error);
                    else if (result != null)
                        resultPtr = memory.Structs(new[] { result });
                    complete(returnCode, resultPtr);
                }
                finally
                {
                    memory.Free();
                }
            });
        }

        private class Memory
        {
            private readonly List<IntPtr> _blocks = new List<IntPtr>();
            private readonly List<KeyValuePair<IntPtr, Type>> _structs = new List<KeyValuePair<IntPtr, Type>>();

            public IntPtr String(string value)
            {
                var block = Marshal.StringToHGlobalAnsi(value);
                _blocks.Add(block);
                return block;
            }

            public IntPtr Strings(IList<string> values)
            {
                var pointers = values.Select(String).ToArray();
                var block = Allocate(IntPtr.Size * pointers.Length);
                Marshal.Copy(pointers, 0, block, pointers.Length);
                return block;
            }

            public IntPtr Structs<T>(IList<T> values)
            {
                var type = values.Count > 0 ? values[0].GetType() : typeof(T);
                int size = Marshal.SizeOf(type);
                var block = Allocate(size * values.Count);
                for (int i = 0; i < values.Count; ++i)
                {
                    Marshal.StructureToPtr(values[i], block + i * size, false);
                    _structs.Add(new KeyValuePair<IntPtr, Type>(block + i * size, type));
                }
                return block;
            }

            public void Free()
            {
                foreach (var item in _structs)
                    Marshal.DestroyStructure(item.Key, item.Value);
                foreach (var block in _blocks)
                    Marshal.FreeHGlobal(block);
            }

            private IntPtr Allocate(int size)
            {
                var block = Marshal.AllocHGlobal(Math.Max(size, 1));
                _blocks.Add(block);
                return block;
            }
        }
    }
}
