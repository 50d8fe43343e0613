/*
 * Subscribes to tenancy-change messages from the service bus and turns each one into a
 * TenancyChangedEventArgs passed to a caller-supplied async handler. Create builds an instance,
 * SubscribeToTenancyChanges creates the message subscriber, registers the handler and starts
 * processing, and DisposeAsync stops processing once a subscription has succeeded. A shared flag
 * records success, so repeat calls do nothing while a failed attempt can be retried. Errors from
 * subscribing and from the handler are written to the error log rather than thrown.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using TELTATRO.Messaging.Core.Workflow;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELTATRO.ServiceInfrastructure.Tenancy;

public sealed class TenancyChangesSubscriber : IAsyncDisposable
{
    /// <summary>
    /// Set only after processing starts; it guards against a second subscription and decides
    /// whether dispose stops processing.
    /// </summary>
    bool _subscribedToTenancyChanges;
    private readonly IServiceBusSubscriberFactory<Saga> _serviceBusSubscriberFactory;
    private IMessageSubscriber<Saga> _messageSubscriber;
    private readonly IErrorLogger _errorLogger;

    TenancyChangesSubscriber(IServiceBusSubscriberFactory<Saga> serviceBusSubscriberFactory, IErrorLogger errorLogger)
    {
        _serviceBusSubscriberFactory = serviceBusSubscriberFactory;
        _errorLogger = errorLogger;
    }

    //
    // factory support
    //
    public static TenancyChangesSubscriber Create(IServiceBusSubscriberFactory<Saga> serviceBusSubscriberFactory, IErrorLogger errorLogger) => new TenancyChangesSubscriber(serviceBusSubscriberFactory, errorLogger);

    public async Task SubscribeToTenancyChanges(
        Func<TenancyChangedEventArgs, Task> tenancyChangesHandler,
        string azureServiceBusSessionRoutingIdentifier,
        CancellationToken cancellationToken = default,
        bool logSubscriberIncomingMessage = false)
    {
        if (!_subscribedToTenancyChanges)
        {
            try
            {
                _messageSubscriber = _serviceBusSubscriberFactory.CreateMessageSubscriber(
                    KnownService.TenancyChanges,
                    isSaga: false,
                    azureServiceBusSessionRoutingIdentifier);
                // Handler exceptions are logged here and not rethrown, so a failing message
                // reaches the error log without leaving this callback.
                _messageSubscriber.RegisterHandler(async msg =>
                {
                    // When enabled, the message is logged before the handler runs, even if the
                    // handler later fails.
                    if (logSubscriberIncomingMessage)
                    {
                        LogSubscriberIncomingMessage(msg);
                    }
                    try
                    {
                        await tenancyChangesHandler(new TenancyChangedEventArgs
                        {
                            CodeOfChangedTenant = msg.MessageBody.TenantCode,
                            TimeOfChange = msg.MessageBody.DateCreated
                        });
                    }
                    catch (Exception ex)
                    {
                        var tenant = msg?.MessageBody?.TenantCode;
                        _errorLogger.AddToErrorLog(ex, $"Failed while trying to handle changes of tenant '{tenant}'");
                    }
                });
                await _messageSubscriber.StartProcessing(cancellationToken);

                // Reached only if StartProcessing completed without throwing.
                _subscribedToTenancyChanges = true;
            }
            catch (Exception ex)
            {
                //
                // we can't really throw an exception back to the host if we failed to subscribe to ServiceBus, as this will prevent the application from starting
                //
                _errorLogger.AddToErrorLog(ex);
            }
        }
    }

    /// <summary>
    /// Writes a JSON summary of the message's saga fields to the system log, not the full body.
    /// </summary>
    void LogSubscriberIncomingMessage(IIncomingMessage<Saga> msg)
    {
        var body = msg.MessageBody;
        var logMsg = new
        {
            body.InstanceID,
            body.CurrentTask.TaskNumber,
            Status = body.CurrentTask.Status.ToString(),
            NotificationSagaName = body.NotificationSagaName,
            body.NotificationTarget,
            body.DateCreated
        };
        _errorLogger.AddToSystemLog(Newtonsoft.Json.JsonConvert.SerializeObject(logMsg));
    }

    public async ValueTask DisposeAsync()
    {
        // Stops only a subscription that started; with no subscription or a failed one there is
        // nothing to stop.
        if (_subscribedToTenancyChanges)
            await _messageSubscriber?.StopProcessing(CancellationToken.None);
    }
}
