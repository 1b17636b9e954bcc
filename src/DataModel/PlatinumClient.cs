/*
 * Configures and runs the SDK message client, and exposes heartbeat, event and one-time ping
 * calls. Initialize builds a MessageClientConfiguration from the onboarding values, proxy and
 * output folder, then validates it. Restart then stops any existing client, gets a new one,
 * subscribes Client_ExceptionHandler and starts its scheduler. The exception handler can stop the
 * scheduler, or rebuild the proxy and restart, so the configuration is kept in _configuration for
 * reuse. Restart runs under the lock object passed into Initialize, and the three send methods do
 * nothing while no client instance exists.
 */
using Torritix.Pla.P1.MessageClient;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.DataObjects;
using Torritix.TrustedDevice.Common.Helpers;
using Torritix.TrustedDevice.Common.Interfaces;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    public class PlatinumClient : IPlatinumClient
    {
        /// <summary>
        /// This is the default wrapper. It is replaced by the constructor argument, or by a
        /// non-null queueMessageClient passed to Initialize.
        /// </summary>
        private IQueueMessageClient _queueClient = new PlatinumQueueMessageClient();
        /// <summary>
        /// Passed to the SDK as MessageClientConfiguration.Timeout.
        /// </summary>
        private const int TimeoutSeconds = 60;

        private MessageClientConfiguration _configuration;
        private ILogHelper _logHelper;
        private IWebProxyHelper _proxyHelper;
        /// <summary>
        /// Initialize sets this to the caller's lock object. Restart locks on it, so Initialize
        /// must run before any restart.
        /// </summary>
        private object _uploadLock;

        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes, the size limit given for each SDK log file.
        /// </summary>
        private const int PlatinumSdkLogFileSizeInBytes = 5 * 1024 * 1024; //5MB
        private const int PlatinumSdkRetainedLogFileCountLimit = 5;

        public PlatinumClient(IQueueMessageClient queueClient, IWebProxyHelper proxyHelper)
        {
            _queueClient = queueClient;
            _proxyHelper = proxyHelper;
        }
        /// <summary>
        /// Leaves the proxy helper null, so Initialize creates a WebProxyHelper.
        /// </summary>
        public PlatinumClient() { }

        /// <summary>
        /// Returns early when no client instance exists yet, as on the first Restart. Otherwise it
        /// stops the scheduler before clearing.
        /// </summary>
        private void Stop()
        {
            if (_queueClient.GetClient() == null)
            {
                _logHelper.LogTrace("Stop - Platinum SDK client returned null");
                return;
            }

            _queueClient.ScheduleStop();
            _logHelper.LogInfo($"Stop - called Platinum SDK to stop the scheduler");

            _queueClient.Clear();
        }

        /// <summary>
        /// Replaces the client with a fresh instance built from _configuration. C# lock is
        /// reentrant on the same thread, so a caller already holding _uploadLock, such as the
        /// plugin while building a provider, does not block here.
        /// </summary>
        private void Restart()
        {
            lock (_uploadLock)
            {
                Stop();

                // No decryption callback is supplied. The new instance is read back through
                // GetClient.
                _queueClient.GetInstance(_configuration, null);

                if (_queueClient.GetClient() == null)
                {
                    // Logs and returns without throwing, so Initialize still completes. The send
                    // methods then skip their calls.
                    _logHelper.LogError("GetInstance returned a null client.");
                    return;
                }

                // The handler is subscribed only on the new instance; Stop has already stopped and
                // cleared the old one.
                _queueClient.GetClient().ExceptionEvent += Client_ExceptionHandler;
                
                _queueClient.ScheduleStart();
                _logHelper.LogInfo($"Restart - called Platinum SDK to start the scheduler");
            }
        }

        /// <summary>
        /// Stores the logger and lock before anything uses them. If the built configuration is
        /// invalid it throws before any client is started.
        /// </summary>
        public void Initialize(IOnboarding onboarding, string outputPath, string appVersion, ILogHelper logHelper, ref object uploadLock, IQueueMessageClient queueMessageClient = null)
        {
            _logHelper = logHelper;
            _uploadLock = uploadLock;
            if (queueMessageClient != null)
            {
                _queueClient = queueMessageClient;
            }

            if (_proxyHelper == null)
            {
                _proxyHelper = new WebProxyHelper(_logHelper);
            }

            // The proxy is read here and again on every ResetClientProxy.
            ProxySettings userProxy = GetProxy();

            _configuration = new MessageClientConfiguration
            {
                ApiKey = onboarding.ApiKey,
                ApplicationVersion = appVersion,
                FolderPath = outputPath,
                SecretKey = onboarding.ApiSecret,
                Timeout = TimeoutSeconds,
                UserProxy = userProxy,
                WebSvcEndPoint = onboarding.EndpointUrl,
                SDKLogConfig = new SDKLogConfiguration
                {
                    LogLevel = SDKLogLevel.Debug,
                    FileSizeLimitInBytes = PlatinumSdkLogFileSizeInBytes,
                    RetainedFileCountLimit = PlatinumSdkRetainedLogFileCountLimit
                }
            };

            ValidateConfiguration();

            Restart();

            _logHelper.LogTrace("Event system client initialization complete.");
        }

        /// <summary>
        /// The type checks use exact equality, so subclasses of these exceptions fall through to
        /// the logging branch. Example: a JobExecutionException wrapping a SchedulerException that
        /// wraps a ProxySettingException takes the third branch and rebuilds the proxy.
        /// </summary>
        private void Client_ExceptionHandler(object sender, ExceptionReachedEventArgs e)
        {
            _logHelper.LogTrace($"Client_ExceptionHandler - (begin)");
            _logHelper.LogWarning($"Threw {e.ExceptionDetails}");

            // These types of exceptions are errors reported by the SDK, which are potential causes for data loss.
            if (e.ExceptionDetails.GetType() == typeof(FolderPathException))
            {
                // A folder path error only stops the scheduler; nothing here starts it again.
                _queueClient.ScheduleStop();
            }
            else if (e.ExceptionDetails.GetType() == typeof(ProxySettingException))
            {
                // Re-reads the proxy and restarts the client with it.
                ResetClientProxy();
            }
            else if(e.ExceptionDetails.GetType() == typeof(JobExecutionException)
                    && e.ExceptionDetails.InnerException?.GetType() == typeof(SchedulerException)
                    && e.ExceptionDetails.InnerException.InnerException?.GetType() == typeof(ProxySettingException))
            {
                ResetClientProxy();
            }
            else
            {
                _logHelper.LogException("Caught SDK client exception", e.ExceptionDetails);
            }

            _logHelper.LogTrace($"Client_ExceptionHandler - (end)");
        }

        /// <summary>
        /// Logs, then throws a plain Exception that propagates to the caller.
        /// </summary>
        private void ValidateConfiguration()
        {
            if (!_configuration.IsValidConfiguration)
            {
                string message = "Invalid configuration";
                _logHelper.LogError(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Wraps whatever proxy the helper currently reports in a new ProxySettings.
        /// </summary>
        private ProxySettings GetProxy()
        {
            return new ProxySettings
            {
                Proxy = _proxyHelper.GetProxy()
            };
        }

        /// <summary>
        /// Changes only the proxy in the stored configuration; every other setting stays as
        /// Initialize set it.
        /// </summary>
        private void ResetClientProxy()
        {
            _configuration.UserProxy = GetProxy();
            ValidateConfiguration();
            Restart();
        }

        public async Task HeartbeatAsync()
        {
            _logHelper.LogTrace("PlatinumClient - HeartbeatAsync - begin");
            // A null client means Restart failed or has not run, and the heartbeat is then skipped
            // without error.
            if (_queueClient.GetClient() != null)
            {
                await _queueClient.HeartbeatAsync();
            }
            _logHelper.LogTrace("PlatinumClient - HeartbeatAsync - end");
        }

        public async Task LogEventAsync(string tag, List<KeyValuePair<string, string>> eventValue)
        {
            _logHelper.LogTrace($"PlatinumClient - LogEventAsync - begin - tag : {tag}");
            if (_queueClient.GetClient() != null)
            {
                await _queueClient.LogEventAsync(tag, eventValue);
            }
            _logHelper.LogTrace($"PlatinumClient - LogEventAsync - end");
        }

        public async Task OneTimePingAsync()
        {
            _logHelper.LogTrace("PlatinumClient - OneTimePingAsync - (begin)");
            if (_queueClient.GetClient() != null)
            {
                await _queueClient.OneTimePingAsync();
            }
            _logHelper.LogTrace("PlatinumClient - OneTimePingAsync - (end)");
        }

        #region IDisposable Support
        private bool _disposedValue;

        /// <summary>
        /// Runs once; later calls see _disposedValue set and do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose of managed resources here if Dispose
                    if (_queueClient != null)
                    {
                        // Stops and clears the client in the same order Stop uses, then disposes
                        // it and drops the reference.
                        _queueClient.ScheduleStop();
                        _queueClient.Clear();
						_queueClient.Dispose();
                        _queueClient = null;
                    }
                }

                _disposedValue = true;
            }
        }


        [ExceptionHandling(IgnoreExceptionTesting = true)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
