/*
 * Makes a new, uniquely named folder under the temp path for each call; folders are not removed
 * afterwards.
 */
using System;
using System.IO;

namespace Recar2.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            var path = Path.Combine(Path.GetTempPath(), "recar2-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
