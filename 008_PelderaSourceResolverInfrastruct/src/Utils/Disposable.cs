using System;
using System.Threading;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public sealed class Disposable : IDisposable
    {
        public static readonly IDisposable Empty = new Disposable(() => { }, null);

        private int _isDisposedWhenNotZero;

        private readonly Action _disposeOperation;

        private readonly IExtendedLogger _logger;

        public Disposable(Action disposeOperation, IExtendedLogger logger)
        {
            _disposeOperation = disposeOperation;
            _logger = logger;
        }

        public void Dispose()
        {
            // this ensures that the dispose operation is never called twice
            // this can happen for example if we are using "using" operator while we also
            // delegate the actual disposal of a resource to a disposable
            if (Interlocked.CompareExchange(ref _isDisposedWhenNotZero, 1, 0) != 0) { return; }

            try { _disposeOperation(); }
            catch (Exception ex)
            {
                _logger.Warning("Could not perform the specified dispose operation due to an error", ex);
            }
        }
    }
}
