// Stand-in for the message-client SDK, which can't be had here. It does the SDK's work for the
// members the plugin calls: messages are saved as JSON files in FolderPath, and a Quartz job on the
// client's own scheduler posts them to the web service and deletes each one that was answered 2xx.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Torritix.Pla.P1.MessageClient.Exceptions;

namespace Torritix.Pla.P1.MessageClient.Exceptions
{
    /// <summary>A message could not be saved in the configured folder.</summary>
    public class FolderPathException : Exception
    {
        public FolderPathException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>A request through the configured proxy failed.</summary>
    public class ProxySettingException : Exception
    {
        public ProxySettingException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Torritix.Pla.P1.MessageClient
{
    public enum SDKLogLevel
    {
        Debug
    }

    /// <summary>The SDK's own log settings; held, not used by this stand-in.</summary>
    public class SDKLogConfiguration
    {
        public SDKLogLevel LogLevel { get; set; }
        public int FileSizeLimitInBytes { get; set; }
        public int RetainedFileCountLimit { get; set; }
    }

    public class ProxySettings
    {
        /// <summary>The proxy the posts go through; null for none.</summary>
        public IWebProxy Proxy { get; set; }
    }

    public class MessageClientConfiguration
    {
        public string ApiKey { get; set; }
        public string SecretKey { get; set; }
        public string ApplicationVersion { get; set; }
        public string FolderPath { get; set; }
        /// <summary>Seconds a post may take.</summary>
        public int Timeout { get; set; }
        public ProxySettings UserProxy { get; set; }
        public string WebSvcEndPoint { get; set; }
        public SDKLogConfiguration SDKLogConfig { get; set; }

        public bool IsValidConfiguration =>
            !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(SecretKey) && !string.IsNullOrWhiteSpace(FolderPath)
            && Uri.TryCreate(WebSvcEndPoint, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && Timeout > 0;
    }

    public class ExceptionReachedEventArgs : EventArgs
    {
        public ExceptionReachedEventArgs(Exception exceptionDetails)
        {
            ExceptionDetails = exceptionDetails;
        }

        public Exception ExceptionDetails { get; }
    }

    /// <summary>
    /// Saves messages in the configured folder and sends them to the web service on its own Quartz
    /// scheduler; errors are reported through ExceptionEvent, not thrown.
    /// </summary>
    public class QueueMessageClient : IDisposable, IJobListener
    {
        #region Private Variables

        private const int SendIntervalSeconds = 2;
        private static long _sequence;

        private readonly MessageClientConfiguration _configuration;
        private readonly string _secretKey;
        private readonly HttpClient _httpClient;
        private readonly IScheduler _scheduler;

        #endregion

        #region Constructors

        private QueueMessageClient(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            _configuration = configuration;
            _secretKey = decryptionCallback == null ? configuration.SecretKey : decryptionCallback(configuration.SecretKey);
            var proxy = configuration.UserProxy?.Proxy;
            _httpClient = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null })
            {
                Timeout = TimeSpan.FromSeconds(configuration.Timeout)
            };
            _scheduler = new StdSchedulerFactory(new NameValueCollection
            {
                ["quartz.scheduler.instanceName"] = Guid.NewGuid().ToString(),
                ["quartz.threadPool.threadCount"] = "1"
            }).GetScheduler().GetAwaiter().GetResult();
            _scheduler.ListenerManager.AddJobListener(this, GroupMatcher<JobKey>.AnyGroup());
        }

        /// <summary>A new client with its own scheduler; the callback, when given, turns the secret key into the one that is sent.</summary>
        public static QueueMessageClient GetInstance(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            return new QueueMessageClient(configuration, decryptionCallback);
        }

        #endregion

        public event EventHandler<ExceptionReachedEventArgs> ExceptionEvent;

        #region Messages

        public Task HeartbeatAsync()
        {
            return Save("Heartbeat", null, null);
        }

        public Task LogEventAsync(string tag, List<KeyValuePair<string, string>> eventValue)
        {
            return Save("Event", tag, eventValue);
        }

        /// <summary>Posts a ping at once; a failure is reported, not thrown.</summary>
        public async Task OneTimePingAsync()
        {
            try
            {
                await PostAsync(Serialize("Ping", null, null));
            }
            catch (Exception e)
            {
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(e));
            }
        }

        private Task Save(string kind, string tag, List<KeyValuePair<string, string>> values)
        {
            var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Interlocked.Increment(ref _sequence):D10}.json";
            try
            {
                File.WriteAllText(Path.Combine(_configuration.FolderPath, name), Serialize(kind, tag, values));
            }
            catch (Exception e)
            {
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(new FolderPathException($"Could not save the message in {_configuration.FolderPath}", e)));
            }
            return Task.CompletedTask;
        }

        private string Serialize(string kind, string tag, List<KeyValuePair<string, string>> values)
        {
            return JsonSerializer.Serialize(new
            {
                Kind = kind,
                Tag = tag,
                Values = values?.Select(pair => new { pair.Key, pair.Value }),
                _configuration.ApplicationVersion,
                Time = DateTime.UtcNow
            });
        }

        /// <summary>Posts one message; a failed request through a proxy throws a ProxySettingException.</summary>
        private async Task PostAsync(string message)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, _configuration.WebSvcEndPoint)
            {
                Content = new StringContent(message, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Api-Key", _configuration.ApiKey);
            request.Headers.Add("X-Secret-Key", _secretKey);
            try
            {
                using var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e) when (_configuration.UserProxy?.Proxy?.IsBypassed(request.RequestUri) == false)
            {
                throw new ProxySettingException("The request through the proxy failed", e);
            }
        }

        /// <summary>Posts the saved messages, oldest first, deleting each one once it was answered.</summary>
        private async Task SendSavedAsync()
        {
            foreach (var file in Directory.GetFiles(_configuration.FolderPath, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                await PostAsync(File.ReadAllText(file));
                File.Delete(file);
            }
        }

        #endregion

        #region Scheduling

        /// <summary>Sends the saved messages now, then every few seconds.</summary>
        public void ScheduleStart()
        {
            var job = JobBuilder.Create<SendJob>().Build();
            job.JobDataMap.Put(nameof(QueueMessageClient), this);
            var trigger = TriggerBuilder.Create().StartNow()
                .WithSimpleSchedule(schedule => schedule.WithIntervalInSeconds(SendIntervalSeconds).RepeatForever()).Build();
            _scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
            _scheduler.Start().GetAwaiter().GetResult();
        }

        public void ScheduleStop()
        {
            _scheduler.Standby().GetAwaiter().GetResult();
        }

        public void Clear()
        {
            _scheduler.Clear().GetAwaiter().GetResult();
        }

        /// <summary>The scheduled job: posts the client's saved messages.</summary>
        [DisallowConcurrentExecution]
        private class SendJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                return ((QueueMessageClient)context.MergedJobDataMap[nameof(QueueMessageClient)]).SendSavedAsync();
            }
        }

        string IJobListener.Name => nameof(QueueMessageClient);

        Task IJobListener.JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken) => Task.CompletedTask;

        Task IJobListener.JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken) => Task.CompletedTask;

        /// <summary>Hands a job's failure, as Quartz wraps it, to ExceptionEvent.</summary>
        Task IJobListener.JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken)
        {
            if (jobException != null)
            {
                ExceptionEvent?.Invoke(this, new ExceptionReachedEventArgs(jobException));
            }
            return Task.CompletedTask;
        }

        #endregion

        public void Dispose()
        {
            _scheduler.Shutdown().GetAwaiter().GetResult();
            _httpClient.Dispose();
        }
    }
}
