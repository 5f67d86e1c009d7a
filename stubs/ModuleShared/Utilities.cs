// Stand-in for the host SDK's (ModuleShared) utilities and extension methods, doing the real work.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;

namespace ModuleShared
{
    public static class Utilities
    {
        public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

        public static class UnixUtils
        {
            public const string Kill = "kill";
            public const string Chmod = "chmod";
            public const string Ln = "ln";
        }

        public static string GetEnvPathContaining(string file) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, file)).FirstOrDefault(File.Exists);

        public static int RunUtility(string file, string args, string workingDir = null, Action<string> outputAction = null)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args)
            {
                WorkingDirectory = workingDir ?? "",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            void Output(object sender, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    outputAction?.Invoke(e.Data);
                }
            }
            process.OutputDataReceived += Output;
            process.ErrorDataReceived += Output;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();
            return process.ExitCode;
        }

        public static string GetUtilityOutput(string file, string args, string workingDir)
        {
            var output = new StringBuilder();
            RunUtility(file, args, workingDir, line => output.AppendLine(line));
            return output.ToString();
        }

        public static async Task<bool> DownloadFileWithProgressAsync(string url, string target, RunningTask task, bool hidden, string userAgent)
        {
            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                var length = response.Content.Headers.ContentLength;
                using var source = await response.Content.ReadAsStreamAsync();
                using var file = File.Create(target);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    task.IsIndeterminate = length == null;
                    task.ProgressPercent = length > 0 ? (int)(done * 100 / length.Value) : 0;
                }
                return true;
            }
            catch (Exception e)
            {
                DefaultLogger.Warning($"Download of {url} failed: {e.Message}");
                return false;
            }
        }

        public static string CalculateStringMD5Sum(this string input) =>
            Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(input ?? "")));
    }

    public static class StringExtensions
    {
        // Regex's static methods keep the patterns they have parsed, so a pattern used for every line is parsed once.
        public static bool Match(this string input, string pattern, out Match match) => (match = Regex.Match(input, pattern)).Success;

        public static bool Match(this string input, Regex regex, out Match match) => (match = regex.Match(input)).Success;

        public static bool IsMatch(this string input, string pattern) => Regex.IsMatch(input, pattern);

        public static string RegexReplace(this string input, string pattern, string replacement) => Regex.Replace(input, pattern, replacement);

        // The value converted to T, or T's default where it can't be.
        public static T CoerceInto<T>(this string input)
        {
            try
            {
                return (T)Convert.ChangeType(input, typeof(T));
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                return default;
            }
        }

        public static bool GetBool(this string input) => bool.TryParse(input, out var value) ? value : input?.Trim() == "1";
    }

    public static class Wildcard
    {
        // "*.cfg" style patterns: * stands for any run of characters, ? for one.
        public static Regex ToRegex(string pattern) =>
            new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
    }

    public static class Extensions
    {
        public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();

        public static T UnwrapTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        // Calls each handler in turn; one that throws is logged and does not stop the others.
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> each in handler?.GetInvocationList() ?? [])
            {
                try
                {
                    each(sender, args);
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger.WriteException(e);
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        public static IEnumerable<T> EnumerableFrom<T>(this IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                yield return item;
            }
        }

        public static void UpdateRange<TKey, TValue>(this IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> items) =>
            items.ForEach(kvp => target[kvp.Key] = kvp.Value);

        public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue defaultValue) =>
            source.TryGetValue(key, out var value) ? value : defaultValue;

        // The items and, depth first, all that children gives for each of them.
        public static IEnumerable<T> Flatten<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> children) =>
            items.SelectMany(item => new[] { item }.Concat(children(item).Flatten(children)));

        // The processes whose parent is this one, read from /proc.
        public static IEnumerable<Process> GetChildren(this Process process)
        {
            var children = new List<Process>();
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                try
                {
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    if (int.TryParse(Path.GetFileName(dir), out var pid) && stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == process.Id.ToString())
                    {
                        children.Add(Process.GetProcessById(pid));
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // Not a process folder, or the process has gone.
                }
            }
            return children;
        }

        // The host reports extraction progress on the task it is given; the Generic Module gives none.
        public static Task ExtractAllAsync(this ZipFile zip, string folder, ExtractExistingFileAction action, RunningTask task) =>
            Task.Run(() => zip.ExtractAll(folder, action));
    }
}
