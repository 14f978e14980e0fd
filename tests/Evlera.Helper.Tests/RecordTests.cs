/*
 * Covers sealed job records from end to end: saving with and without a key, reading back and
 * verifying, detecting a changed byte, the exact form of the seal line, request and job id rules,
 * single-line log output and Restore's refusals.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Xunit;

namespace Evlera.Helper.Tests
{
    public class RecordTests
    {
        const string ReqId = "3F2504E0-4F89-11D3-9A0C-0305E82C3301";

        static JobRecord Sample()
        {
            // JobId is derived from the upper-case id while ReqId is stored lower-case; the id
            // test below shows the derivation gives the same result either way.
            JobRecord job = new JobRecord
            {
                SchemaVersion = 2, JobId = Ids.DeriveJobId(ReqId), ReqId = ReqId.ToLowerInvariant(), RequesterSid = "S-1-5-21-1-2-3-1001",
                RequesterHome = @"C:\Users\alice", State = "hidden", RestoreAt = "2026-12-11T08:00:00Z",
            };
            job.Items.Add(new JobItem { OriginalPath = @"C:\Users\alice\Desktop\Mail.lnk", Sha256 = "AB", ItemState = "hidden", Method = "attribute", WasHidden = false });
            return job;
        }

        [Fact]
        public void ASavedRecordReadsBackSealed()
        {
            using (TempStore t = new TempStore())
            {
                JobRecord job = Sample();
                Assert.True(t.Store.SaveJob(job, t.Log));

                Store.LoadedJob loaded = t.Store.ReadJobLoaded(job.JobId);
                Assert.True(loaded.Sealed);
                // The records are compared through their serialized form, so every field must
                // survive the save and load, not just the ones asserted.
                Assert.Equal(Json.FromRecord(job), Json.FromRecord(loaded.Record));
                Assert.True(loaded.Record.Items[0].IsAttribute);
                byte[] payload; string why;
                Assert.True(Seal.Verify(t.Store, loaded.Content, out payload, out why));

                byte[] changed = (byte[])loaded.Content.Clone();
                // Flips the low bit of one byte near the end of the file, in the record body after
                // the seal line, so the failure comes from the seal check rather than from
                // parsing.
                changed[changed.Length - 3] ^= 1;
                Assert.False(Seal.Verify(t.Store, changed, out payload, out why));
                Assert.Equal("seal does not match the record's contents", why);
            }
        }

        [Fact]
        public void WithoutAKeyNothingIsWritten()
        {
            using (TempStore t = new TempStore(withKey: false))
            {
                JobRecord job = Sample();
                // With no key file SaveJob refuses outright: it returns false and no job file
                // appears, not even an unsealed one.
                Assert.False(t.Store.SaveJob(job, t.Log));
                Assert.False(File.Exists(t.Store.JobFilePath(job.JobId)));
                Assert.Contains("seal-refused-no-key", t.LogText());
            }
        }

        [Fact]
        public void TheSealLineIsFoundOnlyInItsOwnForm()
        {
            string digest = new string('A', 64);
            string mac; byte[] payload;
            byte[] bom = { 0xEF, 0xBB, 0xBF };
            // A UTF-8 byte-order mark, the header tag, a 64-character MAC and a CRLF ending;
            // TrySplit accepts all of these and returns the rest as payload.
            byte[] withBom = new byte[3 + Encoding.ASCII.GetByteCount("evlera-seal-1 " + digest + "\r\n{}")];
            bom.CopyTo(withBom, 0);
            Encoding.ASCII.GetBytes("evlera-seal-1 " + digest + "\r\n{}").CopyTo(withBom, 3);
            Assert.True(Seal.TrySplit(withBom, out mac, out payload));
            Assert.Equal(digest, mac);
            Assert.Equal("{}", Encoding.ASCII.GetString(payload));

            // 65 characters before the line break are refused.
            Assert.False(Seal.TrySplit(Encoding.ASCII.GetBytes("evlera-seal-1 " + digest + "0\n{}"), out mac, out payload));
            // 62 characters are refused, whatever follows.
            Assert.False(Seal.TrySplit(Encoding.ASCII.GetBytes("evlera-seal-1 " + digest.Substring(2) + "\n{}xx"), out mac, out payload));
            // A plain record without the header line is refused.
            Assert.False(Seal.TrySplit(Encoding.ASCII.GetBytes("{\"jobId\":\"" + digest + "\"}\n"), out mac, out payload));
        }

        [Fact]
        public void RequestIdsAreGuidsInTheirDashedForm()
        {
            Assert.True(Ids.IsValidReqId(ReqId));
            Assert.True(Ids.IsValidReqId(ReqId.ToLowerInvariant()));
            Assert.False(Ids.IsValidReqId(null));
            Assert.False(Ids.IsValidReqId("{" + ReqId.Substring(1) + "}"));
            // Turning the dashes into zeros keeps the length at 36 but loses the dashed form, so
            // the id fails.
            Assert.False(Ids.IsValidReqId(ReqId.Replace('-', '0')));
            // A non-hex final character and one extra character both fail.
            Assert.False(Ids.IsValidReqId(ReqId.Substring(0, 35) + "G"));
            Assert.False(Ids.IsValidReqId(ReqId + "0"));

            string jobId = Ids.DeriveJobId(ReqId);
            Assert.Equal(jobId, Ids.DeriveJobId(ReqId.ToLowerInvariant()));
            Assert.True(Ids.IsValidReqId(jobId));
            // The job id is a valid dashed id of its own and does not depend on the input's case,
            // yet it differs from the request id.
            Assert.NotEqual(ReqId.ToLowerInvariant(), jobId.ToLowerInvariant());
        }

        [Fact]
        public void ALogLineStaysOneParsableLine()
        {
            using (TempStore t = new TempStore())
            {
                t.Log.Write("odd", new Dictionary<string, object> { { "text", "say \"hi\"\nthen go" }, { "none", null } });
                // The trailing newline is trimmed first, so an embedded newline left unescaped
                // would show up as a second line.
                string[] lines = t.LogText().TrimEnd('\n').Split('\n');
                Assert.Single(lines);
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(lines[0]);
                Assert.Equal("odd", d["event"]);
                Assert.Equal("say \"hi\"\nthen go", d["text"]);
                Assert.Null(d["none"]);
            }
        }

        [Fact]
        public void RestoreRefusesBadIdsAndHoldsRecordsItCannotTrust()
        {
            using (TempStore t = new TempStore())
            {
                // Both refusals happen on an empty store; a malformed id gets a different code
                // from a well-formed id that has no record.
                Assert.Equal(2, Restore.Run(t.Store, 3, t.Log, true, "not-a-job-id"));
                Assert.Equal(3, Restore.Run(t.Store, 3, t.Log, true, Ids.DeriveJobId(ReqId)));

                // No owner can be shown to be SYSTEM's or Administrators' here.
                JobRecord job = Sample();
                Assert.True(t.Store.SaveJob(job, t.Log));
                byte[] before = File.ReadAllBytes(t.Store.JobFilePath(job.JobId));
                Assert.Equal(7, Restore.Run(t.Store, 3, t.Log, true));
                Assert.Contains("untrusted-record-held", t.LogText());
                // The held record is left byte for byte as it was.
                Assert.Equal(before, File.ReadAllBytes(t.Store.JobFilePath(job.JobId)));
            }
        }
    }
}
