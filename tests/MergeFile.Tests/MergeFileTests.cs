/*
 * Runs the built MergeFile executable under mono as a child process and checks the files it writes
 * into a temporary folder that each test instance creates and Dispose deletes. A test writes
 * scripts with Write and the XML settings with Settings. It then runs the program with Run, which
 * waits for exit and returns standard output, or with Start, which leaves it running for watch
 * mode. Results are read back with Output or as raw bytes. The static constructor registers code
 * page encodings before Gb2312 is looked up.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

namespace MergeFile.Tests;

// Each test runs the built MergeFile.exe under mono in a temporary folder of its own.
public class MergeFileTests : IDisposable
{
    /// <summary>
    /// The executable path comes from assembly metadata keyed MergeFileExe; Single throws if that
    /// entry is missing or repeated, which fails type initialization for every test.
    /// </summary>
    static readonly string Exe = typeof(MergeFileTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "MergeFileExe").Value;
    static readonly Encoding Gb2312;
    readonly string dir = Directory.CreateTempSubdirectory("mergefile").FullName;

    static MergeFileTests()
    {
        // Without this registration, GetEncoding("gb2312") throws on .NET, since code pages are
        // not built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Gb2312 = Encoding.GetEncoding("gb2312");
    }

    public void Dispose() => Directory.Delete(dir, true);

    void Write(string path, string text, Encoding encoding)
    {
        path = Path.Combine(dir, path);
        // Creates parent folders such as js/ so nested script paths can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text, encoding);
    }

    /// <summary>
    /// The settings file is always written as UTF-8, and the booleans interpolate as True or False.
    /// Each listed name becomes a file element resolved under basePath js.
    /// </summary>
    void Settings(string[] files, bool compression = false, bool watch = false, string encoding = "utf-8") =>
        Write("MergeFile.exe.xml", $"""
            <root>
              <outputPath>all.js</outputPath>
              <basePath>js</basePath>
              <itemTemplate>/*$FileName$*/$Content$</itemTemplate>
              <enableCompression>{compression}</enableCompression>
              <enableWatch>{watch}</enableWatch>
              <encoding>{encoding}</encoding>
              <files>{string.Concat(files.Select(f => $"<file path=\"{f}\"/>"))}</files>
            </root>
            """, Encoding.UTF8);

    Process Start(string workDir, params string[] args)
    {
        var start = new ProcessStartInfo("mono")
        {
            WorkingDirectory = Path.Combine(dir, workDir),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Makes mono write UTF-8 to standard output, matching StandardOutputEncoding above.
        start.Environment["LANG"] = "C.UTF-8";
        var process = Process.Start(start);
        // With input closed, any read of standard input by the program gets end of stream instead
        // of waiting.
        process.StandardInput.Close();
        return process;
    }

    string Run(string workDir = "", params string[] args)
    {
        using var process = Start(workDir, args);
        // Reading output asynchronously before waiting keeps a full pipe buffer from blocking the
        // child, which would stall WaitForExit.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000), "MergeFile did not exit");
        return output.Result;
    }

    static bool WaitFor(Func<bool> done)
    {
        // Checks up to 60 times, sleeping 500 ms after each miss, so it gives up after about 30
        // seconds.
        for (var i = 0; i < 60; i++, Thread.Sleep(500))
            if (done()) return true;
        return false;
    }

    string Output(string name = "all.js") => File.ReadAllText(Path.Combine(dir, name));

    [Fact]
    public void MergesEachFileThroughTheTemplateInItsDetectedEncoding()
    {
        Write("js/a.js", "var a = '中文';\n", new UTF8Encoding(true));
        Write("js/b.js", "// 中文\nvar b = 2;\n", new UTF8Encoding(false));
        Write("js/c.js", "var c = '汉字';\n", Gb2312);
        Write("js/d.js", "var d = '文字';\n", Encoding.Unicode);
        Settings(["a.js", "b.js", "c.js", "d.js"], encoding: "gb2312");

        Run();

        // Each item is the template output followed by a newline. a.js loses its byte order mark
        // and d.js is decoded from UTF-16, then everything is re-encoded as gb2312.
        var expected = "/*a.js*/var a = '中文';\n\n/*b.js*/// 中文\nvar b = 2;\n\n/*c.js*/var c = '汉字';\n\n/*d.js*/var d = '文字';\n\n";
        Assert.Equal(Gb2312.GetBytes(expected), File.ReadAllBytes(Path.Combine(dir, "all.js")));
    }

    [Fact]
    public void ReportsMissingSettingsAndFiles()
    {
        // No settings file exists in a/b or any folder above it yet.
        Directory.CreateDirectory(Path.Combine(dir, "a/b"));
        Assert.Contains("找不到配置文件", Run("a/b"));

        // Found two levels up; an unknown encoding name leaves UTF-8.
        Settings(["missing.js"], encoding: "no-such-encoding");
        var output = Run("a/b");
        Assert.Contains("文件编码：Unicode (UTF-8)", output);
        Assert.Contains("文件:js/missing.js不存在!", output);
        Assert.False(File.Exists(Path.Combine(dir, "a/b/all.js")));
    }

    [Fact]
    public void WatchMergesAgainOnChangeUnlessIgnored()
    {
        var names = Enumerable.Range(0, 8).Select(i => $"f{i}.js").ToArray();
        // With 20000 lines per file, the saves take long enough for the merges to overlap.
        void SaveAll(string value) { foreach (var name in names) Write("js/" + name, string.Concat(Enumerable.Repeat($"var v = {value};\n", 20000)), Encoding.UTF8); }
        Write("js/a.js", "var a = 1;\n", Encoding.UTF8);
        SaveAll("0");
        Settings(["a.js", .. names], watch: true);

        using (var watching = Start(""))
        {
            var log = new StringBuilder();
            // The process never exits, so a background task copies its output into log one
            // character at a time under the lock.
            _ = Task.Run(() => { int c; while ((c = watching.StandardOutput.Read()) >= 0) lock (log) log.Append((char)c); });
            int Count(string text) { lock (log) return log.ToString().Split(text).Length - 1; }
            try
            {
                Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "all.js")) && Output().Contains("a = 1")));
                // Rewriting a.js on every poll keeps raising changes until the output shows the
                // new value.
                Assert.True(WaitFor(() =>
                {
                    Write("js/a.js", "var a = 2;\n", Encoding.UTF8);
                    return Output().Contains("a = 2");
                }));
                // Saving several scripts at once starts several merges together; each one completes.
                SaveAll("1");
                // Equal counts of start and success messages mean every merge that began also
                // finished. The log is shown if the check fails.
                Assert.True(WaitFor(() => !Output().Contains("v = 0") && Count("正在处理……a.js") == Count("合并成功")), log.ToString());
                Assert.False(watching.HasExited);
            }
            finally
            {
                watching.Kill(true);
            }
        }

        Write("js/a.js", "var a = 3;\n", Encoding.UTF8);
        // Passing ignoreWatch lets the program exit even though the settings still enable watch.
        Run("", "ignoreWatch");
        Assert.Contains("a = 3", Output());
    }

    [Fact]
    public void CompressionMinifiesAndKeepsTheSource()
    {
        var a = "function hello(name) {\r\n  var message = 'hi ' + name;\r\n  return message;\r\n}\r\n";
        var b = "(function () {\r\n  var counter = hello('x').length;\r\n  window.total = counter;\r\n})();\r\n";
        Write("js/a.js", a, Encoding.UTF8);
        Write("js/b.js", b, Encoding.UTF8);
        Settings(["a.js", "b.js"], compression: true);

        Run("", "ignoreWatch");

        var source = Output("all.source.js");
        // The source copy keeps the CRLF endings, with a newline after each item.
        Assert.Equal($"/*a.js*/{a}\n/*b.js*/{b}\n", source);
        var minified = Output();
        Assert.True(minified.Length < source.Length, minified);
        Assert.Contains("function hello(", minified);
        // Local names are shortened while the function name hello is kept.
        Assert.DoesNotContain("message", minified);
        Assert.DoesNotContain("counter", minified);
        Assert.DoesNotContain("\r", minified);
    }
}
