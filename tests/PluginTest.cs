using System;
using System.IO;
using System.Linq;
using DSPTaskMaster;
using Example;
using Xunit;

// The plug-in, the game and Unity are all static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the plug-in in the example world with its own config folder, and
    /// keeps what it writes to the console (the log and the tips).
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "taskmaster-test-" + Guid.NewGuid().ToString("N"));
        protected Plugin Plugin;

        protected PluginTest()
        {
            Console.SetOut(_output);
        }

        protected string Output => _output.ToString();

        /// <summary>Starts the plug-in with these tasks in the loaded save.</summary>
        protected Plugin Start(params TodoItem[] tasks)
        {
            Plugin = World.Start(ConfigFolder, tasks.ToList());
            return Plugin;
        }

        protected TodoItem Task(int index) => Plugin.GetTodoItems()[index];

        public void Dispose()
        {
            Console.SetOut(_console);
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
