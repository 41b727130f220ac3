/*
 * Locates test input copied beside the test assembly under a data folder, and creates scratch
 * folders in the temp directory, each named with a new GUID so that tests do not share one.
 */
using System;
using System.IO;

namespace valsafen.Tests
{
    internal static class TestData
    {
        public static string Path(string relative)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, "data", relative);
        }

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string NewDir()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valsafen-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
