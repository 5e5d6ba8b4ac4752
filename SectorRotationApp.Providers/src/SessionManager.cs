/*
 * Wraps one API session: it starts the session with up to five attempts, opens a fixed list of
 * services, and tracks each service's open state in both a lookup dictionary and a bindable
 * collection that share the same status objects. Messages from the session arrive in one callback,
 * which updates session or service state or passes the message to handlers subscribed by message
 * type name. Status changes made before ApplyPendingUpdates is called are queued and replayed in
 * order when it runs. Once the session is active and every tracked service is open, IsReady turns
 * true, raising AllServicesReady and running the waiting ready callbacks once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Talrotrolp.Blpapi;
using SectorRotationApp.Shared.Models;
using System.Collections.ObjectModel;

namespace SectorRotationApp.Providers
{
    /// <summary>
    /// Manages Talrotro API session lifecycle and service states
    /// </summary>
    public class SessionManager : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced on each start attempt and on restart; GetSession returns whatever instance is
        /// current, which is null after Dispose or while a restart is between stopping and
        /// starting.
        /// </summary>
        private Session _session;
        private const string Host = "localhost";
        private const int Port = 8194;
        /// <summary>
        /// Guards RestartSession against a second concurrent run; it is read and written only under
        /// _initLock.
        /// </summary>
        private bool _isRestarting = false;
        /// <summary>
        /// False until ApplyPendingUpdates runs; while it is false, EnqueueUpdate queues status
        /// changes instead of applying them.
        /// </summary>
        private bool _isInitialized;
        private bool _isSessionActive;
        private string _statusMessage;
        /// <summary>
        /// Backing field for IsReady; restart and termination handling write it directly, which
        /// clears readiness without raising PropertyChanged.
        /// </summary>
        private bool _isReady;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<Shared.Models.ErrorEventArgs> ErrorOccurred;
        public event EventHandler<ServiceStatusEventArgs> ServiceStatusChanged;
        public event EventHandler SessionStatusChanged;
        public event EventHandler SessionStarted;
        public event EventHandler AllServicesReady;
        /// <summary>
        /// Element name used to read which service a ServiceOpened message refers to.
        /// </summary>
        public static readonly Name ServiceName = new Name("serviceName");

        /// <summary>
        /// Keyed by service name and sharing each ServiceStatus instance with ServiceStatuses, so
        /// setting IsOpen through one is seen through the other.
        /// </summary>
        private Dictionary<string, ServiceStatus> _serviceStatuses = new Dictionary<string, ServiceStatus>();
        /// <summary>
        /// Handlers per message type name, filled by SubscribeToEvent and run in registration order
        /// by the default branch of ProcessEventCallBack; a handler added twice runs twice.
        /// </summary>
        private Dictionary<string, List<Action<Message>>> _eventHandlers = new Dictionary<string, List<Action<Message>>>();
        /// <summary>
        /// Callbacks waiting for the first ready transition; the list is emptied after they run.
        /// </summary>
        private List<Action> _readyCallbacks = new List<Action>();
        /// <summary>
        /// Serializes session start attempts between Initialize and RestartSession and protects
        /// _isRestarting.
        /// </summary>
        private readonly object _initLock = new object();


        public ObservableCollection<ServiceStatus> ServiceStatuses { get; private set; }
        public bool IsSessionActive
        {
            get => _isSessionActive;
            private set
            {
                // Nothing is raised when the value is unchanged, so repeated updates with the same
                // flag do not fire SessionStatusChanged again.
                if (_isSessionActive != value)
                {
                    _isSessionActive = value;
                    OnPropertyChanged(nameof(IsSessionActive));
                    SessionStatusChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        public bool IsReady
        {
            get => _isReady;
            private set
            {
                if (_isReady != value)
                {
                    _isReady = value;
                    OnPropertyChanged(nameof(IsReady));
                    // AllServicesReady fires only on the false-to-true transition, not when
                    // readiness is cleared.
                    if (_isReady)
                    {
                        OnAllServicesReady();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the manager and the service statuses for the required services
        /// </summary>
        public SessionManager()
        {
            // Initialize direct collection
            ServiceStatuses = new ObservableCollection<ServiceStatus>();

            // ApplyPendingUpdates cannot have run yet, so this update is queued rather than
            // applied.
            UpdateSessionStatus(false, "Session initializing...");

            // Create UI-bindable service statuses
            foreach (var serviceName in _requiredServices)
            {
                var status = new ServiceStatus
                {
                    ServiceName = serviceName,
                    IsOpen = false
                };
                _serviceStatuses[serviceName] = status;
                ServiceStatuses.Add(status);
            }
        }

        /// <summary>
        /// Gets dict of service statuses
        /// </summary>
        public Dictionary<string, ServiceStatus> GetServiceStatuses()
        {
            // A new dictionary stops callers from adding or removing entries, but its
            // ServiceStatus values are the same objects the manager keeps updating.
            return new Dictionary<string, ServiceStatus>(_serviceStatuses);
        }

        #region Constant Events

        /// <summary>
        /// Names compared against MessageType.ToString() in ProcessEventCallBack; only four of them
        /// have their own case, and all other types go to the subscriber lookup.
        /// </summary>
        private static class BBCommMessageType
        {
            public const string SessionStarted = "SessionStarted";
            public const string SessionStartupFailure = "SessionStartupFailure";
            public const string SessionTerminated = "SessionTerminated";
            public const string SessionConnectionUp = "SessionConnectionUp";
            public const string ServiceOpened = "ServiceOpened"; 
            public const string ReferenceDataResponse = "ReferenceDataResponse";
            public const string IntraDayBarResponse = "IntradayBarResponse";
            public const string HistoricalDataResponse = "HistoricalDataResponse";
            public const string PortfolioDataResponse = "PortfolioDataResponse";
            public const string MarketDataEvents = "MarketDataEvents";
        }

        #endregion Constant Events

        #region Status Management

        private void UpdateSessionStatus(bool isActive, string message)
        {
            EnqueueUpdate(() =>
            {
                IsSessionActive = isActive;
                StatusMessage = message;
            });
        }

        private void UpdateServiceStatus(string serviceName, bool isOpen)
        {
            EnqueueUpdate(() =>
            {
                // Names that are not tracked are ignored, so opening an extra service changes no
                // status unless AddRequiredService added it first.
                if (_serviceStatuses.TryGetValue(serviceName, out var status))
                {
                    status.IsOpen = isOpen;
                    status.StatusMessage = isOpen ? "Service ready" : "Service initializing...";
                    OnServiceStatusChanged(serviceName);

                    // Check readiness immediately
                    if (_serviceStatuses.Values.All(s => s.IsOpen))
                    {
                        StatusMessage = "All services ready";
                        CheckAllServicesReady();
                    }
                }
            });
        }

        #endregion Status Management

        #region Lifecycle Management
        private void EnqueueUpdate(Action update)
        {
            // Exceptions thrown by the update, or by event subscribers it triggers, become
            // ErrorOccurred instead of reaching the caller.
            if (_isInitialized)
            {
                try
                {
                    update();
                }
                catch (Exception ex)
                {
                    OnErrorOccurred("Error updating session status", ex);
                }
            }
            else
            {
                _pendingUpdates.Enqueue(update);
            }
        }

        /// <summary>
        /// Method for ready state updates
        /// </summary>
        public void ApplyPendingUpdates()
        {
            // The flag is set first, so updates enqueued while the queue drains apply immediately
            // instead of being queued again. Unlike EnqueueUpdate, an update that throws here
            // propagates and leaves the remaining queued updates in place.
            _isInitialized = true;
            while (_pendingUpdates.Count > 0)
            {
                var update = _pendingUpdates.Dequeue();
                update();
            }
        }

        /// <summary>
        /// Starts the session
        /// </summary>
        public void Initialize()
        {
            InitializeSession();
        }

        private void InitializeSession()
        {
            lock (_initLock)
            {
                // With five attempts, Start is tried at most five times back to back, each with
                // ConnectTimeout set to 5000, before ErrorOccurred reports the failure.
                int retryCount = 5;
                var sessionOptions = new SessionOptions
                {
                    ServerHost = Host,
                    ServerPort = Port,
                    ClientMode = SessionOptions.ClientModeType.DAPI,
                    AutoRestartOnDisconnection = true,
                    ConnectTimeout = 5000  // 5 second timeout
                };

                while (retryCount > 0)
                {
                    // A fresh Session is built for every attempt, and each one routes its events
                    // to ProcessEventCallBack.
                    _session = new Session(sessionOptions, ProcessEventCallBack);

                    if (_session.Start())
                    {
                        // If a SessionStarted message also arrives, it sets the same values again;
                        // the unchanged-value checks in the setters keep that from firing extra
                        // notifications.
                        UpdateSessionStatus(true, "Session started successfully");
                        SessionStarted?.Invoke(this, EventArgs.Empty);
                        // Services are opened after the status update above because
                        // CheckAllServicesReady only declares readiness while IsSessionActive is
                        // true; before ApplyPendingUpdates, both updates are queued in this same
                        // order.
                        OpenRequiredServices();
                        return;
                    }
                    retryCount--;
                }
                OnErrorOccurred("Failed to start session with Talrotro Api Services.");
            }
        }

        /// <summary>
        /// Stops the current session and starts a new one
        /// </summary>
        public void RestartSession()
        {
            lock (_initLock)
            {
                // A call made while a restart is in progress returns at once instead of waiting
                // for that restart to finish.
                if (_isRestarting)
                {
                    return;
                }
                _isRestarting = true;
            }
            try
            {
                // Cleanup existing Session
                if (_session != null)
                {
                    _session.Stop();
                    _session = null;
                }

                UpdateSessionStatus(false, "Restarting session...");
                // After the new session's services open, CheckAllServicesReady can mark readiness
                // again, since this field is false.
                _isReady = false;

                // Clear existing service statuses
                _serviceStatuses.Clear();
                // Status objects are recreated, so references obtained earlier through
                // GetServiceStatuses or ServiceStatuses stop receiving updates.
                ServiceStatuses.Clear();
                foreach (var serviceName in _requiredServices)
                {
                    // Only the fixed list is added back; services added earlier through
                    // AddRequiredService are dropped.
                    AddRequiredService(serviceName);
                }

                // Reinitialize session
                InitializeSession();
            }
            finally
            {
                // The flag is reset even when InitializeSession throws, so a later restart is not
                // blocked.
                lock (_initLock)
                {
                    _isRestarting = false;
                }
            }
        }

        #endregion Lifecycle Management

        /// <summary>
        /// adds a new service request as required
        /// </summary>
        public void AddRequiredService(string serviceName)
        {
            // A name that is already tracked is left alone; a new name starts closed and, if the
            // manager is not yet ready, holds off readiness until it is set open.
            if (!_serviceStatuses.ContainsKey(serviceName))
            {
                var status = new ServiceStatus
                {
                    ServiceName = serviceName,
                    IsOpen = false
                };
                _serviceStatuses[serviceName] = status;
                ServiceStatuses.Add(status);
            }
        }

        #region Service Management

        /// <summary>
        /// Iterate through array of required services ad open them
        /// </summary>
        private void OpenRequiredServices()
        {
            foreach (string serviceName in _requiredServices)
            {
                // Services are opened in list order; at the first failure the rest are not
                // attempted, so they stay closed and IsReady stays false.
                if (_session.OpenService(serviceName))
                {
                    // If a ServiceOpened message for the same service also arrives, the same open
                    // status is set again.
                    UpdateServiceStatus(serviceName, true);
                }
                else
                {
                    OnErrorOccurred("Failed to open service: " + serviceName);
                    return;
                }
            }
        }

        /// <summary>
        /// Open specified service
        /// </summary>
        public bool OpenService(string serviceName)
        {
            // A call made before queued status updates are applied sees IsSessionActive still
            // false and is refused.
            if (!this.IsSessionActive)
            {
                OnErrorOccurred("Session is not active. Cannot open service.");
                return false;
            }

            bool success = _session.OpenService(serviceName);
            // The status is updated even on failure, which records a tracked service as closed.
            UpdateServiceStatus(serviceName, success);

            if (!success)
            {
                OnErrorOccurred("Failed to open service: " + serviceName);
            }

            return success;
        }
        #endregion Service Management

        #region Call Back Methods------------------------------------------------------------------------
        /// <summary>
        /// Add a callback method on state ready change 
        /// </summary>
        public void AddReadyCallBack(Action callback)
        {
            // When already ready, the callback runs at once on the caller's thread; otherwise it
            // waits for the next ready transition.
            if (_isReady)
            {
                callback();
                return;
            }
            _readyCallbacks.Add(callback);
        }

        /// <summary>
        /// Registers a handler for the given message type
        /// </summary>
        public void SubscribeToEvent(string eventType, Action<Message> handler)
        {
            if (!_eventHandlers.ContainsKey(eventType))
            {
                _eventHandlers[eventType] = new List<Action<Message>>();
            }
            _eventHandlers[eventType].Add(handler);
        }

        /// <summary>
        /// Removes a handler for the given message type
        /// </summary>
        public void UnsubscribeFromEvent(string eventType, Action<Message> handler)
        {
            // List.Remove drops only the first matching registration, and the list for the type is
            // kept even when it becomes empty.
            if (_eventHandlers.ContainsKey(eventType))
            {
                _eventHandlers[eventType].Remove(handler);
            }
        }

        /// <summary>class method for managing ready state / updating all other controls</summary>
        protected virtual void OnAllServicesReady()
        {
            AllServicesReady?.Invoke(this, EventArgs.Empty);
        }

        #endregion Call Back Methods

        /// <summary>
        /// Method for managing ready state
        /// </summary>
        private void CheckAllServicesReady()
        {
            // Once ready, nothing more is done: a ready callback that opens a service comes back
            // here and would otherwise run the callbacks again without end.
            if (IsSessionActive && !_isReady && _serviceStatuses.Count > 0)
            {
                // With four tracked services and three open, nothing happens; when the fourth
                // opens, IsReady turns true, AllServicesReady fires, and then the callbacks run in
                // the order they were added.
                if (_serviceStatuses.All(s => s.Value.IsOpen))
                {
                    IsReady = true;
                    StatusMessage = "All services are ready";

                    // Call ready callbacks
                    foreach (var callback in _readyCallbacks)
                    {
                        // A callback that calls AddReadyCallBack sees _isReady already true and
                        // gets its new callback run immediately, so the list is not changed while
                        // it is being enumerated.
                        callback();
                    }
                    _readyCallbacks.Clear();
                }
            }
        }

        /// <summary>
        /// A private field to store messages before controls are initialized
        /// </summary>
        private readonly Queue<Action> _pendingUpdates = new Queue<Action>();
        /// <summary>
        /// Class method for Processing event callbacks
        /// </summary>
        private void ProcessEventCallBack(Event eventObject, Session session)
        {
            try
            {
                // An exception from any message or subscriber stops the remaining messages of this
                // event and is reported through ErrorOccurred.
                foreach (Message msg in eventObject)
                {
                    string messageType = msg.MessageType.ToString();
                    switch (messageType)
                    {
                        case BBCommMessageType.SessionStarted:
                            UpdateSessionStatus(true, "Session started successfully");
                            break;
                        case BBCommMessageType.SessionTerminated:
                            UpdateSessionStatus(false, "Session terminated unexpectedly");
                            _isReady = false;
                            OnErrorOccurred("Session terminated unexpectedly");
                            break;
                        case BBCommMessageType.SessionStartupFailure:
                            UpdateSessionStatus(false, "Session start up failed");
                            _isReady = false;
                            // Only the presence of a reason element is checked; its content is not
                            // read.
                            string reason = msg.HasElement("reason") ? "Connection Faillure" : "Unknown reason";
                            OnErrorOccurred(reason);
                            break;
                        case BBCommMessageType.ServiceOpened:
                            // The name comes from the message, so a service that is not tracked is
                            // ignored by UpdateServiceStatus.
                            string serviceName = msg.GetElementAsString(ServiceName);
                            UpdateServiceStatus(serviceName, true);
                            break;
                        default:

                            // Handle other event types
                            if (_eventHandlers.TryGetValue(messageType, out var handlers))
                            {
                                foreach (var handler in handlers)
                                {
                                    handler(msg);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                OnErrorOccurred("Error processing event", ex);
            }
        }

        #region Event Handlers

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Component event handler for errors in communication
        /// </summary>
        protected virtual void OnErrorOccurred(string errorMessage, Exception exception = null)
        {
            // An errorMessage of "Error processing event" with an exception whose message is "x"
            // gives "Error processing event Details: x".
            string fullMessage = exception != null
                ? $"{errorMessage} Details: {exception.Message}"
                : errorMessage;
            // StatusMessage is set directly rather than through EnqueueUpdate, so errors show even
            // before ApplyPendingUpdates runs.
            StatusMessage = fullMessage;
            if(exception == null)
            {
                // Subscribers always get a non-null exception, built from the message when none
                // was passed.
                exception = new Exception(errorMessage);
            }
            var args = new Shared.Models.ErrorEventArgs(fullMessage, exception);
            ErrorOccurred?.Invoke(this, args);
        }

        /// <summary>
        /// Method upon service status change
        /// </summary>
        protected virtual void OnServiceStatusChanged(string serviceName)
        {
            if (_serviceStatuses.TryGetValue(serviceName, out var status))
            {
                ServiceStatusChanged?.Invoke(this, new ServiceStatusEventArgs(status));
            }
        }

        #endregion Event Handlers

        public Session GetSession()
        {
            return _session;
        }

        /// <summary>
        /// A private field to store required talrotro service APIs
        /// </summary>
        private readonly List<string> _requiredServices = new List<string>
        {
            "//blp/refdata",        // Reference data
            "//blp/mktdata",        // Market data
            "//blp/instruments",    // Instrument lookup
            "//blp/security-list"   // Security list service
        };

   
        /// <summary>
        /// Clean up resources
        /// </summary>
        public void Dispose()
        {
            // Only the current session is stopped and released; status flags, subscribers and
            // waiting callbacks are left as they are.
            if (_session != null)
            {
                _session.Stop();
                _session = null;
            }
        }
       
        
    }
}
