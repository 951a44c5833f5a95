/*
 * Marks an ActionBlock as accepting no more input and awaits its completion, so queued items
 * finish first; a null block is skipped, and a faulted block rethrows from the await.
 */
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Peldera.Infra
{
    public static class ActionBlockExtensions
    {
        public static async Task CompleteAndWaitAsync<TActionBlock>(this ActionBlock<TActionBlock> actionBlock)
        {
            if (actionBlock is not null)
            {
                actionBlock.Complete();
                await actionBlock.Completion;
            }
        }
    }
}
