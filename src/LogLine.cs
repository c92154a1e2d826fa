/*
 * One line of a log as the log views show it: its time, text and kind, whether it came from a Lua
 * script, and whether it continues the line before it. LogTail makes these from the launcher's and
 * the runtime's log files. Brush and Tag are what the log views' item template binds to; Brush is
 * WPF-only, so it exists in the Windows build alone.
 */
namespace IxdeTor {
    /// <summary>How a log line reads: an error, a warning, an ok, plain info, or a separator between runs.</summary>
    public enum LogKind { Info, Ok, Warn, Error, Separator }

    /// <summary>One line of a log.</summary>
    public sealed class LogLine {
        /// <summary>The time of day from the log, "" for continuation lines and separators.</summary>
        public string Time { get; set; } = "";
        public string Text { get; set; } = "";
        public LogKind Kind;
        /// <summary>Written by a Lua script (the runtime log's "lua: " marker).</summary>
        public bool Lua;
        /// <summary>A continuation of the line before it.</summary>
        public bool More;

        /// <summary>"LUA" on the first line of a script's message, else "".</summary>
        public string Tag => Lua && !More ? "LUA" : "";

#if WINDOWS
        static System.Windows.Media.Brush B(uint argb) {
            var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            b.Freeze();
            return b;
        }
        // The log views' own colours: red, amber, green, orange and soft grey.
        static readonly System.Windows.Media.Brush Red = B(0xFFFF6B6B), Amber = B(0xFFFFC34D), Green = B(0xFF4CE0A0),
            Orange = B(0xFFFF8A33), Soft = B(0xFFC9CED4);

        /// <summary>The text colour for the line's kind.</summary>
        public System.Windows.Media.Brush Brush =>
            Kind == LogKind.Error ? Red : Kind == LogKind.Warn ? Amber : Kind == LogKind.Ok ? Green
            : Kind == LogKind.Separator ? Orange : Soft;
#endif
    }
}
