using CalnoTor.Core.Debug;
using Xunit;

namespace CalnoTor.Tests.Core;

public sealed class DebugLogServiceTests
{
    [Fact]
    public void FileLoggingAppendsOneLinePerEntryToTheDaysFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "calnotor-log-" + Guid.NewGuid().ToString("N"));
        var log = DebugLogService.Instance;
        var marker = Guid.NewGuid().ToString("N");
        try
        {
            log.ConfigureFileLogging(true, dir);
            log.Log(LogCategory.Atualizacao, "primeira " + marker);
            log.Log(LogCategory.Erro, "segunda " + marker);
        }
        finally
        {
            log.ConfigureFileLogging(false, dir);
        }

        var entry = log.GetSnapshot().Last(e => e.Message == "segunda " + marker);
        var file = Assert.Single(Directory.GetFiles(dir));
        var lines = File.ReadAllLines(file).Where(l => l.Contains(marker)).ToList();
        Directory.Delete(dir, true);

        Assert.Equal($"log-{entry.Timestamp:yyyyMMdd}.txt", Path.GetFileName(file));
        Assert.Equal(2, lines.Count);
        Assert.Contains("[Atualizacao] primeira " + marker, lines[0]);
        Assert.Equal(entry.ToString(), lines[1]);
        Assert.StartsWith(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), lines[1]);
    }
}
