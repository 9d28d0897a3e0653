/*
 * Starts a game executable with connect and player-name switches, either once for a normal launch
 * or repeatedly as a paced sequence of dev clients. Both entry points run the same validation
 * first, then build an argument string and pass it to a starter that tries shell execution and, if
 * that throws, retries without the shell. The dev sequence keeps a flag that is read and written
 * under a one-slot semaphore, so only one sequence runs at a time, and a second caller gets a
 * failure result instead of waiting. Outcomes come back as LaunchResult values, while cancellation
 * surfaces as an exception from the awaited waits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DortaTor.Models;

namespace DortaTor.Services;

public sealed class LaunchService
{
    /// <summary>
    /// Held only around the check-and-set and the reset of _devLaunchInProgress, never across
    /// process starts or delays.
    /// </summary>
    private readonly SemaphoreSlim _devLaunchLock = new(1, 1);
    private bool _devLaunchInProgress;

    public bool IsDevLaunchInProgress => _devLaunchInProgress;

    public LaunchResult Launch(LauncherConfig config, string ip, string port)
    {
        var validation = ValidateLaunch(config, ip, port);
        if (!validation.Success)
        {
            return validation;
        }

        var address = ip + ":" + port;
        var nick = config.NetPlayerName.Trim();
        return StartProcess(config.GamePath, BuildArgs(address, nick));
    }

    public async Task<LaunchResult> LaunchDevSequenceAsync(LauncherConfig config, string ip, string port, CancellationToken cancellationToken = default)
    {
        var validation = ValidateLaunch(config, ip, port);
        if (!validation.Success)
        {
            return validation;
        }

        // Checked after the shared validation, so path, address and nick errors are reported
        // first.
        if (config.DevLaunchCount <= 0)
        {
            return LaunchResult.Fail("Dev client count must be at least 1.");
        }

        // Taking the lock for the check-and-set stops two concurrent callers from both seeing
        // false and both starting a sequence.
        await _devLaunchLock.WaitAsync(cancellationToken);
        try
        {
            if (_devLaunchInProgress)
            {
                return LaunchResult.Fail("A dev client launch is already in progress.");
            }

            _devLaunchInProgress = true;
        }
        finally
        {
            _devLaunchLock.Release();
        }

        // The finally below clears the flag on success, on an early failure return, and when the
        // delay is canceled.
        try
        {
            var address = ip + ":" + port;
            var baseName = string.IsNullOrWhiteSpace(config.NetPlayerName)
                ? "Dev"
                : config.NetPlayerName.Trim();
            // A single client keeps the bare name. With more clients, each gets a numeric suffix,
            // so baseName "Dev" with DevStartNumber 3 and a count of 2 gives "Dev3" and "Dev4".
            var useNumberedNames = config.DevLaunchCount > 1;

            for (var index = 0; index < config.DevLaunchCount; index++)
            {
                var nick = useNumberedNames
                    ? $"{baseName}{config.DevStartNumber + index}"
                    : baseName;

                var result = StartProcess(config.GamePath, BuildDevArgs(address, nick, config.DevUseMulti));
                if (!result.Success)
                {
                    // Stops at the first client that fails to start, and clients already started
                    // keep running.
                    return result;
                }

                // Waits only between clients, not after the last one, and a negative delay is
                // clamped to zero.
                if (index + 1 < config.DevLaunchCount)
                {
                    await Task.Delay(Math.Max(0, config.DevLaunchDelayMs), cancellationToken);
                }
            }

            return LaunchResult.Ok($"Launching {config.DevLaunchCount} dev client(s)...");
        }
        finally
        {
            // Uses CancellationToken.None so the flag is still reset when the caller's token has
            // been canceled.
            await _devLaunchLock.WaitAsync(CancellationToken.None);
            try
            {
                _devLaunchInProgress = false;
            }
            finally
            {
                _devLaunchLock.Release();
            }
        }
    }

    private static LaunchResult ValidateLaunch(LauncherConfig config, string ip, string port)
    {
        if (string.IsNullOrWhiteSpace(config.GamePath) || !File.Exists(config.GamePath))
        {
            return LaunchResult.Fail("Set a valid game path in Settings before connecting.");
        }

        if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(port))
        {
            return LaunchResult.Fail("Select or enter a server IP and port first.");
        }

        // The parsed value is used only for the range check, and the original string goes into the
        // address unchanged.
        if (!int.TryParse(port, out var parsedPort) || parsedPort < 1 || parsedPort > 65535)
        {
            return LaunchResult.Fail("Server port must be a number between 1 and 65535.");
        }

        if (string.IsNullOrWhiteSpace(config.NetPlayerName))
        {
            return LaunchResult.Fail("Set a nick in Settings before connecting.");
        }

        return LaunchResult.Ok();
    }

    /// <summary>
    /// Returns Ok as soon as either attempt starts the process. If both throw, the message carries
    /// both exception texts.
    /// </summary>
    private static LaunchResult StartProcess(string exePath, string args)
    {
        Exception? shellFailure = null;

        try
        {
            StartProcess(exePath, args, useShellExecute: true);
            return LaunchResult.Ok();
        }
        catch (Exception ex)
        {
            shellFailure = ex;
        }

        try
        {
            StartProcess(exePath, args, useShellExecute: false);
            return LaunchResult.Ok();
        }
        catch (Exception ex)
        {
            var shellDetail = shellFailure?.Message ?? "Unknown shell start failure.";
            return LaunchResult.Fail("Failed to start the game executable. Shell launch: " + shellDetail + " Fallback launch: " + ex.Message);
        }
    }

    private static void StartProcess(string exePath, string args, bool useShellExecute)
    {
        // Returns null for a root path, which becomes an empty working directory below.
        var workingDirectory = Path.GetDirectoryName(exePath);
        // Disposing releases only this Process object, not the started game.
        using var process = new Process();
        process.StartInfo.FileName = exePath;
        process.StartInfo.WorkingDirectory = workingDirectory ?? string.Empty;
        process.StartInfo.Arguments = args;
        process.StartInfo.UseShellExecute = useShellExecute;
        process.Start();
    }

    private static string BuildArgs(string address, string nick)
    {
        var builder = new StringBuilder();
        AppendSwitch(builder, "+connect", address);
        AppendSwitch(builder, "+NetPlayerName", nick);
        return builder.ToString();
    }

    private static string BuildDevArgs(string address, string nick, bool useMulti)
    {
        var builder = new StringBuilder();
        if (useMulti)
        {
            // When enabled, +multi comes first, ahead of the connect and name switches.
            AppendBareSwitch(builder, "+multi");
        }

        AppendSwitch(builder, "+connect", address);
        AppendSwitch(builder, "+NetPlayerName", nick);
        return builder.ToString();
    }

    private static void AppendBareSwitch(StringBuilder builder, string switchName)
    {
        if (builder.Length > 0)
        {
            builder.Append(' ');
        }

        builder.Append(switchName);
    }

    private static void AppendSwitch(StringBuilder builder, string switchName, string value)
    {
        if (builder.Length > 0)
        {
            builder.Append(' ');
        }

        builder.Append(switchName);
        builder.Append(' ');
        builder.Append('"');
        // Double quotes are removed so a value cannot end its quoted argument early, so Dev"3 is
        // passed as "Dev3".
        builder.Append(value.Replace("\"", string.Empty));
        builder.Append('"');
    }
}

/// <summary>
/// Immutable outcome of a launch attempt, and Ok without an argument carries an empty message.
/// </summary>
public sealed class LaunchResult
{
    private LaunchResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public bool Success { get; }
    public string Message { get; }

    public static LaunchResult Ok(string message = "") => new(true, message);

    public static LaunchResult Fail(string message) => new(false, message);
}
