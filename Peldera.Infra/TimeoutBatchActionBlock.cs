/*
 * Batches items and hands each batch to an action, flushing a partial batch once no item has
 * arrived for the timeout. Items pass through a block that restarts a one-shot timer, then a
 * BatchBlock of batchSize, then an ActionBlock running up to degreeOfParallelism batches at once.
 * Example: with batchSize 100 and a 2-second timeout, 30 items followed by silence reach the
 * action as one array of 30, about two seconds after the last item.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Peldera.Infra
{
    public sealed class TimeoutBatchActionBlock<T> : IDisposable
    {
        private readonly Timer _triggerBatchTimer;
        private readonly TransformBlock<T, T> _resetTimerBlock;
        private readonly BatchBlock<T> _batchBlock;
        private readonly ActionBlock<T[]> _actionBlock;
        private readonly CancellationToken _cancellationToken;

        public TimeoutBatchActionBlock(int degreeOfParallelism, int batchSize, TimeSpan timeout, Action<T[]> action, CancellationToken cancellationToken = default)
        {
            _cancellationToken = cancellationToken;

            _batchBlock = new BatchBlock<T>(
                batchSize,
                new GroupingDataflowBlockOptions
                {
                    CancellationToken = cancellationToken
                });

            _actionBlock = new ActionBlock<T[]>(
                action,
                new ExecutionDataflowBlockOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = degreeOfParallelism
                });

            // No due time is given, so the timer stays idle until the first item arrives.
            _triggerBatchTimer = new Timer(_ => _batchBlock.TriggerBatch());
            _resetTimerBlock = new TransformBlock<T, T>(
                a =>
                {
                    // One-shot with an infinite period: each item resets the flush deadline to a
                    // full timeout from now.
                    _triggerBatchTimer.Change(timeout, Timeout.InfiniteTimeSpan);
                    return a;
                });
            // Completion flows down the chain, so completing the first block eventually completes
            // the action block.
            _resetTimerBlock.LinkTo(_batchBlock, new DataflowLinkOptions { PropagateCompletion = true });
            _batchBlock.LinkTo(_actionBlock, new DataflowLinkOptions { PropagateCompletion = true });
        }

        public async Task SendAsync(T item)
        {
            await _resetTimerBlock.SendAsync(item, _cancellationToken);
        }

        public async Task CompleteAndWait()
        {
            // On completion, the BatchBlock emits any remaining items as a final, smaller batch.
            _resetTimerBlock?.Complete();

            if (_resetTimerBlock?.Completion != null)
            {
                await _resetTimerBlock?.Completion;
            }

            if (_batchBlock?.Completion != null)
            {
                await _batchBlock?.Completion;
            }

            if (_actionBlock?.Completion != null)
            {
                await _actionBlock?.Completion;
            }
        }

        public void Dispose()
        {
            // Blocks the calling thread until every queued batch has been processed.
            CompleteAndWait().Await();
            _triggerBatchTimer?.Dispose();
        }
    }
}
