/*
 * Checks Logger's choice of log folder and its level filter. UseLogFolders tries candidate folders
 * in order and records one attempt per folder with its error. When no candidate can be written it
 * leaves no log file. The variable named by EnvLogDir leads the candidate list. Setting Level both
 * filters messages and writes the level to logger.json in the application data folder. Logger is
 * static, so each test restores what it changed in finally.
 */
namespace KeyHoleDataModel.Tests;

public class LoggerTests
{
    [Fact]
    public void TheFirstWritableFolderIsUsedAndEachRejectionIsKept()
    {
        // A plain file standing where a folder is needed makes the first candidate, a folder under
        // it, impossible to create.
        var blocker = Path.Combine(TestEnvironment.NewFolder(), "a-file");
        File.WriteAllText(blocker, "");
        var good = TestEnvironment.NewFolder();
        try
        {
            Logger.UseLogFolders(new[] { Path.Combine(blocker, "logs"), good });
            Assert.Equal(good, Logger.LogFolder);
            Assert.True(Logger.LogFileActive);
            Assert.StartsWith(Path.Combine(good, Logger.FilePrefix), Logger.LogFilePath);
            // One entry for each of the two folders tried: the blocked one fails with an error
            // text, and the good one succeeds.
            var attempts = Logger.LogFileAttempts;
            Assert.Equal(2, attempts.Count);
            Assert.False(attempts[0].Ok);
            Assert.False(string.IsNullOrEmpty(attempts[0].Error));
            Assert.True(attempts[1].Ok);

            // With only the unwritable folder, the logger ends with no folder, no active file and
            // no path.
            Logger.UseLogFolders(new[] { Path.Combine(blocker, "logs") });
            Assert.Null(Logger.LogFolder);
            Assert.False(Logger.LogFileActive);
            Assert.Null(Logger.LogFilePath);
        }
        finally
        {
            Logger.UseLogFolders(null);
        }
    }

    [Fact]
    public void TheEnvironmentVariableLeadsTheCandidates()
    {
        var folder = TestEnvironment.NewFolder();
        Environment.SetEnvironmentVariable(Logger.EnvLogDir, folder);
        try
        {
            var candidates = Logger.LogFolderCandidates();
            Assert.Equal(folder, candidates[0]);
            // The candidate list holds no duplicates, compared ignoring case.
            Assert.Equal(candidates.Count, candidates.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }
        finally
        {
            Environment.SetEnvironmentVariable(Logger.EnvLogDir, null);
        }
    }

    [Fact]
    public void MessagesBelowTheLevelAreDroppedAndTheLevelIsSaved()
    {
        var heard = new List<(LogLevel, string)>();
        // Filters on the prefix because MessageLogged also carries messages logged elsewhere in
        // the process.
        void Listen(LogLevel level, string message) { if (message.StartsWith("level-test")) heard.Add((level, message)); }
        Logger.MessageLogged += Listen;
        try
        {
            Logger.Level = LogLevel.Warning;
            // Info is below Warning and never reaches the listener; Error passes.
            Logger.Log(LogLevel.Info, "level-test info");
            Logger.Log(LogLevel.Error, "level-test error");
            Assert.Equal(new[] { (LogLevel.Error, "level-test error") }, heard);
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvlaRen", "logger.json");
            // The file holds just the level's name.
            Assert.Equal("Warning", File.ReadAllText(saved));
        }
        finally
        {
            Logger.MessageLogged -= Listen;
            Logger.Level = LogLevel.Info;
        }
    }
}
