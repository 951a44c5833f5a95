/*
 * Helpers for running and coordinating tasks. They block on tasks, combine them, run work in the
 * background so that failures go to a callback, repeat work on an interval until it is cancelled
 * or a condition is met, and bound a task with a timeout. The periodic loops use
 * IgnoreTaskCanceledException, so cancelling the token only ends the delay and the loop then exits
 * through its own check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public static class TaskExtensions
    {
        public static void Await(this Task task)
        {
            Ensure.NotNull(nameof(task), task);
            // GetAwaiter().GetResult() blocks and rethrows the original exception, not an
            // AggregateException.
            task.GetAwaiter().GetResult();
        }

        public static T Await<T>(this Task<T> task)
        {
            Ensure.NotNull(nameof(task), task);
            return task.GetAwaiter().GetResult();
        }

        public static async Task WhenAllAsync(this IEnumerable<Task> tasks)
        {
            Ensure.NotNull(nameof(tasks), tasks);
            await Task.WhenAll(tasks);
        }

        public static async Task<IReadOnlyCollection<T>> WhenAllAsync<T>(this IEnumerable<Task<T>> tasks)
        {
            Ensure.NotNull(nameof(tasks), tasks);
            return await Task.WhenAll(tasks);
        }

        public static async Task WhenAnyAsync(this IEnumerable<Task> tasks)
        {
            Ensure.NotNull(nameof(tasks), tasks);
            await Task.WhenAny(tasks);
        }

        public static async Task<Task<T>> WhenAnyAsync<T>(this IEnumerable<Task<T>> tasks)
        {
            Ensure.NotNull(nameof(tasks), tasks);
            return await Task.WhenAny(tasks);
        }

        public static Task Run(Func<Task> actionAsync, Action<Exception>? exceptionHandle = null)
        {
            Ensure.NotNull(nameof(actionAsync), actionAsync);
            return Task.Run(async () =>
            {
                try
                {
                    // Exceptions go only to exceptionHandle; they are swallowed when it is null,
                    // and the returned task still completes successfully.
                    await actionAsync();
                }
                catch (Exception e)
                {
                    exceptionHandle?.Invoke(e);
                }
            });
        }

        private static Task<T> Run<T>(Func<T> function, Action<Exception>? exceptionHandle = null)
        {
            Ensure.NotNull(nameof(function), function);
            return Task.Run(() =>
            {
                try
                {
                    return function();
                }
                catch (Exception e)
                {
                    exceptionHandle?.Invoke(e);
                    // A failed function yields default(T), so callers cannot tell a failure from a
                    // real default result.
                    return default;
                }
            });
        }

        public static Task RunPeriodic(Func<Task> actionAsync, TimeSpan interval, CancellationToken cancellationToken = default, Action<Exception>? exceptionHandle = null)
        {
            Ensure.NotNull(nameof(actionAsync), actionAsync);
            return Task.Run(async () =>
            {
                // The token is checked before each run, so the action never starts again once
                // cancellation is requested.
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await actionAsync();
                    }
                    catch (Exception e)
                    {
                        exceptionHandle?.Invoke(e);
                    }

                    // The delay starts after the action finishes, so the real period is the
                    // action's duration plus interval. A cancelled delay is ignored, so the loop
                    // ends through the while check rather than by faulting.
                    await IgnoreTaskCanceledException(Task.Delay(interval, cancellationToken));
                }
            });
        }

        public static Task IgnoreTaskCanceledException(this Task task)
        {
            Ensure.NotNull(nameof(task), task);
            return task.ContinueWith(a =>
            {
                // A cancelled task completes quietly; for any other task, Await surfaces its
                // exception.
                if (!task.IsCanceled)
                {
                    a.Await();
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static Task<T> RunPeriodicUntilAsync<T>(this Func<Task<T>> actionAsync, TimeSpan interval, CancellationToken cancellationToken = default, Func<T, bool>? until = null, long maxRetries = -1)
        {
            Ensure.NotNull(nameof(actionAsync), actionAsync);
            // With no condition given, the loop stops only on cancellation or when maxRetries is
            // used up.
            until ??= _ => false;

            return Task.Run(async () =>
            {
                T? result;
                do
                {
                    result = await actionAsync();
                    // With the default of -1 the counter moves away from zero and never reaches
                    // it, so the loop has no limit; with 3, the action runs three times.
                    // Exceptions from the action are not caught and fault the returned task.
                    maxRetries--;
                    // The delay also runs after the final attempt, before the stop conditions are
                    // checked.
                    await IgnoreTaskCanceledException(Task.Delay(interval, cancellationToken));
                } while (!cancellationToken.IsCancellationRequested && maxRetries != 0 && !until(result));

                return result;
            });
        }

        public static async Task TimeoutTask(this Task task, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // If the delay finishes first, including when the token cancels it, this throws
            // TimeoutException, and the original task keeps running in the background.
            if (await Task.WhenAny(task, Task.Delay(timeout, cancellationToken)) != task)
            {
                throw new TimeoutException("The function has taken longer than the maximum time allowed." +
                                           $"{nameof(timeout)}={timeout}");
            }
            // Awaiting the completed task passes on its exception or cancellation.
            await task;
            
        }

        public static async Task<T> TimeoutTask<T>(this Task<T> task, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            await task.TimeoutTask(timeout, cancellationToken);
            // The task has already completed at this point, so this only reads its result.
            return await task;
        }
    }
}
