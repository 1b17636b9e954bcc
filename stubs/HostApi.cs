// Stand-in for the host agent's API (the agent that loads plugins), which can't be had here.
// It holds only the types and members that the plugin calls, and does just enough to let it run.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Common.Helpers;

namespace Torritix.Client.Framework.Agent
{
    /// <summary>The host agent as a plugin sees it.</summary>
    public interface IAgent
    {
        string AgentDataDirectory { get; }
    }

    /// <summary>A plain agent on a data folder, handed to the plugin by the example and the tests.</summary>
    public class HostAgent : IAgent
    {
        public HostAgent(string agentDataDirectory)
        {
            AgentDataDirectory = agentDataDirectory;
        }

        public string AgentDataDirectory { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginInfoAttribute : Attribute
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Id { get; set; }
    }

    /// <summary>What the host shows of a plugin.</summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginState { get; set; }
        public bool PoliciesEnforced { get; set; }
        public bool PluginEnabled { get; set; }
    }
}

namespace Torritix.Client.Framework.Common
{
    public enum ManagerState
    {
        Unitialized,
        Active
    }
}

namespace Torritix.TrustedDevice.Common
{
    public interface ILogHelper
    {
        void LogTrace(string message);
        void LogDebug(string message);
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogException(string message, Exception exception);
    }
}

namespace Torritix.TrustedDevice.Common.Interfaces
{
    public interface IWebProxyHelper
    {
        IWebProxy GetProxy();
    }

    /// <summary>The plugin's calls that the host makes.</summary>
    public interface IPlatinumUploadPlugin
    {
        bool InitializePlatinumUploadProvider(string apiKey, string secretKey, string endpointLocation);
        bool IsPlatinumProviderReady();
        bool UploadTelemetryData(string tag, List<KeyValuePair<string, string>> complexData, bool sendHeartBeat);
    }
}

namespace Torritix.TrustedDevice.Common.Helpers
{
    /// <summary>Writes each log line to the console as level, log id and message.</summary>
    public class ConsoleLogHelper : ILogHelper
    {
        private readonly string _logId;

        public ConsoleLogHelper(string logId)
        {
            _logId = logId;
        }

        public void LogTrace(string message) => Write("TRACE", message);
        public void LogDebug(string message) => Write("DEBUG", message);
        public void LogInfo(string message) => Write("INFO", message);
        public void LogWarning(string message) => Write("WARN", message);
        public void LogError(string message) => Write("ERROR", message);
        public void LogException(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

        private void Write(string level, string message)
        {
            Console.WriteLine($"{level} [{_logId}] {message}");
        }
    }

    /// <summary>Hands out the system's proxy.</summary>
    public class WebProxyHelper : Interfaces.IWebProxyHelper
    {
        public WebProxyHelper(ILogHelper logHelper)
        {
        }

        public IWebProxy GetProxy()
        {
            return HttpClient.DefaultProxy;
        }
    }
}

namespace Torritix.TrustedDevice.Common.DataObjects
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExceptionHandlingAttribute : Attribute
    {
        public bool IgnoreExceptionTesting { get; set; }
    }

    /// <summary>Base of the host's plugins: their state, their log and guarded calls.</summary>
    public abstract class TrustedDevicePluginBase
    {
        #region Constructors

        protected TrustedDevicePluginBase(IAgent agent, Guid pluginGuid, ILogHelper logHelper, string logId)
        {
            Agent = agent;
            PluginGuid = pluginGuid;
            LogHelper = logHelper ?? new ConsoleLogHelper(logId);
        }

        #endregion

        #region Properties

        public IAgent Agent { get; }
        public ILogHelper LogHelper { get; }
        public AgentPluginInfo PluginInfo { get; protected set; }
        public Guid PluginGuid { get; protected set; }
        public bool IsPluginInitialized { get; protected set; }
        public bool IsPluginStopped { get; protected set; }
        public string ThreadName { get; protected set; }
        public bool ThreadAborting { get; private set; }

        #endregion

        #region Functions

        public abstract void InitializePlugin();

        public abstract void StopPlugin();

        protected void StopThread()
        {
            ThreadAborting = true;
        }

        protected void SetManagerState(ManagerState state)
        {
            PluginInfo.PluginState = state.ToString();
        }

        /// <summary>Runs the action; an exception is logged and swallowed.</summary>
        protected void InvokeFunction(Action action)
        {
            InvokeFunction(action, null);
        }

        /// <summary>Runs the action, then the final one whatever happened; an exception is logged and swallowed.</summary>
        protected void InvokeFunction(Action action, Action finalAction)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                LogHelper.LogException($"{PluginInfo?.PluginName} - Exception occurred", e);
            }
            finally
            {
                finalAction?.Invoke();
            }
        }

        /// <summary>Returns the function's result; an exception is logged and default is returned.</summary>
        protected T InvokeFunction<T>(Func<T> function)
        {
            T result = default;
            InvokeFunction(() => { result = function(); });
            return result;
        }

        #endregion
    }
}
