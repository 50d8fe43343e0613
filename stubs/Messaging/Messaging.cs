// Stand-in for the maker's unpublished TELTATRO.Messaging packages. Azure Service Bus does not run
// here: a subscriber reads each message as a JSON file of its body that appears in
// {ConnectionString}/{KnownService}/ while it is processing.

using Newtonsoft.Json;
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.AzureServiceBus.Configuration;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    public enum KnownService
    {
        TenancyChanges
    }
}

namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IIncomingMessage<T>
    {
        T MessageBody { get; }
    }

    public interface IMessageSubscriber<T>
    {
        void RegisterHandler(Func<IIncomingMessage<T>, Task> handler);
        Task StartProcessing(CancellationToken cancellationToken);
        Task StopProcessing(CancellationToken cancellationToken);
    }

    public interface IServiceBusSubscriberFactory<T>
    {
        IMessageSubscriber<T> CreateMessageSubscriber(KnownService knownService, bool isSaga, string sessionRoutingIdentifier);
    }
}

namespace TELTATRO.Messaging.Core.Workflow
{
    public enum SagaTaskStatus
    {
        Pending,
        Running,
        Completed,
        Failed
    }

    public class SagaTask
    {
        public int TaskNumber { get; set; }
        public SagaTaskStatus Status { get; set; }
    }

    public class Saga
    {
        public Guid InstanceID { get; set; }
        public SagaTask CurrentTask { get; set; } = new();
        public string? NotificationSagaName { get; set; }
        public string? NotificationTarget { get; set; }
        public DateTime DateCreated { get; set; }
        public string TenantCode { get; set; } = string.Empty;
    }
}

namespace TELTATRO.Messaging.AzureServiceBus.Configuration
{
    public class ServiceBusConfiguration
    {
        /// <summary>
        /// In this stand-in, the folder that holds a subfolder of message files per service.
        /// </summary>
        public string? ConnectionString { get; set; }
    }
}

namespace TELTATRO.Messaging.AzureServiceBus.Subscriber
{
    public class AsbSubscriberFactory<T>(ServiceBusConfiguration serviceBusConfiguration, IErrorLogger errorLogger) : IServiceBusSubscriberFactory<T>
    {
        public IMessageSubscriber<T> CreateMessageSubscriber(KnownService knownService, bool isSaga, string sessionRoutingIdentifier) =>
            new FolderMessageSubscriber<T>(Path.Combine(serviceBusConfiguration.ConnectionString!, knownService.ToString()), errorLogger);
    }

    internal sealed class FolderMessageSubscriber<T>(string folder, IErrorLogger errorLogger) : IMessageSubscriber<T>
    {
        private sealed record IncomingMessage(T MessageBody) : IIncomingMessage<T>;

        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
        private readonly HashSet<string> _seen = new();
        private Func<IIncomingMessage<T>, Task>? _handler;
        private CancellationTokenSource? _stop;
        private Task? _processing;

        public void RegisterHandler(Func<IIncomingMessage<T>, Task> handler) => _handler = handler;

        /// <summary>
        /// Files already there when processing starts are not handed on.
        /// </summary>
        public Task StartProcessing(CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(folder);
            _seen.UnionWith(Directory.GetFiles(folder, "*.json"));
            _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _processing = Process(_stop.Token);
            return Task.CompletedTask;
        }

        public async Task StopProcessing(CancellationToken cancellationToken)
        {
            _stop?.Cancel();
            if (_processing != null)
            {
                await _processing.WaitAsync(cancellationToken);
            }
        }

        private async Task Process(CancellationToken stopToken)
        {
            using PeriodicTimer timer = new(PollInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(stopToken))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.json").Order().Where(_seen.Add))
                    {
                        try
                        {
                            var body = JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(file, stopToken))!;
                            await _handler!(new IncomingMessage(body));
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            errorLogger.AddToErrorLog(ex, $"Message '{file}' could not be handled.");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
