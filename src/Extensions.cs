/*
 * Adds a fire-and-forget helper for tasks: when a task faults, each of its underlying exceptions
 * is written to the plugin log.
 */
using System.Threading.Tasks;
using Resto.Front.Api.SplitPayPlugin.Logger;

namespace Resto.Front.Api.SplitPayPlugin
{
    public static class Extensions
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Extensions));

        public static void LogExceptions(this Task task) => task.ContinueWith(t => 
        {
            // Flatten unwraps nested AggregateExceptions, so every inner exception is logged as
            // its own entry. The continuation runs only when the task faults, never on success or
            // cancellation.
            foreach (var exception in t.Exception.Flatten().InnerExceptions)
                _logger.Error("Unhandled exception in background task", exception);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
