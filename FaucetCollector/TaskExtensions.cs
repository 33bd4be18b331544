/*
 * Blocks until a task finishes, ignoring cancellation but letting other failures through.
 */
using System;
using System.Threading.Tasks;

namespace FaucetCollector
{
    public static class TaskExtensions
    {
        public static void SafeWait(this Task TargetTask)
        {
            try
            {
                if (!TargetTask.IsCanceled)
                    TargetTask.Wait();
            }
            catch (AggregateException e)
            {
                // Any inner exception other than TaskCanceledException is rethrown inside a new
                // AggregateException.
                e.Handle(ex => ex is TaskCanceledException);
            }
        }
    }
}
