/*
 * Runs a given action only on the first Dispose call, even across threads, and logs a failure of
 * the action instead of letting it escape.
 */
using System;
using System.Threading;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public sealed class Disposable : IDisposable
{
    /// <summary>
    /// Empty has a no-op action and no logger; the logger is never reached because the action
    /// cannot throw.
    /// </summary>
    public static readonly IDisposable Empty = new Disposable(() => { }, default(IExtendedLogger));

    private readonly Action _disposeOperation;
    private readonly IExtendedLogger _logger;
    private int _isDisposedWhenNotZero;

    public Disposable(Action disposeOperation, IExtendedLogger logger)
    {
        _disposeOperation = disposeOperation;
        _logger = logger;
    }

    public void Dispose()
    {
        // CompareExchange flips the flag from 0 to 1 in one atomic step, so only the first caller
        // gets past this check.
        if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0)
        {
            return; // Someone already disposed the object. It's ok, this operation is idempotent.
        }

        try
        {
            _disposeOperation();
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown.
            _logger.Error("Could not perform the specified dispose operation due to an error", ex);
        }
    }
}
