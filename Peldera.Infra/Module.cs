/*
 * Base class for long-lived components with a one-way lifecycle: Creating, Starting, Started,
 * Stopping, Stopped. Cancellation tokens and tasks can be registered only while Creating.
 * StartAsync is accepted only from Creating and StopAsync only from Started, each checked by
 * Ensure. Tasks are stored as creator delegates, and StopAsync waits for every task in the task
 * set before running the subclass's stop hook.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public abstract class Module
    {
        /// <summary>
        /// Holds delegates rather than tasks, so nothing runs at registration time.
        /// </summary>
        private readonly List<Func<Task>> _taskCreators;
        /// <summary>
        /// Used as a concurrent set of tasks; the VoidResult value carries no data.
        /// </summary>
        private readonly ConcurrentDictionary<Task, VoidResult> _tasks;

        private ModuleState _state;

        protected CancellationTokenSource CancellationTokenSource { get; }

        protected CancellationToken CancellationToken => CancellationTokenSource.Token;

        protected Module()
        {
            _taskCreators = new List<Func<Task>>();
            _tasks = new ConcurrentDictionary<Task, VoidResult>();
            CancellationTokenSource = new CancellationTokenSource();
            SetState(ModuleState.Creating);
        }

        public void RegisterCancellationToken(CancellationToken cancellationToken)
        {
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);
            // Cancelling the outer token cancels this module's own source, so periodic tasks using
            // CancellationToken see that cancellation too.
            cancellationToken.Register(CancellationTokenSource.Cancel);
        }

        public async Task StartAsync()
        {
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);
            SetState(ModuleState.Starting);
            // If OnStartAsync throws, the state stays Starting and a later StopAsync fails its
            // Started check.
            await OnStartAsync();
            SetState(ModuleState.Started);
        }

        public async Task StopAsync()
        {
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Started);
            SetState(ModuleState.Stopping);
            // StopAsync does not cancel the token itself. Tasks that run until cancellation end
            // only if the source was cancelled first, as ModuleManager does before stopping its
            // modules.
            await _tasks.Keys.WhenAllAsync();
            await OnStopAsync();
            SetState(ModuleState.Stopped);
        }

        protected virtual Task OnStartAsync() =>
           Task.CompletedTask;

        protected virtual Task OnStopAsync() =>
            Task.CompletedTask;

        protected void RegisterTask(Func<Task> actionAsync)
        {
            Ensure.NotNull(nameof(actionAsync), actionAsync);
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);
            _taskCreators.Add(() => actionAsync.Run());
        }

        protected void RegisterPeriodicTask(Func<Task> actionTask, TimeSpan interval)
        {
            Ensure.NotNull(nameof(actionTask), actionTask);
            Ensure.That($"{nameof(_state)}={_state}", _state == ModuleState.Creating);
            _taskCreators.Add(() => actionTask.RunPeriodic(interval, CancellationToken));
        }

        private void SetState(ModuleState state)
        {
            _state = state;
        }
    }
}
