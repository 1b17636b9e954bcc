/*
 * An agent plugin that receives telemetry as tagged key/value lists and hands it to a
 * PlatinumProvider for upload. InitializePlugin only marks the plugin active. Uploading becomes
 * possible only after InitializePlatinumUploadProvider builds a provider from the API key, secret
 * and endpoint, using a TelemetryStore folder under the agent data directory. UploadTelemetryData
 * turns each call into a ComplexEvent and uploads it synchronously. One lock object is held around
 * provider replacement, each upload and disposal, and it is also handed down to the client, which
 * takes it again when restarting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload
{
    /// <summary>
    /// Platinum upload plugin.
    /// </summary>
    [PluginInfo(Name = PluginName, Version = PluginVersion, Id = PluginId)]
    public class PlatinumUploadPlugin : Common.DataObjects.TrustedDevicePluginBase, Common.Interfaces.IPlatinumUploadPlugin
    {
        #region Private Variables

        /// <summary>
        /// Null until InitializePlatinumUploadProvider succeeds, and again after Dispose or a
        /// rebuild that fails;
        /// IsPlatinumProviderReady reads this field as the readiness flag.
        /// </summary>
        private Interfaces.IPlatinumProvider _platinumProvider;
        /// <summary>
        /// Null when the agent-only constructor is used. It is passed to each new provider, and
        /// null there means the client keeps its own default wrapper.
        /// </summary>
        private readonly Interfaces.IQueueMessageClient _queueMessageClient;

        /// <summary>
        /// Parsed from PluginId; the Guid constructor accepts the braced form.
        /// </summary>
        private readonly Guid _pluginGuid = new Guid(PluginId);
        #endregion

        #region Constructors / Destructors

        /// <summary>
        /// Unlike the agent-only constructor, this one keeps the supplied queue client but neither
        /// sets PluginGuid nor writes the creation log entry.
        /// </summary>
        public PlatinumUploadPlugin(IAgent agent, Common.ILogHelper log, Interfaces.IQueueMessageClient queueMessageClient = null) : base(agent, new Guid(PluginId), log, PluginLogId)
        {
            string pluginVersion;

            try
            {
                // The version is the file version of this assembly. A failure is logged and
                // rethrown, so no plugin is created.
                pluginVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception e)
            {
                LogHelper.LogException("Failed to initialize plugin", e);
                throw;
            }

            // PluginVersion holds the file version read above, while PluginApiVersion holds the
            // constant "1.0". The file version is what reaches the SDK as the application version.
            PluginInfo = new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = _pluginGuid,
                PluginVersion = pluginVersion,
                PluginApiVersion = PluginVersion,
                PluginDescription = Resources.PluginDescriptionPlatinumUpload,
                PluginState = Resources.ManagerStateActive,
                PoliciesEnforced = true,
                PluginEnabled = true
            };

            _queueMessageClient = queueMessageClient;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlatinumUploadPlugin"/> class.
        /// </summary>
        /// <param name="agent">Agent aka DCA.</param>
        public PlatinumUploadPlugin(IAgent agent) : base(agent, new Guid(PluginId), null, PluginLogId)
        {
            string pluginVersion;

            try
            {
                pluginVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            catch (Exception e)
            {
                LogHelper.LogException("Failed to initialize plugin", e);
                throw;
            }

            PluginInfo = new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = _pluginGuid,
                PluginVersion = pluginVersion,
                PluginApiVersion = PluginVersion,
                PluginDescription = Resources.PluginDescriptionPlatinumUpload,
                PluginState = Resources.ManagerStateActive,
                PoliciesEnforced = true,
                PluginEnabled = true
            };

            PluginGuid = _pluginGuid;

            // first logging point for log viewer.
            LogHelper.LogDebug("Plugin Created.");
        }
        #endregion

        #region Public Variables

        /// <summary>
        /// These are compile-time constants because the PluginInfo attribute requires them.
        /// </summary>
        public const string PluginName = "Platinum Upload Plugin";
        public const string PluginVersion = "1.0";
        public const string PluginId = "{7D3E6C00-44C9-442B-AF59-C24B12F44D22}";
        /// <summary>
        /// Also used as the thread name, for per-thread log filtering.
        /// </summary>
        public const string PluginLogId = "PU";

        #endregion                      // Public Variables

        #region Public Functions

        /// <summary>Initializes the plugin.  (Called to bring the plugin out of its manufacturing/uninitialized state prior to using it the first time.)</summary>
        public override void InitializePlugin()
        {
            // Sets state only; no provider exists until InitializePlatinumUploadProvider succeeds.
            InvokeFunction(() =>
        {
            LogHelper.LogDebug("Platinum Upload Plugin - InitializePlugin called!");
            SetManagerState(ManagerState.Active);
            IsPluginInitialized = true;
        });
    }

    /// <summary>Deinitializes the plugin called just before the plugin is unloaded from the PluginManager (and likely then removed from memory).</summary>
    public override void StopPlugin()
    {
        InvokeFunction(() =>
        {
            LogHelper.LogDebug("StopPlugin - (begin)");
            
            LogHelper.LogDebug("StopPlugin - Stopping processing thread");
            // The provider is not released here; Dispose releases it.
            StopThread();
            LogHelper.LogDebug("StopPlugin - Processing thread stopped");

            IsPluginStopped = true;
            LogHelper.LogDebug("StopPlugin - (end)");
        },
        delegate
        {
            SetManagerState(ManagerState.Unitialized);
        });
    }


        #endregion                  // Public Functions

        #region Public Functions

        /// <summary>
        /// Returns false with no change when any argument is null or blank, so an existing provider
        /// stays in use. Otherwise it replaces the provider and sends one ping. Exceptions from
        /// building the provider pass into InvokeFunction.
        /// </summary>
        public bool InitializePlatinumUploadProvider(string apiKey, string secretKey, string endpointLocation)
        {
            return InvokeFunction(() =>
            {
                if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(secretKey) || string.IsNullOrWhiteSpace(endpointLocation))
                {
                    LogHelper.LogInfo("InitializePlatinumUploadProvider - Telemetry Opt out due to missing initialization parameters");
                    return false;
                }

                LogHelper.LogTrace("InitializePlatinumUploadProvider - (begin)");

                ThreadName = PluginLogId; // Used for log per thread filtering

                // While the thread is aborting, nothing is rebuilt, and the result reports whether
                // an earlier provider exists.
                if (!ThreadAborting)
                {
                    var path = GetTelemetryPath();

                    // If GetTelemetryPath failed it returned an empty string, and
                    // Directory.CreateDirectory then throws ArgumentException.
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }

                    LogHelper.LogTrace($"Saving events to {path}");
                    LogHelper.LogTrace($"Reporting events against version: {PluginInfo.PluginVersion}");

                    var onBoarding = new DataModel.Onboarding
                    {
                        ApiKey = apiKey,
                        ApiSecret = secretKey,
                        EndpointUrl = endpointLocation
                    };

                    lock (_uploadLock)
                    {
                        // A previous provider is disposed first, which releases its client and
                        // scheduled work, and also a queue client that both providers share.
                        _platinumProvider?.Dispose();
                        // Cleared before construction so that, if the constructor throws, the
                        // field does not still point at the disposed provider.
                        _platinumProvider = null;

                        // Passing the field by ref hands over this same lock object.
                        // PlatinumClient.Restart takes it again on this thread, and because
                        // Monitor locks are reentrant this does not deadlock.
                        _platinumProvider = new DataModel.PlatinumProvider(onBoarding, path, PluginInfo.PluginVersion, LogHelper, ref _uploadLock, _queueMessageClient);
                    }

                    // Runs outside the lock and blocks until the ping call completes. It does
                    // nothing if the client failed to get an SDK instance.
                    _platinumProvider.SendOneTimePing();
                }

                LogHelper.LogTrace("InitializePlatinumUploadProvider - (end)");

                // True whenever a provider exists at this point.
                return _platinumProvider != null;
            });
        }

        #endregion Public Functions

        #region IPlatinumUpload Functions

        [Common.DataObjects.ExceptionHandling(IgnoreExceptionTesting = true)]
        public bool IsPlatinumProviderReady()
        {
            return _platinumProvider != null;
        }

        public bool UploadTelemetryData(string tag, List<KeyValuePair<string, string>> complexData, bool sendHeartBeat)
        {
            // Returns false without sending when no provider exists. Otherwise it returns true
            // once the upload returns, even if the client skipped the upload for lack of an SDK
            // instance. Example: tag "x" with [("k","v")] becomes ComplexEvent(EventTag("x"),
            // [("k","v")]) and reaches LogEventAsync("x", [("k","v")]).
            return InvokeFunction(() =>
            {
                if (!IsPlatinumProviderReady())
                {
                    LogHelper.LogWarning($"UploadTelemetryData - Skipping data upload of \"{tag}\" since the Platinum SDK hasn't been initialized yet");
                    return false;
                }

                // Serializes uploads with each other and with provider replacement and disposal.
                lock (_uploadLock)
                {
                    LogHelper.LogTrace($"UploadTelemetryData - begin - tag : {tag}");
                    var platinumEvent = new DataModel.ComplexEvent(new DataModel.EventTag(tag), complexData);
                    _platinumProvider.UploadData(platinumEvent, sendHeartBeat);
                    LogHelper.LogTrace("UploadTelemetryData - end");
                }

                return true;
            });
        }

        #endregion IPlatinumUpload Functions

        #region Private Functions

        /// <summary>
        /// Returns AgentDataDirectory combined with "TelemetryStore". If Path.Combine throws, for
        /// example on a null directory, it logs and returns an empty string.
        /// </summary>
        private string GetTelemetryPath()
        {
            string path = string.Empty;

            try
            {
                path = Path.Combine(Agent.AgentDataDirectory, "TelemetryStore");
            }
            catch(Exception e)
            {
                LogHelper.LogException("InitializePlatinumUploadProvider - Exception occurred", e);
            }
            return path;
        }
        #endregion                      // Private Functions

        #region IDisposable Functions

        /// <summary>
        /// Guards Dispose so the provider is released at most once.
        /// </summary>
        private bool _disposedValue;
        /// <summary>Disposes of resources associated with this objects.</summary>
        /// <param name="disposing">True if called via Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose of managed resources here if Dispose; under the upload lock, so an
                    // upload under way ends first.
                    lock (_uploadLock)
                    {
                        if (_platinumProvider != null)
                        {
                            _platinumProvider.Dispose();
                            _platinumProvider = null;
                        }
                    }
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Field initializers run before any constructor body, so this object exists before any
        /// method can lock on it. The same object is shared by ref with each provider and its
        /// client.
        /// </summary>
        private object _uploadLock = new object();

        /// <summary>Disposes of resources associated with this objects.</summary>
        [Common.DataObjects.ExceptionHandling(IgnoreExceptionTesting = true)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion                      // IDisposable Functions
    }
}
