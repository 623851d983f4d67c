using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DSPTaskMaster
{
    /// <summary>
    /// Measures how long parts of the per second update take, opt in via the
    /// Log timings config value. The numbers go to the log as average and
    /// maximum per section.
    /// </summary>
    public class PerfLog
    {
        /// <summary>
        /// Totals for one section over one report window. They are cleared in Tick.
        /// </summary>
        private class Section
        {
            public double TotalMs;
            public double MaxMs;
            public int Count;
        }

        private const float ReportSeconds = 10f;
        private readonly Dictionary<string, Section> _sections = new Dictionary<string, Section>();
        private string _note;
        private float _elapsed;

        public static long Start()
        {
            return Stopwatch.GetTimestamp();
        }

        public static double ElapsedMs(long start)
        {
            // Converts timestamp ticks to milliseconds. With Frequency 10,000,000, a difference of
            // 25,000 ticks is 2.5 ms.
            return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        }

        public void Add(string name, long start)
        {
            AddMs(name, ElapsedMs(start));
        }

        /// <summary>
        /// For durations already measured in milliseconds.
        /// </summary>
        public void AddMs(string name, double ms)
        {
            if(!_sections.TryGetValue(name, out Section section))
            {
                // A section is created on its first sample, so Count is at least 1 and the average
                // in Tick never divides by zero.
                _sections[name] = section = new Section();
            }
            section.TotalMs += ms;
            section.Count++;
            if(ms > section.MaxMs)
            {
                section.MaxMs = ms;
            }
        }

        public void Note(string text)
        {
            // Only the last note of a window is reported.
            _note = text;
        }

        /// <summary>
        /// Called once per second: returns a summary every ReportSeconds, null
        /// in between, and resets all counters afterwards.
        /// </summary>
        public string Tick(float seconds)
        {
            _elapsed += seconds;
            if(_elapsed < ReportSeconds)
            {
                return null;
            }
            // This resets to zero rather than subtracting, so overshoot is dropped. Plugin calls
            // Tick(1f), which gives a report every 10 calls.
            _elapsed = 0f;
            // Sections appear in dictionary enumeration order.
            string sections = string.Join("; ", _sections.Select(kv => $"{kv.Key} avg {kv.Value.TotalMs / kv.Value.Count:0.00} ms, max {kv.Value.MaxMs:0.00} ms, {kv.Value.Count}x"));
            string suffix = _note != null ? " | " + _note : "";
            _sections.Clear();
            _note = null;
            return $"Timings (last {ReportSeconds:0} s): {sections}{suffix}";
        }
    }
}
