using System;
using System.IO;
using System.Linq;
using DSPTaskMaster;
using Example;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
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
        /// <summary>
        /// A fresh folder per test instance keeps one test's config and files out of the next;
        /// Dispose removes it.
        /// </summary>
        protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "taskmaster-test-" + Guid.NewGuid().ToString("N"));
        protected Plugin Plugin;

        protected PluginTest()
        {
            // Output reads from this writer; Dispose puts the old one back.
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

        /// <summary>The shown button with this label or name (inside the given object, if any).</summary>
        protected static Button Button(string label, GameObject within = null)
        {
            var root = within ?? UIRoot.instance.overlayCanvas.gameObject;
            // Inactive objects are skipped, so only shown buttons count; First throws when none
            // matches.
            return root.GetComponentsInChildren<Button>(false).First(b => b.name == label || b.GetComponentInChildren<Text>()?.text == label);
        }

        /// <summary>The row (or line) holding the shown text.</summary>
        protected static GameObject Row(string text)
        {
            return UIRoot.instance.overlayCanvas.GetComponentsInChildren<Text>(false).First(x => x.text == text).transform.parent.gameObject;
        }

        protected static void Click(string label, GameObject within = null) => Button(label, within).onClick.Invoke();

        /// <summary>The shown text box with this placeholder.</summary>
        protected static InputField Field(string placeholder)
        {
            return UIRoot.instance.overlayCanvas.GetComponentsInChildren<InputField>(false).First(f => ((Text)f.placeholder).text == placeholder);
        }

        /// <summary>The shown text, and the object above it that takes clicks (a row).</summary>
        protected static GameObject Clickable(string text)
        {
            var t = UIRoot.instance.overlayCanvas.GetComponentsInChildren<Text>(false).First(x => x.text == text).transform;
            while (t.GetComponent<EventTrigger>() == null) t = t.parent;
            return t.gameObject;
        }

        /// <summary>A click on the shown text's row, as the event system sends it.</summary>
        protected static void ClickOn(string text)
        {
            foreach (var entry in Clickable(text).GetComponent<EventTrigger>().triggers.Where(e => e.eventID == EventTriggerType.PointerClick))
            {
                // Only the PointerClick entries run, called straight with a blank event; nothing
                // checks what is under the pointer.
                entry.callback.Invoke(new PointerEventData());
            }
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            // Recursive, since the plug-in may have written files inside.
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
        }
    }
}
