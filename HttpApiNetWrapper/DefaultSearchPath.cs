/*
 * Searches for a lib\FFmpeg\bin folder that matches the process bitness, starting at the working
 * directory and climbing through parent folders. It puts the first match's absolute path at the
 * front of this process's PATH, and leaves PATH alone when nothing is found.
 */
using System;
using System.IO;
using System.Reflection;

public static class DefaultSearchPath
{
    /// <summary>
    /// An 8-byte pointer means a 64-bit process, which picks the x64 folder; otherwise x86 is used.
    /// </summary>
    private static bool NaiveX64 => IntPtr.Size == 8;
    public static void Configure()
    {
        var path = ".";

        string pathToFfmpegSearchPath = null;
        int ups = 0;
        bool found = false;
        while (Directory.Exists(path))
        {
            pathToFfmpegSearchPath = path + @"\lib\FFmpeg\bin\" + (NaiveX64 ? "x64" : "x86");

            if (Directory.Exists(pathToFfmpegSearchPath))
            {
                found = true;
                break;
            }

            path = Path.Combine(path, "..");
            ups++;
            // Each pass checks a level and then increments ups, so the current folder plus at most
            // five parents are tried (levels 0 to 5).
            if (5<ups) break;
        }

        if (!found) return;

        // The path found from the working directory is made absolute, so PATH names that folder.
        var replacement = Path.GetFullPath(pathToFfmpegSearchPath);

        var originalPath = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", replacement + ";" + originalPath);
    }
 
}
