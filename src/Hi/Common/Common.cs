using System.IO;
using System.Text;

namespace Hi.Common
{
    public interface IAbstractNote
    {
        string AbstractNote { get; }
    }

    public interface IDuplicate
    {
        object Duplicate(params object[] res);
    }

    public interface IClearCache
    {
        void ClearCache();
    }

    public interface IWriteBin
    {
        void WriteBin(BinaryWriter writer);
    }

    /// <summary>An object that refers to a file, relative to a base directory.</summary>
    public interface ISourceFile
    {
        string? BaseDirectory { get; set; }
        string? SourceFile { get; set; }
    }

    public interface IToPresentDto
    {
        object ToPresentDto();
    }

    /// <summary>A progress report given as a fraction.</summary>
    public interface IProgressFraction
    {
    }

    public class ProgressFraction : IProgressFraction
    {
        public ProgressFraction(NativeProgresses.NativeProgressFraction fraction)
        {
            Numerator = fraction.numerator;
            Denominator = fraction.denominator;
        }

        public double Numerator { get; }
        public double Denominator { get; }

        public string Detail => FormattableString.Invariant($"{Numerator}/{Denominator}");
    }

    /// <summary>The progress record the native core reports through its callback.</summary>
    public static class NativeProgresses
    {
        public struct progress_monitor_t
        {
            public double numerator;
            public double denominator;
        }

        public unsafe delegate void report_progress_func_t(progress_monitor_t* progress);

        /// <summary>A copy of the record, taken while the callback runs.</summary>
        public class NativeProgressFraction
        {
            internal readonly double numerator;
            internal readonly double denominator;

            public unsafe NativeProgressFraction(progress_monitor_t* progress)
            {
                numerator = progress->numerator;
                denominator = progress->denominator;
            }

            public double GetNumerator() => numerator;
        }
    }

    public static class StringUtil
    {
        public static byte[] ToUtf8NullTerminatedBytes(string text)
        {
            var bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
            return bytes;
        }
    }

    public static class BinIoUtil
    {
        public static byte[] GetBytesWithWriter(Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) write(writer);
            return stream.ToArray();
        }

        public static void RunWithReader(Action<BinaryReader> read, byte[] bytes)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes, false));
            read(reader);
        }
    }

    /// <summary>
    /// Sums the time spent between pairs of <see cref="Bound"/> calls of the same label.
    /// </summary>
    public static class TimeCounter
    {
        static readonly Dictionary<string, (System.Diagnostics.Stopwatch Watch, long Count)> counters = new();

        /// <summary>Starts the label's watch, or stops it when it runs and counts one span.</summary>
        public static void Bound(string label)
        {
            lock (counters)
            {
                if (!counters.TryGetValue(label, out var c))
                    c = (new System.Diagnostics.Stopwatch(), 0);
                if (c.Watch.IsRunning)
                {
                    c.Watch.Stop();
                    c.Count++;
                }
                else c.Watch.Start();
                counters[label] = c;
            }
        }

        public static void Show()
        {
            lock (counters)
                foreach (var (label, c) in counters)
                    Console.WriteLine(FormattableString.Invariant($"{label}: {c.Count} x, {c.Watch.Elapsed.TotalMilliseconds} ms"));
        }
    }

    /// <summary>Shows failures to the user; without a window it writes them to the error stream.</summary>
    public static class MessageBoardUtil
    {
        public static void ShowFailed(string title, string detail) => Console.Error.WriteLine($"{title}: {detail}");
    }
}
