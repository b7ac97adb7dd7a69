/*
 * Swaps in the staged folder by two renames, runs the startup check, and on failure renames the
 * folders back and rethrows.
 */
namespace SmeErp.Updater;

// 将“验证成功后保存旧版、安装新版并验证启动”作为单一原子流程复用。
// 该类仅操作调用方提供的路径，不接触任何账套数据。
internal static class UpdateFiles
{
    internal static void Activate(string target, string next, string backup, string failed, Action verifyStartup, Action stop)
    {
        Directory.Move(target, backup);
        var replaced = false;
        try
        {
            Directory.Move(next, target);
            replaced = true;
            verifyStartup();
        }
        catch
        {
            // If stop throws, the backup is left where it is.
            if (replaced) { stop(); Directory.Move(target, failed); }
            Directory.Move(backup, target);
            throw;
        }
    }
}
