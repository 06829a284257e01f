/*
 * Lets a caller start a task without awaiting it, while any failure is still written through
 * Logger at Error level.
 */
using KeyHoleDataModel;
using System;
using System.Threading.Tasks;

namespace KeyHoleDataModel
{
    public static class TaskHelpers
    {
        public static void SafeFireAndForget(this Task task, string? context = null)
        {
            // A null task is ignored rather than throwing.
            if (task == null) return;

            // Runs only when the task faults, so completed or cancelled tasks log nothing.
            task.ContinueWith(t =>
            {
                try
                {
                    var ex = t.Exception;
                    if (ex != null)
                        Logger.Log(LogLevel.Error, $"Unhandled task exception ({context}): {ex.Flatten()}");
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Error, $"Exception while logging task failure ({context}): {e}");
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
