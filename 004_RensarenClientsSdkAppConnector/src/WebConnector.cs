#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using System.Runtime;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using System.Collections;

#endregion

namespace Rensaren.Clients.Sdk.AppConnector
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    [ComVisible(true)]
    [Guid("D1A78C67-6A9D-4549-984E-9EEBCA521AD5")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IWinWebCom))]
    [ProgId("WinWeb.Connector01")]
    [ComSourceInterfaces(typeof(IWebConnectorEvents))]
    public class WebConnector : IWinWeb, IWinWebCom, IObjectSafety
    {
        private static string ClassName = MethodBase.GetCurrentMethod().DeclaringType.ToString();

        static GenericResult result = new GenericResult();

        static Dictionary<string, ProcessExecutable> m_ProcessDictionary = new Dictionary<string, ProcessExecutable>();

        static Dictionary<string, BaseProcessExecutable> m_LoadedProcess = new Dictionary<string, BaseProcessExecutable>();

        bool m_Initialized;

        ServiceHost host;

        static Semaphore m_WebConnectorSemaphore = null;

        static ManualResetEvent m_OperationInProgress = new ManualResetEvent(false);

        static ManualResetEvent m_RegistrationInProgress = new ManualResetEvent(false);

        static MyWindow mainWindow;

        string m_UserName;

        string m_Password;

        string m_contextCookieName;

        string m_contextCookieValue;

        string m_keepAlivePolling;

        System.Threading.Timer m_Timer;

        bool m_shouldDispose = false;

        private const int m_PipePortSeed = 10000;

        // The %debug% client path, which may name any file, is taken in a Debug build alone.
#if DEBUG
        private static readonly bool m_DebugClientPathAllowed = true;
#else
        private static readonly bool m_DebugClientPathAllowed = false;
#endif

        const int m_PipePortSecondaryOffset = 200;

        string m_ContextID = null;

        private static object s_EventLock = new object();

        private Semaphore m_InitSemaphore = new Semaphore(1, 1, "WinWebInitSemaphore");

        int m_InitTimeOut = 120000;

        int m_LongOperationWorkingTimeOut = 86400000;

        int m_NamedPipePort = m_PipePortSeed;

        public delegate void NotifyHostEvent(GenericResult genResult);
        public delegate void ScriptEvent(GenericResult genResult);

        public event NotifyHostEvent OnServerMessage { add { s_OnServerMessage += value; } remove { s_OnServerMessage -= value; } }

        public event ScriptEvent OnClientMessage { add { m_OnClientMessage += value; } remove { m_OnClientMessage -= value; } }

        #region constructor
        public WebConnector()
        {
            ErrorHelpers.DeleteLogFile();
            ErrorHelpers.WriteToLog(ClassName, "------------ Function: WebConnector Step 1 ENTRY -------------- \n\t\t hash code = " + GetHashCode().ToString()
                + "\n\t\t process = " + System.Diagnostics.Process.GetCurrentProcess().Id);
            ErrorHelpers.WriteDebugToFile("WebConnector_Constructor" +
                        "#Entered" +
                        "#WEBC_HASH=" + GetHashCode().ToString() +
                        "#PROCESS=" + System.Diagnostics.Process.GetCurrentProcess().Id, false);

            if (mainWindow == null)
            {
                ErrorHelpers.WriteToLog(ClassName, "\t Function: WebConnector Step 2 create child window");
                mainWindow = new MyWindow("", System.IntPtr.Zero, System.Diagnostics.Process.GetCurrentProcess().Id.ToString());
            }
            m_Initialized = false;
        }

        #endregion

        public object ScriptCallbackObject
        {
            get 
            {
                ErrorHelpers.WriteDebugToFile("ScriptCallbackObject#Get", false);
                return m_scriptCallbackObject;
            }
            set
            {
                if (value != null)
                {
                    ErrorHelpers.WriteDebugToFile("ScriptCallbackObject#Set#0" +
                        "#SCRIPT_HASH=" + value.GetHashCode().ToString() +
                        "#WEBC_HASH=" + GetHashCode().ToString(), false);

                    if (m_scriptCallbackObject != null)
                    {
                        if (m_scriptCallbackObject.Equals(value))
                        {
                            ErrorHelpers.WriteDebugToFile("ScriptCallbackObject#Set#1#EQUAL", false);
                            AddEventOnClientMessage(false);
                        }
                        else
                        {
                            ErrorHelpers.WriteDebugToFile("ScriptCallbackObject#Set#2#NOT_EQUAL", false);
                            m_scriptCallbackObject = value;
                            AddEventOnClientMessage(true);
                        }
                    }
                    else
                    {
                        ErrorHelpers.WriteDebugToFile("ScriptCallbackObject#Set#3#CALLBACK_NULL", false);
                        m_scriptCallbackObject = value;
                        AddEventOnClientMessage(true);
                    }
                }
                else
                {
                    ErrorHelpers.WriteDebugToFile("ScriptCallbackObject#Set#4#SET_NULL", false);
                    m_scriptCallbackObject = null;
                    RemoveEventOnClientMessage();
                }
            }
        }

        private void AddEventOnClientMessage(bool isRecreate)
        {
            if (isRecreate)
                RemoveEventOnClientMessage();

            if (m_OnClientMessage == null)
                OnClientMessage += new ScriptEvent(TriggerScriptCallback);
        }

        private void RemoveEventOnClientMessage()
        {
            if (m_OnClientMessage != null)
                OnClientMessage -= new ScriptEvent(TriggerScriptCallback);
        }

        public object ScriptServerEventCallback
        {
            get { return m_ScriptServerEventCallbackObject; }
            set
            {
                if (value != null)
                {
                    if (m_ScriptServerEventCallbackObject != null)
                    {
                        if (m_ScriptServerEventCallbackObject.Equals(value))
                        {
                            AddEventOnServerMessage(false);
                        }
                        else
                        {
                            m_ScriptServerEventCallbackObject = value;
                            AddEventOnServerMessage(true);
                        }
                    }
                    else
                    {
                        m_ScriptServerEventCallbackObject = value;
                        AddEventOnServerMessage(true);
                    }
                }
                else
                {
                    m_ScriptServerEventCallbackObject = null;
                    RemoveEventOnServerMessage();
                }
            }
        }

        private void AddEventOnServerMessage(bool isRecreate)
        {
            if (isRecreate)
                RemoveEventOnServerMessage();

            if (s_OnServerMessage == null)
                OnServerMessage += new NotifyHostEvent(WebConnector_OnServerMessage);
        }

        private void RemoveEventOnServerMessage()
        {
            if (s_OnServerMessage != null)
                OnServerMessage -= new NotifyHostEvent(WebConnector_OnServerMessage);
        }

        private void WebConnector_OnServerMessage(GenericResult genResult)
        {
            ErrorHelpers.WriteDebugToFile("WebConnector_OnServerMessage#Entered", false);
            if (m_ScriptServerEventCallbackObject == null)
                return;

            TriggerScriptCallback(m_ScriptServerEventCallbackObject, result);
            ErrorHelpers.WriteDebugToFile("WebConnector_OnServerMessage#Exit", false);
        }

        private void TriggerScriptCallback(GenericResult result)
        {
            ErrorHelpers.WriteDebugToFile("TriggerScriptCallback1#Entered", false);
            if (m_scriptCallbackObject == null)
                return;

            TriggerScriptCallback(m_scriptCallbackObject, result);
            ErrorHelpers.WriteDebugToFile("TriggerScriptCallback1#Exited", false);
        }

        private void TriggerScriptCallback(object scriptToTrigger, GenericResult result)
        {
            ErrorHelpers.WriteDebugToFile("TriggerScriptCallback2#Entered", false);

            object scriptTrigger = null;
            Type type;

            lock (s_EventLock)
            {
                scriptTrigger = scriptToTrigger;
            }

            type = scriptTrigger.GetType();
            ErrorHelpers.WriteDebugToFile("TriggerScriptCallback2#SCRIPT_HASH=" + scriptTrigger.GetHashCode().ToString() +
                " #WEBC_HASH=" + GetHashCode().ToString(), false);
            try
            {
                type.InvokeMember("",
                          BindingFlags.InvokeMethod,
                          null,
                           scriptTrigger,
                          new object[] { result }
                          );
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                m_scriptCallbackObject = null;
            }
            ErrorHelpers.WriteDebugToFile("TriggerScriptCallback2#Exited", false);
        }

        private static ScriptEvent m_OnClientMessage = null;

        private static NotifyHostEvent s_OnServerMessage = null;

        private object m_scriptCallbackObject;

        private object m_ScriptServerEventCallbackObject;

        public void MyDispose(string exe)
        {
            ErrorHelpers.WriteDebugToFile("MyDispose#Entered#WEBC_HASH=" + GetHashCode().ToString(), false);
            try
            {
                if (!m_shouldDispose)
                {
                    ErrorHelpers.WriteDebugToFile("MyDispose#m_shouldDispose=false#Exited", false);
                    return;
                }
                m_ContextID = null;
                if (m_ProcessDictionary[exe].ExeProcess != null)
                {
                    ErrorHelpers.WriteDebugToFile("MyDispose#CloseClient_Before", false);
                    CloseClient();
                    ErrorHelpers.WriteDebugToFile("MyDispose#CloseClient_After", false);
                    m_ProcessDictionary[exe].Callback = null;
                }
                ErrorHelpers.WriteDebugToFile("MyDispose#m_WebConnectorSemaphore.Close_Before", false);
                m_WebConnectorSemaphore.Close();
                ErrorHelpers.WriteDebugToFile("MyDispose#m_WebConnectorSemaphore.Close_After", false);
                m_shouldDispose = false;
                ErrorHelpers.WriteDebugToFile("MyDispose#host.Close_Before" +
                    "#HOST_HASH=" + host.GetHashCode().ToString() +
                    "#HOST_STATE=" + host.State.ToString(), false);
                host.Close();
                ErrorHelpers.WriteDebugToFile("MyDispose#host.Close_After", false);
                host = null;

                RemoveEventOnClientMessage();
                RemoveEventOnServerMessage();
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
            }
            finally
            {
                GC.Collect();
            }
        }

        private void CloseClients(string exe)
        {
            Process clientProcess = null;
            try
            {
                 clientProcess = m_ProcessDictionary[exe].ExeProcess;
                 int procId = Process.GetProcessById(clientProcess.Id).Id;
                m_ProcessDictionary.Remove(exe);
                clientProcess.Close();
                if (Process.GetProcessById(procId) != null)
                    Process.GetProcessById(procId).Kill();

                clientProcess = null;
                m_Initialized = false;
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                try
                {
                    clientProcess.Kill();
                }
                catch (Exception exc1)
                {
                    ErrorHelpers.WriteToFile(exc1, false);
                }
            }
        }

        private bool CloseClient()
        {
            ErrorHelpers.WriteDebugToFile("CloseClient#Entered", true);
            try
            {
                IWinWebCallback callback = GetCallBack("bRENSAREN");
                if (callback == null)
                {
                    return false;
                }
                ErrorHelpers.WriteDebugToFile("CloseClient#callback.Close_before", true);
                callback.Close();
                ErrorHelpers.WriteDebugToFile("CloseClient#callback.Close_after", true);
                return true;
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                return false;
            }
        }

        #region IWinWebCom Members

        public GenericResult Init(string key, string ContextID, string UserName, string Password)
        {
            ErrorHelpers.WriteDebugToFile("Init#Entered#WEBC_HASH=" + GetHashCode().ToString(), false);

            if (ContextID.Length > 0)
            {
                m_ContextID = ContextID;
                m_UserName = UserName;
                m_Password = Password;
            }
            else
            {
                result.Error = "ContextID is not optional";
                result.Success = false;
                result.Value = "Error";
                result.ErrorCode = 23017;
                return result;
            }

            bool shouldReleaseSemaphore = false;

            try
            {
                int? sessionId = GetTSSessionId();

                if (!sessionId.HasValue)
                {
                    result.Error = "SessionID is null";
                    result.Success = false ;
                    result.ErrorCode = 23017;
                    result.Value = "";
                    return result;
                }

                shouldReleaseSemaphore = m_InitSemaphore.WaitOne(m_InitTimeOut);
                if (!shouldReleaseSemaphore)
                {
                    result.Error = "Could not aquire semaphore";
                    result.Success = false;
                    result.ErrorCode = 23018;
                    result.Value = "Error: Could not aquire semaphore";
                    return result;
                }

                if (sessionId != null)
                {
                    if (IsNewRequest("TerminalSession" + sessionId.Value.ToString()))
                    {
                        m_NamedPipePort = OpenNamedPipeHost(sessionId.Value);
                        if (m_NamedPipePort == -1)
                            throw new Exception("Could not open the WinWeb pipe host");
                        m_ProcessDictionary[key].Port = m_NamedPipePort;
                    }
                    else
                    {
                        NotifyServer(ClientResponse.ServerAlreadyInitialized,
                            false, ClientResponse.ServerAlreadyInitialized.ToString(), false);
                        return result;
                    }
                }

                m_shouldDispose = true;
                m_Initialized = true;

                result.Error = "";
                result.Success = true;
                result.Value = "Endpoint port: " + m_NamedPipePort;
                return result;
            }
            catch (Exception exc)
            {
                return ErrorHelpers.UpdateResultWithError(23020, exc, ref result);
            }
            finally
            {
                if (shouldReleaseSemaphore)
                    m_InitSemaphore.Release();
            }
        }

        public GenericResult SetParameters(string key, string clientPath, string contextCookieName, string contextCookieValue, string contextDomain, string keepAlivePolling)
        {
            ErrorHelpers.WriteToLog(ClassName, "------------ Function: SetParameters Step: 1 ENTRY --------------");
            
            ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters Step: 2 Input params:" +
                       "\n\t\t key = " + key + "\n\t\t  clientPathWithParam = " + clientPath + "\n\t\t  contextCookieName = "+  
					   contextCookieName + "\n\t\t  contextCookieValue = " + (string.IsNullOrEmpty(contextCookieValue) ? "" : "***") + "\n\t\t  contextDomain = " + contextDomain + 
                       "\n\t\t  keepAlivePolling = " + keepAlivePolling
                       );
            string clientPathWithParam = ErrorHelpers.SetDestinationRootFolderByPatternSubParameter(clientPath);
            
            ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 2_1 clientPath = " + clientPathWithParam);
            
            GenericResult setExeResult = new GenericResult();

            ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 3 before test if client path started with %debug%");
            string bRENSARENClientPath;
            // if path did not start with %debug% (or this is no Debug build) then we add the passed path to the default folder
            if (!clientPathWithParam.StartsWith("%debug%") || !m_DebugClientPathAllowed)
            {
                bRENSARENClientPath = string.Format("{0}\\{1}", ErrorHelpers.DestinationRootFolder, clientPathWithParam);
                
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 4 client path does not start with %debug%." +
                       "\n\t\t destinationRootFolder = " + ErrorHelpers.DestinationRootFolder +
                       "\n\t\t bRENSARENClientPath = " + bRENSARENClientPath);
                
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 5 before test if bRENSARENClientPath path exists");

                // Fallback strategy: check if the file exists in the resulting location 
                if (!File.Exists(bRENSARENClientPath))
                {
                    bRENSARENClientPath = ErrorHelpers.DestinationRootFolder +
                        "\\Alrivo\\" + clientPathWithParam;
                    ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 6 bRENSARENClientPath path does not exist. Set bRENSARENClientPath = " + bRENSARENClientPath);
                }
                else 
                    ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 7 bRENSARENClientPath path exists");
            }
            else  // client path started with %debug%. Work in Visual Studio Debug mode
            {
                bRENSARENClientPath = clientPathWithParam.Remove(0, 7);
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 8 client path starts with %debug%. Set:" +
                       "\n\t\t bRENSARENClientPath = " + bRENSARENClientPath);
            }

            ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 9 before test if bRENSARENClientPath path exists  = " + bRENSARENClientPath);

            if (File.Exists(bRENSARENClientPath))
            {
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 10 bRENSARENClientPath path exists. Check if it is already in dictionary");

                if (
                    !m_ProcessDictionary.ContainsKey(key) ||
                    m_ProcessDictionary[key].ExeProcess == null ||
                    m_ProcessDictionary[key].ExeProcess.HasExited
                    )
                {
                    ProcessExecutable process = new ProcessExecutable {Name = key, Path = bRENSARENClientPath};
                    m_ProcessDictionary[key] = process;
                    ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 11 client path is not in dictionary. Add it\n\t\t key = " +
                        key + "\n\t\t Path = " + bRENSARENClientPath);
                }
                setExeResult.Error = "";
                setExeResult.Success = true;
                setExeResult.Value = bRENSARENClientPath + " accepted.";
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 12 Set succeeded result:" +
                        "\n\t\t setExeResult.Success = true\n\t\t setExeResult.Value = " + setExeResult.Value);
            }
            else
            {
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 13 bRENSARENClientPath path does not exist. An error");
                setExeResult.Error = "File does not exist";
                setExeResult.Success = false;
                setExeResult.ErrorCode = 23015;
                setExeResult.Value = "Error";
                ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 14 Set error result:\n\t\t setExeResult.Success = false\n\t\t setExeResult.Value = Error");
                ErrorHelpers.WriteToFile("SetParamaters", setExeResult, false);
            }

            CreateKeepAliveTimer(keepAlivePolling, contextCookieName, contextDomain, contextCookieValue);

            ErrorHelpers.WriteToLog(ClassName, "\t Function: SetParameters 15 return result:" +
                       "\n\t\t setExeResult.Success = " + setExeResult.Success.ToString() + "\n\t\t setExeResult.Value = " + setExeResult.Value);

            return setExeResult;

        }

        private string CreateKeepAliveTimer(string keepAlivePolling, string contextCookieName, string contextDomain, string contextCookieValue)
        {
            try 
            {
                ErrorHelpers.WriteDebugToFile("CreateKeepAliveTimer#initStart", false);
                KeepAliveRequest request = new KeepAliveRequest(contextCookieName, contextCookieValue, contextDomain);
                TimerCallback tc = new TimerCallback(request.SendRequest);
                if (m_Timer != null)
                    m_Timer.Dispose();

                AutoResetEvent autoEvent = new AutoResetEvent(false);

                m_Timer = new System.Threading.Timer(tc, autoEvent, 50, int.Parse(keepAlivePolling));
                ErrorHelpers.WriteDebugToFile("CreateKeepAliveTimer#initComplete", false);
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                return exc.Message;
            }

            return string.Empty;
        }

        public void SetOperationTimeout(int timeOut)
        {
            m_LongOperationWorkingTimeOut = timeOut;
        }

        public GenericResult LoadApplication(string appActions, string parameters)
        {
            ErrorHelpers.WriteDebugToFile("LoadApplication#Entered#" + appActions + "#" + parameters, false);
            var actions = appActions.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            string appName = actions[0];
            bool shouldHaveBlockedUI = actions.Length > 1 && actions[1] == "blockUI";

            if (!m_Initialized && !m_shouldDispose)
            {
                return result;
            }
            try
            {
                // Convert parameters into a dictionary
                var parametersDictionary = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(parameters))
                {
                    var splitedParameters = parameters.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    splitedParameters.ForEach(pair => parametersDictionary.Add(pair.Split(new[] { '=' })[0],
                                                                           pair.Split(new[] { '=' })[1]));
                }
                if (parametersDictionary.ContainsKey("title"))
                {
                    mainWindow.FindMainWindowByTitle(parametersDictionary["title"]);
                }

                IWinWebCallback callback = GetCallBack("bRENSAREN");
                if (callback == null)
                {
                    result.Success = false;
                    result.ErrorCode = 23019;
                    result.Error = "Could not get Callback for bRENSAREN";
                    result.Value = "LoadApplication";

                    ErrorHelpers.WriteToFile("LoadApplication", result, false);
                }
                else
                {
                    if (shouldHaveBlockedUI)
                    {
                        m_OperationInProgress.Reset();
                    }
                    callback.LoadApplication(appName, parametersDictionary);
                    if (shouldHaveBlockedUI == true)
                    {
                        MinimizeMe();
                    }
                    result.Success = true;
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.UpdateResultWithError(23016, exc, ref result);
            }
            return result;
        }

        public GenericResult LoadLCrm()
        {
            try
            {
                IWinWebCallback callback = GetCallBack("bRENSAREN");
                if (callback == null)
                {
                    result.Success = false;
                    result.ErrorCode = 23021;
                    result.Error = "Could not get Callback for bRENSAREN";
                    result.Value = "LoadCrm";

                    ErrorHelpers.WriteToFile("LoadCRM", result, false);
                }
                else
                {
                    callback.LoadLCrm();
                    result.Success = true;
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.UpdateResultWithError(23043, exc, ref result);
            }
            return result;
        }

        public GenericResult LoadSale()
        {
            try
            {
                IWinWebCallback callback = GetCallBack("bRENSAREN");
                if (callback == null)
                {
                    result.Success = false;
                    result.ErrorCode = 23022;
                    result.Error = "Could not get Callback for bRENSAREN";
                    result.Value = "LoadSale";

                    ErrorHelpers.WriteToFile("LoadSale", result, false);
                }
                else
                {
                    m_OperationInProgress.Reset();
                    callback.LoadSales();
                    MinimizeMe();
                    result.Success = true;
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.UpdateResultWithError(23023, exc, ref result);
            }
            return result;
        }

        public GenericResult LoadLAdmin()
        {
            try
            {
                IWinWebCallback callback = GetCallBack("bRENSAREN");
                if (callback == null)
                {
                    result.Success = false;
                    result.ErrorCode = 23024;
                    result.Error = "Could not get Callback for bRENSAREN";
                    result.Value = "LoadLAdmin";

                    ErrorHelpers.WriteToFile("LoadAdmin", result, false);
                }
                else
                {
                    callback.LoadLAdmin();
                    result.Success = true;
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.UpdateResultWithError(23044, exc, ref result);
            }
            return result;
        }

        #endregion

        #region IWinWeb Members

        public void Register(string path)
        {
            IWinWebCallback callback = OperationContext.Current.GetCallbackChannel<IWinWebCallback>();
            ErrorHelpers.WriteDebugToFile("Register#Entered" +
                "#path=" + path + 
                "#CALLBACK_HASH=" + callback.GetHashCode() +
                "WEBC_HASH=" + GetHashCode(), false);
            if (!m_LoadedProcess.ContainsKey(path))
            {
                GenericResult g = new GenericResult();
                g.Success = false;
                g.ErrorCode = 23045;
                g.Error = "Loaded Process does not contain key";
                g.Value = path;

                ErrorHelpers.WriteToFile("Register", g, false);
                return;
            }
            m_LoadedProcess[path].Callback = callback;
            var clientChannel = (IClientChannel)callback;
            clientChannel.Faulted +=
                new EventHandler(ChanelEndedOrFaulted);
           OperationContext.Current.OperationCompleted +=
                new EventHandler(Current_OperationCompleted);
            
        }

        void Current_OperationCompleted(object sender, EventArgs e)
        {
            OperationContext.Current.OperationCompleted -= Current_OperationCompleted;
            m_RegistrationInProgress.Set();
        }

        public void Finished(GenericResult genericRes)
        {
            ErrorHelpers.WriteDebugToFile("Finished#Entered#WEBC_HASH=" + GetHashCode().ToString(), false);
            ErrorHelpers.WriteToFile("Finished", genericRes, false);
            result = genericRes;

            if (m_OnClientMessage != null)
            {
                ErrorHelpers.WriteDebugToFile("Finished#m_OnClientMessage_Before", false);
                m_OnClientMessage.Invoke(genericRes);
                ErrorHelpers.WriteDebugToFile("Finished#m_OnClientMessage_After", false);
            }

            m_OperationInProgress.Set();
            MaximizeMe();
        }

        #endregion

        private void MaximizeMe()
        {
            if (mainWindow != null)
            {
                mainWindow.Visible = true;
                mainWindow.Activate();
            }
        }

        private void MinimizeMe()
        {
            if (mainWindow != null)
            {
                mainWindow.Visible = false;
            }
        }

        private IWinWebCallback GetCallBack(string pName)
        {
            ErrorHelpers.WriteDebugToFile("GetCallBack#Entered", false);
            m_RegistrationInProgress.Reset();
            bool notIsTimeOut = true;
            bool isInit = DoProcessInit(pName);

            if (!isInit)
            {
                throw new Exception("Failed to start process " + pName);
            }
            try
            {
                notIsTimeOut = m_RegistrationInProgress.WaitOne(m_InitTimeOut);
                if (!notIsTimeOut)
                {

                    if (m_ProcessDictionary[pName].ExeProcess != null && !m_ProcessDictionary[pName].ExeProcess.HasExited)
                        m_ProcessDictionary[pName].ExeProcess.Kill();

                    throw new Exception("Process " + pName + " did not register in a timely fashion.");
                }
                IWinWebCallback clientCallback;
                clientCallback = m_ProcessDictionary[pName].Callback;
                if (clientCallback != null)
                {
                    ErrorHelpers.WriteDebugToFile("GetCallBack#CALLBACK_HASH=" + clientCallback.GetHashCode().ToString(), false);
                }
                else
                {
                    ErrorHelpers.WriteDebugToFile("GetCallBack#NULL", false);
                }
                return m_ProcessDictionary[pName].Callback;
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }

        private bool DoProcessInit(string processName)
        {
            ErrorHelpers.WriteDebugToFile("DoProcessInit#Entered", false);
            if (!m_ProcessDictionary.ContainsKey(processName))
            {
                throw new Exception("Process dictionary does not contain path to process name " + processName);
            }
            if (m_ProcessDictionary[processName].ExeProcess != null && !m_ProcessDictionary[processName].ExeProcess.HasExited)
            {
                bool reconnectStatus = true;
                ErrorHelpers.WriteDebugToFile("DoProcessInit#ProcessExists", false);
                if (m_ProcessDictionary[processName].Callback != null)
                {
                    ErrorHelpers.WriteDebugToFile("DoProcessInit#CallbackExists", false);
                    m_RegistrationInProgress.Set();
                }
                else
                {

                    NetNamedPipeBinding namedPipesClient = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                    namedPipesClient.ReceiveTimeout = new TimeSpan(24, 0, 0);
                    EndpointAddress epaddress = new EndpointAddress("net.pipe://localhost/WinReconnect/" + m_ProcessDictionary[processName].Port);

                    IWinReconnect reconnectClient = ChannelFactory<IWinReconnect>.CreateChannel(namedPipesClient, epaddress);
                    ErrorHelpers.WriteDebugToFile("WinReconnect Channel Factory Created, Port: " + m_ProcessDictionary[processName].Port, false);

                    //We need to unregister because the process may not shut down properly.
                    m_ProcessDictionary[processName].ExeProcess.Exited -= new EventHandler(ProcessExited);
                    ErrorHelpers.WriteDebugToFile("DoProcessInit#reconnectClient.Reconnect_Before", false);
                    reconnectStatus = reconnectClient.Reconnect(m_ContextID);
                    ErrorHelpers.WriteDebugToFile("DoProcessInit#reconnectClient.Reconnect_After=" + reconnectStatus, false);

                    if (reconnectStatus)
                        m_ProcessDictionary[processName].ExeProcess.Exited += new EventHandler(ProcessExited);
                    else
                    {
                        ProcessExited(m_ProcessDictionary[processName].ExeProcess, new EventArgs());
                        Thread.Sleep(5000);
                        m_RegistrationInProgress.Reset();
                    }
                }
                if (reconnectStatus)
                {
                    return true;
                }
            }
            try
            {
                ErrorHelpers.WriteDebugToFile("DoProcessInit#StartProcess", false);
                MyWindow.RECT rcWindow = mainWindow.GetInfo().rcWindow;
                string args = " /port:" + m_NamedPipePort +
                    " /contextid:" + m_ContextID +
                                " /username:" + m_UserName +
                    " /password:" + m_Password +
                    " /left:" + rcWindow.Left +
                    " /top:" + rcWindow.Top +
                    " /right:" + rcWindow.Right +
                    " /bottom:" + rcWindow.Bottom +
                    " /silent" +
                    " /ServerPID:" + mainWindow.Process;

                ProcessExecutable processInfo = m_ProcessDictionary[processName];

                if (m_LoadedProcess.ContainsKey(processInfo.Path) == false)
                {
                    ErrorHelpers.WriteDebugToFile("DoProcessInit#NotLoaded", false);
                    Process process = Process.Start(new ProcessStartInfo(processInfo.Path, args) { WorkingDirectory = Path.GetDirectoryName(processInfo.Path) });
                    m_ProcessDictionary[processName].ExeProcess = process;
                    m_ProcessDictionary[processName].ProcessId = process.Id;
                    m_LoadedProcess[processInfo.Path] = m_ProcessDictionary[processName];
                    m_ProcessDictionary[processName].ExeProcess.EnableRaisingEvents = true;
                    m_ProcessDictionary[processName].ExeProcess.Exited += new EventHandler(ProcessExited);
                }
                else
                {
                    ErrorHelpers.WriteDebugToFile("DoProcessInit#AlreadyLoaded", false);
                    BaseProcessExecutable loadedProcessInfo = m_LoadedProcess[processInfo.Path];
                    processInfo.ExeProcess = loadedProcessInfo.ExeProcess;
                    processInfo.ProcessId = loadedProcessInfo.ExeProcess.Id;
                    processInfo.Callback = loadedProcessInfo.Callback;
                }
                
                return true;
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                NotifyServer(ClientResponse.ClientError, false, exc.Message, false);
                return false;
            }
        }

        private void NotifyServer(ClientResponse res, bool sucess, string error, bool notifyByEvent)
        {
            ErrorHelpers.WriteDebugNotifyToFile(res, sucess, error, notifyByEvent, "NotifyServer#Entered", false);
            try
            {
                result.Value = res.ToString();
                result.Success = sucess;
                if (res == ClientResponse.ServerAlreadyInitialized)
                {
                    result.ErrorCode = 23018;
                }
                result.Error = error;
            }
            catch (Exception exc)
            {
                ErrorHelpers.UpdateResultWithError(23025, exc, ref result);
            }
            finally
            {
                if (!notifyByEvent)
                {
                    ErrorHelpers.WriteDebugToFile("NotifyServer#Maximize", false);
                    MaximizeMe();
                    m_OperationInProgress.Set();
                    m_RegistrationInProgress.Reset();
                }
                else
                {
                    if (s_OnServerMessage != null)
                    {
                        ErrorHelpers.WriteDebugToFile("NotifyServer#s_OnServerMessage_Before", false);
                        s_OnServerMessage.Invoke(result);
                        ErrorHelpers.WriteDebugToFile("NotifyServer#s_OnServerMessage_After", false);
                    }
                }
            }
        }

        void ProcessExited(object sender, EventArgs e)
        {
            ErrorHelpers.WriteDebugToFile("ProcessExited#Entered#WEBC_HASH=" + GetHashCode().ToString(), false);
            ClientResponse response = ClientResponse.ClientProcessExited;

            if(result != null)
            {
                if(result.Value == ClientResponse.ClientProcessEnded.ToString())
                {
                    response = ClientResponse.ClientProcessEnded;
                }
            }
            try
            {
                int id = ((Process)sender).Id;
                ICollection executables = m_ProcessDictionary.Values;

                foreach (ProcessExecutable p in executables)
                {
                    if (p.ProcessId == id)
                    {
                        if (p.Callback != null)
                        {
                            IClientChannel clientChannel = (IClientChannel)p.Callback;

                            if (clientChannel.State == CommunicationState.Opened)
                            {
                                try
                                {
                                    ErrorHelpers.WriteDebugToFile("ProcessExited#clientChannel.Close_Before", false);
                                    clientChannel.Close();
                                    ErrorHelpers.WriteDebugToFile("ProcessExited#clientChannel.Close_After", false);
                                }
                                catch (Exception exc)
                                {
                                    ErrorHelpers.WriteToFile(exc, false);
                                    NotifyServer(response, false, exc.Message, false);
                                }
                            }
                        }
                        p.Callback = null;
                        m_Initialized = false;
                        p.ProcessId = 0;
                        m_LoadedProcess.Remove(p.Path);
                        p.ExeProcess = null;
                        NotifyServer(response, false, response.ToString(), true);
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                NotifyServer(response, false, exc.Message, false);
            }
            // The waiting call goes on only after the script has the server event, so the two do
            // not write the shared result at once.
            m_RegistrationInProgress.Set();
            ErrorHelpers.WriteDebugToFile("ProcessExited#Exited", false);
        }

        void ChanelEndedOrFaulted(object sender, EventArgs e)
        {

            ErrorHelpers.WriteDebugToFile("ChanelEndedOrFaulted#Entered", false);
            Process clientProcess = null;
            try
            {
                IWinWebCallback faultedOrClosedChannel = (IWinWebCallback)sender;
                ICollection executables = m_ProcessDictionary.Values;

                foreach (ProcessExecutable p in executables)
                {
                    if (p.Callback != null && p.Callback.Equals(faultedOrClosedChannel))
                    {
                        try
                        {
                            if (faultedOrClosedChannel != null)
                            {
                                IClientChannel clientChannel = (IClientChannel)faultedOrClosedChannel;

                                if (clientChannel.State == CommunicationState.Opened)
                                {
                                    ErrorHelpers.WriteDebugToFile("ChanelEndedOrFaulted#clientChannel.Close_Before", false);
                                    clientChannel.Close();
                                    ErrorHelpers.WriteDebugToFile("ChanelEndedOrFaulted#clientChannel.Close_After", false);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            ErrorHelpers.WriteToFile(exc, false);
                            NotifyServer(ClientResponse.ChanelFaulted, false, exc.Message, false);
                        }

                        m_LoadedProcess.Remove(p.Path);

                        clientProcess = p.ExeProcess;
                        p.ExeProcess = null;
                        p.ProcessId = 0;
                        
                        clientProcess.Close();

                        clientProcess = null;
                        m_Initialized = false;
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                try
                {
                    clientProcess.Kill();
                }
                catch (Exception exc1)
                {
                    ErrorHelpers.WriteToFile(exc1, false);
                }
            }
            finally
            {
                NotifyServer(ClientResponse.ChanelFaulted, false, ClientResponse.ChanelFaulted.ToString(), false);
            }
        }

        private int OpenNamedPipeHost(int portOffset)
        {
            int currentPort;

            // Try 5 times
            for (int i = 0; i < 5; i++)
            {
                currentPort = GetNextAvailablePort(portOffset);
                portOffset = currentPort;

                if (StartServiceHost(currentPort)) return currentPort;
            }

            return -1;
        }

        private bool StartServiceHost(int port)
        {
            try
            {
                host = new ServiceHost(GetType(), new Uri("net.pipe://localhost/WinWeb/" + port));

                NetNamedPipeBinding namedPipesConnector = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);

                namedPipesConnector.ReceiveTimeout = new TimeSpan(24, 0, 0);

                host.AddServiceEndpoint(typeof(IWinWeb), namedPipesConnector, "");
                host.CloseTimeout = new TimeSpan(100);

                host.Open();                
                ErrorHelpers.WriteDebugToFile("WinWeb Service Host Started, Port: " + port +
                     ", HOST_HASH=" + host.GetHashCode().ToString(), false);
                return true;
            }
            catch (Exception exc)
            {
                ErrorHelpers.WriteToFile(exc, false);
                return false;
            }
        }

        private int GetNextAvailablePort(int portOffset)
        {
            if (m_PipePortSeed > portOffset)
            {
                portOffset += m_PipePortSeed;
            }
            else
            {
                portOffset += m_PipePortSecondaryOffset;
            }
            return portOffset;
        }

        private bool IsNewRequest(string mutexId)
        {
            try
            {
                m_WebConnectorSemaphore = Semaphore.OpenExisting(mutexId);
                return false;
            }
            catch
            {
                m_WebConnectorSemaphore = new Semaphore(1, 1, mutexId);
                return true;
            }
        }

        private int? GetTSSessionId()
        {
            try
            {
                return System.Diagnostics.Process.GetCurrentProcess().SessionId;
            }
            catch
            {
                return null;
            }
        }

        #region COM Registration

        [ComRegisterFunction]
        public static void RegisterClass(string regKey)
        {
            ErrorHelpers.WriteDebugToFile("RegisterClass=" + regKey, false);
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it

            Registry.ClassesRoot.CreateSubKey(regKey.Substring(18) + ActiveXRegistryConstants.IMPLEMENT_CATEGORIES + ActiveXRegistryConstants.SAFE_FOR_SCRIPTING);
            Registry.ClassesRoot.CreateSubKey(regKey.Substring(18) + ActiveXRegistryConstants.IMPLEMENT_CATEGORIES + ActiveXRegistryConstants.SAFE_FOR_INITIALIZATION);
        }

        [ComUnregisterFunction]
        public static void UnregisterClass(string regKey)
        {
            Registry.ClassesRoot.DeleteSubKey(regKey.Substring(18) + ActiveXRegistryConstants.IMPLEMENT_CATEGORIES + ActiveXRegistryConstants.SAFE_FOR_SCRIPTING);
            Registry.ClassesRoot.DeleteSubKey(regKey.Substring(18) + ActiveXRegistryConstants.IMPLEMENT_CATEGORIES + ActiveXRegistryConstants.SAFE_FOR_INITIALIZATION);
        }

        #endregion

        [ComVisible(true)]
        public IObjectSafetyRetVals GetInterfaceSafetyOptions(ref Guid riid, out IObjectSafetyOpts supportedOpts,
            out IObjectSafetyOpts enabledOpts)
        {
            supportedOpts =
                IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER |
                IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_DATA;
            enabledOpts =
                IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_CALLER |
                IObjectSafetyOpts.INTERFACESAFE_FOR_UNTRUSTED_DATA;

            return IObjectSafetyRetVals.S_OK;
        }

        [ComVisible(true)]
        public IObjectSafetyRetVals SetInterfaceSafetyOptions(ref Guid riid, IObjectSafetyOpts optsMask,
               IObjectSafetyOpts enabledOpts)
        {
            return IObjectSafetyRetVals.S_OK;
        }
    }
}
