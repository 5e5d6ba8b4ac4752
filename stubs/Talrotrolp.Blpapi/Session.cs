// Part of the replacement for the vendor's market-data client library (see README.md beside this
// file): the session, its options, services, requests and subscriptions. There is no server: the
// session answers from the data folder named by TALROTRO_DATA_DIR (DataService.cs). Events reach
// the handler one at a time, in order, on a pool thread. Start and OpenService return once the
// handler has taken the event they post (at once when called from the handler itself).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talrotrolp.Blpapi
{
    public class SessionOptions
    {
        public enum ClientModeType
        {
            DAPI
        }

        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        /// <summary>
        /// ClientMode, AutoRestartOnDisconnection and ConnectTimeout are stored but never read by
        /// this stub's Session. The library's session uses them when it connects.
        /// </summary>
        public ClientModeType ClientMode { get; set; }
        public bool AutoRestartOnDisconnection { get; set; }
        public int ConnectTimeout { get; set; }
    }

    public class Service
    {
        internal Service(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }

        public Request CreateRequest(string operationName)
        {
            return new Request(this, operationName);
        }
    }

    public class Request
    {
        internal Request(Service service, string operation)
        {
            Service = service;
            Operation = operation;
        }

        internal Service Service { get; private set; }
        internal string Operation { get; private set; }
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public void Set(Name name, string value)
        {
            Values[name.ToString()] = value;
        }

        public void Set(Name name, int value)
        {
            Values[name.ToString()] = value;
        }

        /// <summary>
        /// Adds a value to an array element, such as securities or fields.
        /// </summary>
        public void Append(Name name, string value)
        {
            object values;
            if (!Values.TryGetValue(name.ToString(), out values))
            {
                Values[name.ToString()] = values = new List<string>();
            }
            ((List<string>)values).Add(value);
        }
    }

    public class Subscription
    {
        public Subscription(string security, IList<string> fields, CorrelationID correlationId)
        {
            Security = security;
            Fields = fields;
            CorrelationID = correlationId;
        }

        internal string Security { get; private set; }
        internal IList<string> Fields { get; private set; }
        internal CorrelationID CorrelationID { get; private set; }
    }

    /// <summary>
    /// Nothing registers a logging callback with the replacement, so there is nothing to remove.
    /// </summary>
    public static class Logging
    {
        public static void DeregisterCallback()
        {
        }
    }

    public class Session
    {
        [ThreadStatic]
        private static Session _dispatching;

        /// <summary>
        /// How often subscriptions look for newer values in the data folder.
        /// </summary>
        private const int PollMilliseconds = 1000;

        private readonly SessionOptions _options;
        private readonly Action<Event, Session> _handler;
        private readonly Dictionary<string, Service> _services = new Dictionary<string, Service>();
        private readonly object _lock = new object();
        private Task _tail = Task.CompletedTask;
        private DataService _data;
        private bool _stopped;
        private readonly Dictionary<Subscription, string> _subscriptions = new Dictionary<Subscription, string>();
        private readonly object _pollLock = new object();
        private Timer _poll;

        public Session(SessionOptions options, Action<Event, Session> handler)
        {
            _options = options;
            _handler = handler;
        }

        public bool Start()
        {
            string folder = DataService.Folder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                var reason = new Element("reason")
                    .Add(new Element("category", "IO_ERROR"))
                    .Add(new Element("description", "No data folder: set " + DataService.FolderVariable + " to an existing folder"));
                Post(new Message("SessionStartupFailure", null, reason), true);
                return false;
            }
            _data = new DataService(folder);
            Trace.WriteLine(string.Format("Session started on data folder {0} ({1}:{2})", folder, _options.ServerHost, _options.ServerPort), "INFO");
            Post(new Message("SessionStarted", null), true);
            return true;
        }

        /// <summary>
        /// Stop only sets the flag, drops the data service and disposes the poll timer. No
        /// SessionTerminated event is posted, unlike the library's session. Events still queued are
        /// skipped by Deliver when their turn comes.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            _data = null;
            _poll?.Dispose();
        }

        public bool OpenService(string serviceName)
        {
            if (_data == null || !DataService.Services.Contains(serviceName))
            {
                return false;
            }
            lock (_lock)
            {
                if (_services.ContainsKey(serviceName))
                {
                    return true;
                }
                _services[serviceName] = new Service(serviceName);
            }
            Post(new Message("ServiceOpened", null, new Element("serviceName", serviceName)), true);
            return true;
        }

        public Service GetService(string serviceName)
        {
            lock (_lock)
            {
                return _services[serviceName];
            }
        }

        public void SendRequest(Request request, CorrelationID correlationId)
        {
            if (_data == null)
            {
                throw new InvalidOperationException("The session is not started");
            }
            Post(_data.Answer(request, correlationId), false);
        }

        /// <summary>
        /// Each subscription gets the newest values the folder holds for its fields at once, and
        /// again whenever they change; an unknown security gets SubscriptionFailure.
        /// </summary>
        public void Subscribe(IList<Subscription> subscriptions)
        {
            if (_data == null)
            {
                throw new InvalidOperationException("The session is not started");
            }
            lock (_lock)
            {
                foreach (var subscription in subscriptions)
                {
                    _subscriptions[subscription] = null;
                }
                if (_poll == null)
                {
                    _poll = new Timer(_ => Poll(), null, PollMilliseconds, PollMilliseconds);
                }
            }
            Poll();
        }

        public void Unsubscribe(IList<Subscription> subscriptions)
        {
            lock (_lock)
            {
                foreach (var subscription in subscriptions)
                {
                    _subscriptions.Remove(subscription);
                }
            }
        }

        private void Poll()
        {
            lock (_pollLock)
            {
                List<KeyValuePair<Subscription, string>> current;
                lock (_lock)
                {
                    current = new List<KeyValuePair<Subscription, string>>(_subscriptions);
                }
                var data = _data;
                if (data == null)
                {
                    return;
                }
                foreach (var subscription in current)
                {
                    string state;
                    var message = data.MarketData(subscription.Key, out state);
                    if (state == subscription.Value)
                    {
                        continue;
                    }
                    lock (_lock)
                    {
                        if (!_subscriptions.ContainsKey(subscription.Key))
                        {
                            continue;
                        }
                        _subscriptions[subscription.Key] = state;
                    }
                    Post(message, false);
                }
            }
        }

        private void Post(Message message, bool wait)
        {
            Task delivery;
            lock (_lock)
            {
                delivery = _tail = _tail.ContinueWith(_ => Deliver(message), TaskScheduler.Default);
            }
            if (wait && _dispatching != this)
            {
                delivery.Wait();
            }
        }

        private void Deliver(Message message)
        {
            if (_stopped)
            {
                return;
            }
            _dispatching = this;
            try
            {
                _handler(new Event(message), this);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Event handler failed on {0}: {1}", message.MessageType, ex.Message), "ERROR");
            }
            finally
            {
                _dispatching = null;
            }
        }
    }
}
