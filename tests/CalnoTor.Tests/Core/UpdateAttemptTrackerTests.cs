using CalnoTor.Core.Update;
using Xunit;

namespace CalnoTor.Tests.Core;

public sealed class UpdateAttemptTrackerTests : IDisposable
{
    private static readonly Version Target = new(1, 4, 0, 0);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "calnotor-attempt-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, true);
        }
    }

    [Fact]
    public void RepeatedAttemptsOfOneVersionBlockItButNotAnother()
    {
        var tracker = new UpdateAttemptTracker(_dir);
        for (var i = 0; i < UpdateAttemptTracker.MaxAttempts - 1; i++)
        {
            tracker.RecordAttempt(Target);
        }

        Assert.False(tracker.IsBlocked(Target));
        tracker.RecordAttempt(Target);
        Assert.True(tracker.IsBlocked(Target));
        Assert.False(tracker.IsBlocked(new Version(1, 4, 0, 1)));

        tracker.RecordAttempt(new Version(1, 5, 0, 0));
        Assert.False(tracker.IsBlocked(Target));
    }

    [Fact]
    public void ReconcileReportsFailureUntilTheVersionIsReachedThenForgetsIt()
    {
        var tracker = new UpdateAttemptTracker(_dir);
        tracker.RecordAttempt(Target);
        tracker.RecordAttempt(Target);

        // O beta do 1.4.0 ainda não é o 1.4.0.
        Assert.Equal(new UpdateAttemptResult(UpdateAttemptOutcome.Failed, Target, 2), tracker.Reconcile(new Version(1, 4, 0, 3)));
        Assert.Equal(new UpdateAttemptResult(UpdateAttemptOutcome.Succeeded, Target, 2), tracker.Reconcile(Target));
        Assert.False(File.Exists(Path.Combine(_dir, UpdateAttemptTracker.FileName)));
        Assert.Equal(UpdateAttemptOutcome.None, tracker.Reconcile(Target).Outcome);
    }

    [Fact]
    public void UnreadableFileCountsAsNoAttempt()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, UpdateAttemptTracker.FileName), """{"version":"1.4.x","attempts":9}""");

        var tracker = new UpdateAttemptTracker(_dir);

        Assert.False(tracker.IsBlocked(Target));
        Assert.Equal(UpdateAttemptOutcome.None, tracker.Reconcile(Target).Outcome);
    }
}
