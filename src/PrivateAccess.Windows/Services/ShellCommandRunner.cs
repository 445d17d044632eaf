/*
 * Starts a program with no window and no shell, and can feed it text on standard input. It returns
 * the exit code along with everything written to standard output and standard error. The three
 * public methods differ only in which part of that result they return and whether input is sent.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PrivateAccess.Windows.Services;

public sealed class ShellCommandRunner
{
    public async Task<int> RunAsync(string fileName, string arguments, CancellationToken cancellationToken = default)
    {
        var result = await RunWithOutputAsync(fileName, arguments, cancellationToken);
        return result.ExitCode;
    }

    public async Task<ShellCommandResult> RunWithOutputAsync(
        string fileName,
        string arguments,
        CancellationToken cancellationToken = default)
    {
        return await RunWithOutputAsync(fileName, arguments, null, cancellationToken);
    }

    public async Task<ShellCommandResult> RunWithInputAsync(
        string fileName,
        string arguments,
        string standardInput,
        CancellationToken cancellationToken = default)
    {
        return await RunWithOutputAsync(fileName, arguments, standardInput, cancellationToken);
    }

    private async Task<ShellCommandResult> RunWithOutputAsync(
        string fileName,
        string arguments,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = standardInput is not null,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Process.Start can return null. That case becomes an exception naming the program.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Unable to start process {fileName}");

        // The input is written in full and the stream closed before output is read, so the program
        // sees the end of its input.
        if (standardInput is not null)
        {
            await process.StandardInput.WriteAsync(standardInput);
            process.StandardInput.Close();
        }

        // Both output streams are read concurrently while waiting for exit, and their tasks are
        // awaited only after the process ends.
        var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var standardError = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);

        return new ShellCommandResult(process.ExitCode, await standardOutput, await standardError);
    }
}
