using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Started
}

/// <summary>
/// A service started when the server starts and stopped when it stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts the services in the order they are registered and stops the started ones in reverse.
/// </summary>
public class StartupServiceController(IEnumerable<IStartupService> services)
{
    private readonly Stack<IStartupService> _started = new();

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in services)
        {
            await service.StartAsync(cancellationToken).ConfigureAwait(false);
            _started.Push(service);
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        while (_started.TryPop(out var service))
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                await service.StopAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
        }
    }
}
