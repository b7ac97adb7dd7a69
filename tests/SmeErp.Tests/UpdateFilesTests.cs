/*
 * Checks that Activate swaps the staged folder in, and moves the folders back when the startup
 * check fails.
 */
using SmeErp.Updater;
using Xunit;

namespace SmeErp.Tests;

public sealed class UpdateFilesTests : IDisposable
{
    /// <summary>
    /// Each test object gets its own temporary directory, so parallel tests never share folders,
    /// and Dispose deletes it with everything inside.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("smeerp-").FullName;
    private string At(string name) => Path.Combine(dir, name);

    /// <summary>
    /// Every test starts with an installed "app" folder whose exe reads "old" and a staged "next"
    /// folder whose exe reads "new", so a file's text shows which folder ended up where.
    /// </summary>
    public UpdateFilesTests()
    {
        Directory.CreateDirectory(At("app")); File.WriteAllText(At("app/SmeErp.exe"), "old");
        Directory.CreateDirectory(At("next")); File.WriteAllText(At("next/SmeErp.exe"), "new");
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void Activate_leaves_the_new_folder_at_target()
    {
        // The startup check does nothing, so activation succeeds; the second callback throws, so
        // this test only passes if that exception does not escape Activate on success.
        UpdateFiles.Activate(At("app"), At("next"), At("backup"), At("failed"), () => { }, () => throw new Exception("stop"));
        Assert.Equal("new", File.ReadAllText(At("app/SmeErp.exe")));
        Assert.Equal("old", File.ReadAllText(At("backup/SmeErp.exe")));
    }

    [Fact]
    public void Activate_moves_the_folders_back_when_the_startup_check_fails()
    {
        var stopped = false;
        // The startup check throws, and the second callback records that it was run.
        var error = Assert.Throws<IOException>(() => UpdateFiles.Activate(At("app"), At("next"), At("backup"), At("failed"),
            () => throw new IOException("did not start"), () => stopped = true));
        Assert.Equal("did not start", error.Message);
        Assert.True(stopped);
        Assert.Equal("old", File.ReadAllText(At("app/SmeErp.exe")));
        // After the rollback, the rejected release is kept under the failed path and the backup
        // folder is gone.
        Assert.Equal("new", File.ReadAllText(At("failed/SmeErp.exe")));
        Assert.False(Directory.Exists(At("backup")));

        // When stopping fails too, the startup error is kept beside the stop error.
        Directory.CreateDirectory(At("next")); File.WriteAllText(At("next/SmeErp.exe"), "new");
        // A new failed path is used because the first run left "failed" in place.
        var both = Assert.Throws<AggregateException>(() => UpdateFiles.Activate(At("app"), At("next"), At("backup"), At("failed2"),
            () => throw new IOException("did not start"), () => throw new IOException("still running")));
        Assert.Equal(new[] { "did not start", "still running" }, both.InnerExceptions.Select(e => e.Message));
        // Unlike the first case, the old release is still found in backup when stopping fails.
        Assert.Equal("old", File.ReadAllText(At("backup/SmeErp.exe")));
    }
}
