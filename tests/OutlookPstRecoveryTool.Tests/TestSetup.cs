using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The logging tests purge the one shared log folder, so no other test may write logs meanwhile.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookPstRecoveryTool.Tests
{
    internal static class TestSetup
    {
        /// <summary>Keeps the logs the services write out of the user's own profile.</summary>
        [ModuleInitializer]
        internal static void RedirectLocalAppData()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pst-tests-data-").FullName);
        }
    }

    /// <summary>Gives each test a fresh temporary folder, removed afterwards.</summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string _dir = Directory.CreateTempSubdirectory("pst-tests-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);
    }

    /// <summary>Records reports as they are made, on the reporting thread.</summary>
    internal sealed class ListProgress<T> : IProgress<T>
    {
        public List<T> Reports { get; } = new List<T>();

        public void Report(T value)
        {
            lock (Reports) Reports.Add(value);
        }
    }
}
