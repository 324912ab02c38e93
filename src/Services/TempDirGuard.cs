/*
 * Checks that an environment variable names an existing directory; if not, it creates a fallback
 * directory, warns, and points the variable at it. Optional delegates replace the environment and
 * file-system calls, and a null delegate means the real call is used.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace QualeNia.Core.Services;

public static class TempDirGuard
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ValidateAndReset(
        string envVarName,
        string fallbackPath,
        Action<string>? warn = null,
        Func<string, string?>? readEnv = null,
        Action<string, string>? writeEnv = null,
        Func<string, bool>? directoryExists = null,
        Action<string>? createDirectory = null)
    {
        if (readEnv == null)
        {
            readEnv = name => Environment.GetEnvironmentVariable(name);
        }
        if (writeEnv == null)
        {
            writeEnv = (name, value) => Environment.SetEnvironmentVariable(name, value);
        }
        if (directoryExists == null)
        {
            directoryExists = Directory.Exists;
        }
        if (createDirectory == null)
        {
            // Any creation failure is swallowed, so the variable is still reset to the fallback
            // path.
            createDirectory = path =>
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                }
            };
        }

        var existing = readEnv(envVarName);
        // A null or empty value, or a path that is not an existing directory, leads to the reset
        // below.
        if (!string.IsNullOrEmpty(existing) && directoryExists(existing))
        {
            return true;
        }

        createDirectory(fallbackPath);
        // The warning shows the old value, or "(null)" when the variable was unset.
        warn?.Invoke($"{envVarName} is '{existing ?? "(null)"}' — missing or does not exist; falling back to '{fallbackPath}'");
        writeEnv(envVarName, fallbackPath);
        // False tells the caller that the variable was replaced.
        return false;
    }
}
