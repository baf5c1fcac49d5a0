/*
 * Exercises LocalLicense over a LicenseStore in a scratch folder, with a clock that the test
 * moves. Adopting writes the licence and moves the high-water mark to the clock. A wound-back
 * clock is reported and leaves the mark alone, while a later clock licenses and moves it forward.
 * Relinquishing deletes the file. A paste that does not verify writes nothing and leaves the mark
 * untouched.
 */
using Brasatro.Core.Licensing;
using Brasatro.Tests.Imaging;

namespace Brasatro.Tests.Licensing;

public sealed class LocalLicenseTests : IDisposable
{
    private readonly ScratchFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void Adopt_current_relinquish_keep_the_file_and_the_mark_in_step()
    {
        var store = new LicenseStore(_folder.Path);
        var now = TestLicenses.Now;
        // The lambda captures the local now, so each reassignment below moves the licence's clock.
        var local = TestLicenses.Local(store, () => now);
        var licence = TestLicenses.Sign();

        Assert.Equal(LicenseStatus.Missing, local.Current().Status);
        Assert.Equal(LicenseStatus.Licensed, local.Adopt(licence).Status);
        Assert.Equal(licence, store.ReadLicenseFile());
        Assert.Equal(now, store.ReadHighWaterMark());

        // A clock wound back is caught and does not move the mark; the real time licenses again.
        now = TestLicenses.Now.AddHours(-1);
        Assert.Equal(LicenseStatus.ClockRolledBack, local.Current().Status);
        // Advancing to an earlier time leaves the mark where it is.
        store.AdvanceHighWaterMark(now);
        Assert.Equal(TestLicenses.Now, store.ReadHighWaterMark());
        now = TestLicenses.Now.AddHours(1);
        Assert.Equal(LicenseStatus.Licensed, local.Current().Status);
        // A successful check at a later time moves the mark up to that time.
        Assert.Equal(now, store.ReadHighWaterMark());

        Assert.Equal(LicenseStatus.Missing, local.Relinquish().Status);
        Assert.Null(store.ReadLicenseFile());
    }

    [Theory]
    [InlineData("not a licence")]
    [InlineData("{\"key_id\": \"1\", \"payload\": \"e30=\", \"signature\": \"AAAA\"}")]
    public void Adopt_a_bad_paste_writes_nothing_and_leaves_the_mark(string paste)
    {
        var store = new LicenseStore(_folder.Path);
        // The mark sits at Now while the clock reads a day later, so a failed adopt that moved the
        // mark would show here.
        store.AdvanceHighWaterMark(TestLicenses.Now);
        var local = TestLicenses.Local(store, () => TestLicenses.Now.AddDays(1));

        Assert.NotEqual(LicenseStatus.Licensed, local.Adopt(paste).Status);
        Assert.Null(store.ReadLicenseFile());
        Assert.Equal(TestLicenses.Now, store.ReadHighWaterMark());
    }
}
