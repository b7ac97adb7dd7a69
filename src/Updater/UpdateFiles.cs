/*
 * Swaps in the staged folder by two renames, runs the startup check, and on failure renames the
 * folders back and rethrows, keeping the startup error if moving back fails too.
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
        catch (Exception error)
        {
            // If stop or a move back throws, the backup is left where it is, and that error is
            // thrown together with the startup error.
            try
            {
                if (replaced) { stop(); Directory.Move(target, failed); }
                Directory.Move(backup, target);
            }
            catch (Exception restore) { throw new AggregateException(error, restore); }
            throw;
        }
    }
}
