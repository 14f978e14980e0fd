/*
 * Exercises the queue worker, the store's first layout, result files, intake pruning and outcome
 * names, each test against a throwaway TempStore. Because every test builds its own store, file
 * counts and log text reflect only that test.
 */
using System;
using System.IO;
using Xunit;

namespace Evlera.Helper.Tests
{
    public class QueueTests
    {
        const string ReqId = "0f8fad5b-d9cb-469f-a165-70867728950e";

        [Fact]
        public void AnEntryThatIsNoRequestIsRemovedAsJunk()
        {
            using (TempStore t = new TempStore())
            {
                // This file in the queue folder is not a request; the run still ends Ok, deletes
                // it and logs the removal.
                string junk = Path.Combine(t.Store.QueueDir, "notes.txt");
                File.WriteAllText(junk, "hello");
                Assert.Equal(ExitCodes.Ok, Worker.Run(t.Store, "test", t.Log, Limits.MaxRequestsPerRun, Limits.MaxRunSeconds));
                Assert.False(File.Exists(junk));
                Assert.Contains("queue-junk-removed", t.LogText());
            }
        }

        [Fact]
        public void AnEmptyQueueRunsClean()
        {
            using (TempStore t = new TempStore())
            {
                Assert.Equal(ExitCodes.Ok, Worker.Run(t.Store, "test", t.Log, Limits.MaxRequestsPerRun, Limits.MaxRunSeconds));
                // The assertion matches raw log text, so it relies on the log writing event first
                // and entries next, with no spaces.
                Assert.Contains("\"event\":\"queue-run\",\"entries\":0", t.LogText());
            }
        }

        [Fact]
        public void AFirstRunLaysOutTheStoreWhoseRootIsNotThereYet()
        {
            string parent = Path.Combine(Path.GetTempPath(), "evlera-test-" + Guid.NewGuid().ToString("N"));
            // Only the parent is made unique here; the Evlera root under it does not exist until
            // the Store constructor lays it out, intake folder included.
            try { Assert.True(Directory.Exists(new Store(Path.Combine(parent, "Evlera")).IntakeDir)); }
            finally { Directory.Delete(parent, true); }
        }

        [Fact]
        public void APublishedResultReadsBack()
        {
            using (TempStore t = new TempStore())
            {
                ResultRecord result;
                // Before anything is published the file is missing, which reads as Absent, not
                // Unknown.
                Assert.Equal(Lookup.Absent, Results.Read(t.Store, ReqId, out result));

                Assert.True(Results.Publish(t.Store, new ResultRecord { ReqId = ReqId, RequesterSid = "S-1-5-21-1-2-3-1001", Action = "hide", Outcome = 7, Detail = "hidden 1 of 2" }, t.Log));
                Assert.Equal(Lookup.Found, Results.Read(t.Store, ReqId, out result));
                Assert.Equal("S-1-5-21-1-2-3-1001", result.RequesterSid);
                Assert.Equal(7, result.Outcome);
                Assert.Equal("hidden 1 of 2", result.Detail);
                // Exactly one file: the temp file was moved into place, not left beside it.
                Assert.Single(Directory.GetFiles(t.Store.ResultsDir));

                File.WriteAllText(Path.Combine(t.Store.ResultsDir, ReqId + ".json"), "this is not json");
                // A file that is present but not JSON reads as Unknown, not as Found with a null
                // record.
                Assert.Equal(Lookup.Unknown, Results.Read(t.Store, ReqId, out result));
            }
        }

        [Fact]
        public void PruneDropsTheExpiredThenTheOldestBeyondTheCap()
        {
            using (TempStore t = new TempStore())
            {
                DateTime now = DateTime.UtcNow;
                string expired = Path.Combine(t.Store.ResultsDir, "expired.json");
                File.WriteAllText(expired, "{}");
                // One hour past the lifetime, so it is expired; it is also the oldest, so it comes
                // last in PruneDir's newest-first order.
                File.SetLastWriteTimeUtc(expired, now - Limits.ResultLifetime - TimeSpan.FromHours(1));
                for (int i = 0; i < Limits.MaxKeptResults + 2; i++)
                {
                    string p = Path.Combine(t.Store.ResultsDir, i.ToString("D4") + ".json");
                    File.WriteAllText(p, "{}");
                    // File i is i minutes old, so 0000 is the newest and the names sort the same
                    // way as the ages.
                    File.SetLastWriteTimeUtc(p, now - TimeSpan.FromMinutes(i));
                }

                Results.Prune(t.Store, t.Log);

                // With K the cap, K+2 fresh files and one expired: 0000 to K-1 are kept, K and K+1
                // fall to the cap, and the expired one goes too, leaving exactly K.
                Assert.Equal(Limits.MaxKeptResults, Directory.GetFiles(t.Store.ResultsDir).Length);
                Assert.False(File.Exists(expired));
                Assert.True(File.Exists(Path.Combine(t.Store.ResultsDir, "0000.json")));
                Assert.False(File.Exists(Path.Combine(t.Store.ResultsDir, (Limits.MaxKeptResults + 1).ToString("D4") + ".json")));
            }
        }

        [Fact]
        public void IntakePruneDropsOnlyExpiredDoneRecords()
        {
            using (TempStore t = new TempStore())
            {
                string accepted = "1b4e28ba-2fa1-11d2-883f-0016d3cca427";
                Assert.True(Intake.Write(t.Store, new IntakeRecord { ReqId = ReqId, Phase = "done", Outcome = 0 }, t.Log));
                Assert.True(Intake.Write(t.Store, new IntakeRecord { ReqId = accepted, Phase = "accepted" }, t.Log));
                foreach (string p in Directory.GetFiles(t.Store.IntakeDir))
                    File.SetLastWriteTimeUtc(p, DateTime.UtcNow - Limits.IntakeLifetime - TimeSpan.FromDays(1));

                Intake.Prune(t.Store, t.Log);

                Assert.False(File.Exists(Path.Combine(t.Store.IntakeDir, ReqId + ".json")));
                Assert.True(File.Exists(Path.Combine(t.Store.IntakeDir, accepted + ".json")));
            }
        }

        [Fact]
        public void OutcomesAreNamed()
        {
            Assert.Equal("busy", Results.NameOf(ExitCodes.Busy));
            // 22 has no ExitCodes constant but is named by its literal case; 42 has no case and
            // comes back as digits.
            Assert.Equal("entry-refused", Results.NameOf(22));
            Assert.Equal("42", Results.NameOf(42));
        }
    }
}
