using System.Diagnostics;
using Xunit;

// Each job keeps its channel running about 10 s, so the test classes run side by side.
[assembly: CollectionBehavior(MaxParallelThreads = 8)]

/// <summary>
/// One run of the built program with an example's name, as a user runs it, against the stand-in
/// for the generator's library that lies beside it.
/// </summary>
internal sealed record ProgramRun(int ExitCode, string Output, string Errors)
{
    const string Emits = "h2_api stand-in: emits ";

    public static ProgramRun Of(string example, string workingFolder = null, string usbDevices = null)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingFolder ?? AppContext.BaseDirectory,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CSharp_Example.dll"));
        start.ArgumentList.Add(example);
        start.Environment.Remove("H2_USB_DEVICES");
        if (usbDevices != null) start.Environment["H2_USB_DEVICES"] = usbDevices;
        using Process process = Process.Start(start);
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(120000))
        {
            process.Kill(true);
            throw new TimeoutException(example + " did not end");
        }
        return new ProgramRun(process.ExitCode, output.Result, errors.Result);
    }

    /// <summary>What the stand-in says a channel emits while it runs with RF on, in order.</summary>
    public List<string> Running => Errors.Split('\n')
        .Where(line => line.StartsWith(Emits) && line.Contains("RF on, running"))
        .Select(line => line.Substring(Emits.Length).Trim()).ToList();

    /// <summary>What the stand-in says of the channel last.</summary>
    public string LastEmitted => Errors.Split('\n').Last(line => line.StartsWith(Emits)).Substring(Emits.Length).Trim();
}
