/*
 * Drives UpdateTransaction through a fake IUpdateMachine that moves real directories via
 * BinaryImages. Install swaps the Next image into Current, then keeps or rolls back the swap
 * depending on the acknowledgement. Recover resumes from a saved transaction phase. The fake keeps
 * the saved transaction in memory and records each reported status, so the tests can check both
 * the final phase and the reports.
 */
using ZennoRio.Security.Agent.UpdateCore;

namespace ZennoRio.Tests.UpdateCore;

public class UpdateTransactionTests
{
    /// <summary>
    /// Stop and Start do nothing, and Ack returns its fixed answer at once, so the timeout never
    /// elapses. The existence checks look at the real directories.
    /// </summary>
    sealed class Machine(BinaryImages images, bool acknowledged) : IUpdateMachine
    {
        public Transaction? Saved;
        public readonly List<string> Results = [];
        public Transaction Read() => Saved!;
        public void Save(Transaction value) => Saved = value;
        public bool CurrentExists => Directory.Exists(images.Current);
        public bool PreviousExists => Directory.Exists(images.Previous);
        public void Stop() { }
        public void Start() { }
        public void Preserve() => images.Preserve();
        public void Activate() => images.Activate();
        public void Restore() => images.Restore();
        public Task<bool> Ack(Transaction transaction, TimeSpan timeout) => Task.FromResult(acknowledged);
        public void Result(Transaction transaction, string status) => Results.Add(status);
    }

    static BinaryImages Images()
    {
        // Current holds version.txt "old" and Next holds "new", so the file's content afterwards
        // shows which image is active.
        var images = new BinaryImages(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory(images.Current);
        File.WriteAllText(Path.Combine(images.Current, "version.txt"), "old");
        Directory.CreateDirectory(images.Next);
        File.WriteAllText(Path.Combine(images.Next, "version.txt"), "new");
        return images;
    }

    [Theory]
    [InlineData(true, "SUCCEEDED", "HEALTHY", "new")]
    [InlineData(false, "ROLLED_BACK", "ROLLED_BACK", "old")]
    public async Task InstallSwapsOrRollsBack(bool acknowledged, string result, string phase, string running)
    {
        var images = Images();
        var machine = new Machine(images, acknowledged);
        // The transaction starts in phase STAGED with version 1.0.2.
        await new UpdateTransaction(machine).Install(new Transaction(Guid.NewGuid().ToString(), "1.0.2", "n", "STAGED"));
        // Each outcome reports exactly one status. An acknowledged install ends HEALTHY with "new"
        // active; an unacknowledged one ends ROLLED_BACK with "old" restored. In both cases Next
        // no longer exists.
        Assert.Equal([result], machine.Results);
        Assert.Equal(phase, machine.Saved!.Phase);
        Assert.Equal(running, File.ReadAllText(Path.Combine(images.Current, "version.txt")));
        Assert.False(Directory.Exists(images.Next));
    }

    [Fact]
    public async Task RecoverRollsBackAnInterruptedSwap()
    {
        var images = Images();
        // Preserve then Activate reproduces the directory state just after a swap, with phase
        // SWAPPED saved.
        images.Preserve();
        images.Activate();
        var machine = new Machine(images, true) { Saved = new Transaction("r", "1.0.2", "n", "SWAPPED") };
        // Recover rolls back from SWAPPED even though this machine would acknowledge, and reports
        // ROLLED_BACK once.
        await new UpdateTransaction(machine).Recover();
        Assert.Equal(["ROLLED_BACK"], machine.Results);
        Assert.Equal("old", File.ReadAllText(Path.Combine(images.Current, "version.txt")));
    }
}
