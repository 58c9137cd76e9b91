/*
 * Acts as the client end of a duplex named-pipe WCF link and relays the server's callbacks as
 * events. The constructor builds a channel factory to the WinWeb pipe for the given port, and
 * RegisterProxy tells the server the entry assembly's path. When the factory closes or the server
 * calls Close, the object hosts IWinReconnect on a WinReconnect pipe and starts a one-shot timer;
 * if the timer expires, the host shuts and OnChanelClosed fires. Reconnect stops the timer, lets
 * OnReconnect subscribers accept or cancel, and after replying either completes that close or
 * rebuilds the channel and registers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Reflection;
using System.Threading;

namespace Rensaren.Clients.Sdk.AppConnector
{
    /// <summary>
    /// Single instance mode lets the ServiceHost built in Close take this existing object as its
    /// singleton service instance.
    /// </summary>
    [CallbackBehavior(IncludeExceptionDetailInFaults = true)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WinWebClient : IWinWebClient, IWinWebCallback, IWinReconnect
    {
        /// <summary>
        /// One-shot timer created in Close; it calls ClosebRENSAREN after m_closeTimeout
        /// milliseconds unless Reconnect stops it first.
        /// </summary>
        private Timer closeTimer;
        /// <summary>
        /// Reconnect host, created anew on each Close; it is closed by the timer path or after a
        /// reconnect reply.
        /// </summary>
        ServiceHost host;
        /// <summary>
        /// Duplex factory to the server's WinWeb endpoint; after an accepted reconnect it is
        /// replaced if it has closed.
        /// </summary>
        private DuplexChannelFactory<IWinWeb> winWebFactory;
        /// <summary>
        /// The constructor's arg, used as the last path segment of both pipe addresses.
        /// </summary>
        private string port;
        private int m_closeTimeout;
        private string m_contextId;
        /// <summary>
        /// Outcome of the latest Reconnect, read by Current_OperationCompleted once the reply has
        /// gone out.
        /// </summary>
        private bool m_reconnectSuccess;

        private static readonly string ClassName = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString();
        IWinWeb m_Proxy;

        public event EventHandler<EventArgs<string, IDictionary<String, Object>>> OnLoadApplication;

        public event EventHandler<EventArgs> OnLoadCrm;

        public event EventHandler<EventArgs> OnLoadAdmin;

        public event EventHandler<EventArgs> OnLoadSales;

        public event EventHandler<EventArgs> OnChanelClosed;

        public event EventHandler<EventArgs> OnChanelFaulted;

        public event EventHandler<ReconnectEventArgs> OnReconnect;
        
        /// <summary>
        /// Writing Closing or Closed closes the factory, which raises winWebFactory_Closed and so
        /// starts the reconnect wait.
        /// </summary>
        public CommunicationState ChanelState
        {
            get
            {
                return winWebFactory.State;
            }
            set
            {
                switch (value)
                {
                    case CommunicationState.Closing:
                    case CommunicationState.Closed:
                        winWebFactory.Close();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true once Register completes, and false after logging if it throws; the path is
        /// read before the try block.
        /// </summary>
        public bool RegisterProxy()
        {
            string location = Assembly.GetEntryAssembly().Location;

            try
            {
                ErrorHelpers.WriteDebugToFile("Registering proxy.......", true);
                this.m_Proxy.Register(location);
                ErrorHelpers.WriteDebugToFile("Register proxy succeeded.", true);
                return true;
            }
            catch (Exception ex)
            {
                ErrorHelpers.WriteToFileAndEventLog(ex, true);
                return false;
            }
        }

        /// <summary>
        /// Errors while building the factory are logged, not rethrown, which leaves winWebFactory
        /// and m_Proxy unset.
        /// </summary>
        public WinWebClient(string arg, int closeTimeout)
        {
            ErrorHelpers.WriteToLog(ClassName, "------------ Function: WinWebClient Step 1 ENTRY -------------- \n\t\t arg = " + arg + "\n\t\t closeTimeout = " + closeTimeout);
            this.port = arg;
            m_closeTimeout = closeTimeout;
            // The InstanceContext makes this object the target of the server's callback calls on
            // the duplex channel.
            InstanceContext context = new InstanceContext(this);
           
            try
            {
                EndpointAddress address = new EndpointAddress("net.pipe://localhost/WinWeb/" + this.port);
                winWebFactory = new DuplexChannelFactory<IWinWeb>(context, new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), address);
                m_Proxy = this.winWebFactory.CreateChannel();
                // Closed leads into Close and the reconnect wait, while Faulted only raises
                // OnChanelFaulted.
                winWebFactory.Closed += new EventHandler(winWebFactory_Closed);
                winWebFactory.Faulted += new EventHandler(winWebFactory_Faulted);
                ErrorHelpers.WriteDebugToFile("WinWeb Channel Factory Created, Port: " + this.port, true);
            }
            catch (Exception ex)
            {
                ErrorHelpers.WriteToFileAndEventLog(ex, true);
            }
        }

        /// <summary>
        /// Relays the server's LoadLCrm callback to OnLoadCrm subscribers with empty arguments.
        /// </summary>
        public void LoadLCrm()
        {
            this.OnLoadCrm(this, new EventArgs());
        }

        public void LoadSales()
        {
            this.OnLoadSales(this, new EventArgs());
        }

        /// <summary>
        /// Waits for a reconnect rather than ending at once: it hosts IWinReconnect on a pipe built
        /// from the same port and arms the close timer. It is reached from the server's Close
        /// callback and from the factory's Closed event.
        /// </summary>
        public void Close()
        {
            ErrorHelpers.WriteDebugToFile("Close#Entered", true);
           
            try
            {
                // Giving the host this instance means Reconnect runs on the same object and sees
                // its fields.
                this.host = new ServiceHost(this, new Uri[] { new Uri("net.pipe://localhost/WinReconnect/" + this.port) });
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                // A 24-hour receive timeout keeps an idle reconnect session open while the client
                // waits.
                binding.ReceiveTimeout = new TimeSpan(24, 0, 0);
                host.AddServiceEndpoint(typeof(IWinReconnect), binding, "");
                // TimeSpan(100) is 100 ticks, about 10 microseconds, which leaves the host almost
                // no time to close gracefully.
                host.CloseTimeout = new TimeSpan(100);
                host.Open();
                // Due time m_closeTimeout with period Infinite makes the timer fire once, after
                // that many milliseconds.
                closeTimer = new Timer(ClosebRENSAREN, null, this.m_closeTimeout, Timeout.Infinite);
                ErrorHelpers.WriteDebugToFile("ClientReconnect Host Started, Port: " + this.port, true);
            }
            catch (Exception ex)
            {
                ErrorHelpers.WriteToFileAndEventLog(ex, true);
            }
        }

        /// <summary>
        /// Final close: it shuts the reconnect host and raises OnChanelClosed only if there is a
        /// subscriber. It runs on a thread-pool thread when the timer fires, or from
        /// Current_OperationCompleted when a reconnect was refused.
        /// </summary>
        private void ClosebRENSAREN(Object sender)
        {
            ErrorHelpers.WriteDebugToFile("ClosebRENSAREN#Entered", true);
            this.host.Close();

            if (OnChanelClosed != null)
            {
                ErrorHelpers.WriteDebugToFile("ClosebRENSAREN#OnChanelClosed_Before", true);
                this.OnChanelClosed(this, new EventArgs());
                ErrorHelpers.WriteDebugToFile("ClosebRENSAREN#OnChanelClosed_After", true);
            }
        }

        public void LoadLAdmin()
        {
            this.OnLoadAdmin(this, new EventArgs());
        }

        /// <summary>
        /// A fault is reported only through OnChanelFaulted; unlike Closed, it does not start the
        /// reconnect wait.
        /// </summary>
        void winWebFactory_Faulted(object sender, EventArgs e)
        {
            ErrorHelpers.WriteDebugToFile("winWebFactory_Faulted#Entered", true);
            this.Fault();
        }

        private void Fault()
        {
            ErrorHelpers.WriteDebugToFile("Fault#Entered", true);
            
            if (OnChanelFaulted != null)
            {
                ErrorHelpers.WriteDebugToFile("Fault#OnChanelFaulted_Before", true);
                this.OnChanelFaulted(this, new EventArgs());
                ErrorHelpers.WriteDebugToFile("Fault#OnChanelFaulted_After", true);
            }
        }

        /// <summary>
        /// Every close of the factory, including those from ChanelState and FinishOperation, leads
        /// into Close.
        /// </summary>
        void winWebFactory_Closed(object sender, EventArgs e)
        {
            ErrorHelpers.WriteDebugToFile("winWebFactory_Closed#Entered", true);
            this.Close();
        }

        /// <summary>
        /// Sends the result to the server first, and errors from Finished are not caught here. Only
        /// when Value equals "ClientProcessEnded" does it close the factory, and that close starts
        /// the reconnect wait through the Closed event.
        /// </summary>
        public void FinishOperation(GenericResult genericResult)
        {
            ErrorHelpers.WriteDebugToFile("FinishOperation#m_Proxy.Finished_Before", true);
            m_Proxy.Finished(genericResult);
            ErrorHelpers.WriteDebugToFile("FinishOperation#m_Proxy.Finished_After", true);

            // Example: a Value of "ClientProcessEnded" matches, while "ClientIsDone" or null does
            // not.
            if (genericResult.Value == ClientResponse.ClientProcessEnded.ToString())
            {
                try
                {
                    ErrorHelpers.WriteDebugToFile("FinishOperation#winWebFactory.Close_Before", true);
                    winWebFactory.Close();
                    ErrorHelpers.WriteDebugToFile("FinishOperation#winWebFactory.Close_After", true);

                }
                catch (Exception ex)
                {
                    ErrorHelpers.WriteToFileAndEventLog(ex, true);
                }
            }
        }

        /// <summary>
        /// Handlers run before the parameters are logged, so the log line is written only after
        /// they return.
        /// </summary>
        public void LoadApplication(string appName, IDictionary<string, object> parameters)
        {
            ErrorHelpers.WriteDebugToFile("LoadApplication#OnLoadApplication_Before", true);
            this.OnLoadApplication(this, new EventArgs<string,IDictionary<string,object>>(appName,parameters));
            ErrorHelpers.WriteToFile("LoadApplication=" + GetParametersText(parameters), true);
            ErrorHelpers.WriteDebugToFile("LoadApplication#OnLoadApplication_After", true);
        }

        /// <summary>
        /// Joins entries as key=value with ", "; for example {a:1, b:"x"} gives "a=1, b=x" and an
        /// empty dictionary gives "". A null dictionary or a null value makes it return "_ERROR_".
        /// </summary>
        public string GetParametersText(IDictionary<string, object> parameters)
        {
            string retVal;

            try
            {
                retVal = string.Join(", ", parameters.Select(item => item.Key + "=" + item.Value.ToString()).ToArray());
            }
            catch
            {
                retVal = "_ERROR_";
            }

            return retVal;
        }

        /// <summary>
        /// The server calls this through the reconnect host, and closeTimer must already exist from
        /// Close. It stops the timer first so the final close cannot fire while the outcome is
        /// being decided. If Cancel is still true after OnReconnect subscribers run, it returns
        /// false.
        /// </summary>
        public bool Reconnect(string contextId)
        {
            ErrorHelpers.WriteDebugToFile("Reconnect#Entered", true);
            m_contextId = contextId;
            // Change(Infinite, Infinite) disables the timer without disposing it.
            closeTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (OnReconnect != null)
            {
                ReconnectEventArgs reconArgs = new ReconnectEventArgs { ContextId = m_contextId };
                OnReconnect(this, reconArgs);
                
                this.m_reconnectSuccess = !reconArgs.Cancel;         
                // Closing the host and registering again wait until the reply is sent, so the host
                // that carries this call is not torn down under it.
                OperationContext.Current.OperationCompleted += new EventHandler(Current_OperationCompleted);

                ErrorHelpers.WriteDebugToFile("Reconnect#Exited#Succeeded=" + m_reconnectSuccess.ToString(), true);
                return m_reconnectSuccess;
            }

            ErrorHelpers.WriteDebugToFile("Reconnect#Exited#NoEventRegistered#false", true);
            // With no subscriber the reconnect is refused, and the final close runs once the reply
            // has been sent.
            this.m_reconnectSuccess = false;
            OperationContext.Current.OperationCompleted += new EventHandler(Current_OperationCompleted);
            return false;
        }

        /// <summary>
        /// On refusal it runs the full final close; on acceptance it closes only the reconnect
        /// host, makes sure there is an open factory, creates a channel and registers the entry
        /// assembly path again.
        /// </summary>
        void Current_OperationCompleted(object sender, EventArgs e)
        {
            ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#Entered", true);
            // Removal works with a new delegate instance because delegate equality compares target
            // and method.
            OperationContext.Current.OperationCompleted -= new EventHandler(Current_OperationCompleted);

            if (!m_reconnectSuccess)
            {
                ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#ClosebRENSAREN_Before", true);
                ClosebRENSAREN(this);
                ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#ClosebRENSAREN_After", true);
            }
            else
            {
                ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#host.Close_Before", true);
                this.host.Close();
                ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#host.Close_After", true);
                
                ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#RegisterProxy_Before", true);
                // A new channel is needed because the old one belongs to the factory's earlier
                // session; a closed factory makes none, so a new one takes its place.
                if (winWebFactory.State == CommunicationState.Closed)
                {
                    // The new factory reuses the old endpoint's binding and address and the same
                    // callback object, and gets the same Closed and Faulted handlers.
                    winWebFactory = new DuplexChannelFactory<IWinWeb>(new InstanceContext(this), winWebFactory.Endpoint.Binding, winWebFactory.Endpoint.Address);
                    winWebFactory.Closed += new EventHandler(winWebFactory_Closed);
                    winWebFactory.Faulted += new EventHandler(winWebFactory_Faulted);
                }
                m_Proxy = this.winWebFactory.CreateChannel();
                this.RegisterProxy();
                ErrorHelpers.WriteDebugToFile("Current_OperationCompleted#RegisterProxy_After", true);
            }
        }
    }
}
