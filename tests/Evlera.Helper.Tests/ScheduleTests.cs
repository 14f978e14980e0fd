/*
 * Checks Tasks.Verify against task info built as if each Schedule spec were registered exactly as
 * written, then with one changed detail at a time.
 */
using System.Collections.Generic;
using Xunit;

namespace Evlera.Helper.Tests
{
    public class ScheduleTests
    {
        const string Exe = @"C:\ProgramData\Dorbefen\Evlera\runtime\v1\Evlera.Helper.exe";

        static TaskInfo Registered(TaskSpec spec, string xml)
        {
            // Owner O:BA followed by the spec's own SDDL, with the task present, enabled and due
            // to run, so any finding comes only from the detail a test alters.
            return new TaskInfo { State = Fs.Presence.Present, Enabled = true, HasNextRun = true, Xml = xml, Sddl = "O:BA" + Tasks.SddlFor(spec) };
        }

        [Fact]
        public void EveryTaskAsWrittenPassesVerification()
        {
            foreach (TaskSpec spec in Schedule.Specs)
                Assert.Empty(Tasks.Verify(Registered(spec, Schedule.XmlFor(spec, Exe)), spec, Exe));
        }

        [Fact]
        public void DeviationsAreReported()
        {
            TaskSpec apply = Schedule.Specs[2];
            string xml = Schedule.XmlFor(apply, Exe);

            List<string> otherProgram = Tasks.Verify(Registered(apply, xml), apply, @"C:\Other\Evlera.Helper.exe");
            Assert.Contains(otherProgram, p => p.StartsWith("runs a different program"));

            // The swap relies on this spec's XML carrying --apply-pending; otherwise the text
            // would be unchanged.
            List<string> otherArguments = Tasks.Verify(Registered(apply, xml.Replace("--apply-pending", "--restore-all")), apply, Exe);
            Assert.Contains(otherArguments, p => p.StartsWith("runs with different arguments"));

            TaskInfo disabled = Registered(apply, xml);
            disabled.Enabled = false;
            Assert.Contains("disabled", Tasks.Verify(disabled, apply, Exe));

            TaskInfo tooOpen = Registered(apply, xml);
            // Widens the interactive-users entry from read and execute to all access; the finding
            // names that group by its SID.
            tooOpen.Sddl = tooOpen.Sddl.Replace("(A;;GRGX;;;IU)", "(A;;GA;;;IU)");
            Assert.Contains(Tasks.Verify(tooOpen, apply, Exe), p => p.StartsWith("grants ") && p.EndsWith(" to S-1-5-4"));
        }
    }
}
