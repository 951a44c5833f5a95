/*
 * Runs a cleanup action at most once, even across repeated or concurrent Dispose calls. A failure
 * in the action is logged as a warning rather than rethrown.
 */
using System;
using System.Threading;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public sealed class Disposable : IDisposable
{
    public static readonly IDisposable Empty = new Disposable(() => { }, null);

    private readonly Action _disposeOperation;

    private readonly IExtendedLogger _logger;

    /// <summary>
    /// 0 until the first Dispose; the atomic switch to 1 decides which caller runs the action.
    /// </summary>
    private int _isDisposedWhenNotZero;

    public Disposable(Action disposeOperation, IExtendedLogger logger)
    {
        _disposeOperation = disposeOperation;
        _logger = logger;
    }

    public void Dispose()
    {
        // CompareExchange returns the previous value, so only the first caller sees 0 and
        // continues; later calls return at once, even if the first run failed.
        if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _disposeOperation();
        }
        catch (Exception e)
        {
            // Exceptions from the action end here as a warning instead of leaving Dispose.
            _logger.Warning("Could not perform the specified dispose operation due to an error", e);
        }
    }
}
