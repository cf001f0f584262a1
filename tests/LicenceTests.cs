using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace TorvoLia.Tests
{
    /// <summary>The licence (BQ, -BQ, vnm-lic, vnm-lic-cmds, vnm-ver) through acad.exe with a fresh trial; then the
    /// trial rules: damaged records and a clock set back. No key is made and no check is passed: the tests only
    /// damage the stored records as a user could, or set the run's time zone back, and look at the program's own
    /// answer.</summary>
    public class LicenceTests
    {
        // The per-user copies: two registry values (Mono keeps them as files under HOME) and a file.
        static string[] UserStores(string home)
        {
            string reg = Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
            return new[] { Path.Combine(reg, "torvolia", "banquyen", "values.xml"),
                Path.Combine(reg, "classes", "clsid", "{8b4e2c61-5a3f-4d19-9c7e-2f6a1b0d3e57}", "values.xml"),
                Path.Combine(home, ".local", "share", "TorvoLia", "vnm.dat") };
        }

        // A record as a user would hand-edit it: well-formed Base64 of the right length, wrong signature.
        const string Edited = "AAAAAAAAAAAAAAAAAAAAAA==";

        static void Tamper(string store, string record)
        {
            string t = File.ReadAllText(store);
            Assert.Contains(record, t);
            File.WriteAllText(store, t.Replace(record, Edited));
        }

        // tz: the zone the run's local clock follows (TZ, as a user sets the computer's time zone); the trial reads
        // the local time.
        static Ran Run(string script, string home, string tz = null)
        {
            if (tz == null) return Acad.Run(script, home);
            Assert.True(File.Exists(Path.Combine("/usr/share/zoneinfo", tz)), "tzdata is needed for time zone " + tz);
            return Acad.Run(script, home, new Dictionary<string, string> { { "TZ", tz } });
        }

        [Fact]
        public void Bq_command_line_shows_the_trial_and_refuses_bad_keys()
        {
            string home = Repo.NewDir("home");
            var r = Run("-BQ\nABC\n-BQ\n" + new string('0', 112) + "\n(vnm-lic)\n(vnm-lic-cmds \"KLKT\" \"C:DGKL\" \"BQ\")\n(vnm-ver)\n", home);
            Assert.Matches(@"Dalmerix — bản quyền: Dùng thử — còn [1-7] ngày \(đến hết \d\d/\d\d/\d{4}\)\. Gõ BQ để xem mã máy", r.Out);
            Assert.Matches(@"\nBản quyền: Dùng thử — còn [1-7] ngày \(đến hết \d\d/\d\d/\d{4}\)\.\nMã máy: ([0-9A-Z]{4}-){3}[0-9A-Z]{4}\n", r.Out);
            Assert.Contains("Chưa kích hoạt: Mã kích hoạt phải có 112 ký tự (đang có 3) — chép lại đủ mã.", r.Out);
            string code = Regex.Match(r.Out, "Mã máy: ([-0-9A-Z]+)").Groups[1].Value;
            Assert.Contains("Chưa kích hoạt: Mã kích hoạt không đúng hoặc không dành cho máy này (mã máy " + code + ").", r.Out);
            // A refused key is not stored.
            Assert.DoesNotContain("name=\"Ma\"", File.ReadAllText(UserStores(home)[0]));
            Assert.Contains("Command: (vnm-lic)\nT", r.Out);
            Assert.Contains("(vnm-lic-cmds \"KLKT\" \"C:DGKL\" \"BQ\")\n3", r.Out);
            string ver = Regex.Match(r.Out, "\nDalmerix (.+) đã nạp\\.").Groups[1].Value;
            Assert.Contains("Command: (vnm-ver)\n\"" + ver + "\"", r.Out);
        }

        // BQ opens the licence dialog (modal): the run waits in it.
        [Fact]
        public void Bq_dialog_opens()
        {
            Acad.DialogShows("BQ\n", "Dalmerix - Bản quyền", "Dùng thử — còn ");
        }

        // Rule (Lic.Trial): the record is kept in four places; one damaged copy is rewritten from the others and the
        // trial goes on; when every copy is damaged the trial stops, nothing is rewritten, and only BQ / -BQ still run.
        [Fact]
        public void Trial_record_tamper()
        {
            using (new KeepMachineStore())
            {
                string home = Repo.NewDir("home");
                Run("(vnm-lic)\n", home);
                string[] user = UserStores(home);
                string rec = File.ReadAllText(user[2]).Trim();
                Assert.Matches("^[A-Za-z0-9+/]{22}==$", rec);

                Tamper(user[2], rec);
                var r = Run("(vnm-lic)\n", home);
                Assert.Contains("Command: (vnm-lic)\nT", r.Out);
                // rewritten with the record the other copies hold
                rec = File.ReadAllText(user[2]).Trim();
                Assert.NotEqual(Edited, rec);
                Assert.Contains(">" + rec + "<", File.ReadAllText(user[0]));

                foreach (string s in user) Tamper(s, rec);
                File.WriteAllText(KeepMachineStore.MachineDat, Edited);
                r = Run("GANID\n(vnm-storeys)\n(vnm-lic)\n-BQ\n\n", home);
                const string bad = "Dữ liệu dùng thử trên máy bị sửa — bản dùng thử đã dừng.";
                Assert.Contains("Dalmerix — bản quyền: " + bad, r.Out);
                Assert.Contains("Dalmerix: lệnh GANID cần bản quyền — " + bad, r.Out);
                Assert.DoesNotContain("ID cấu kiện:", r.Out);
                Assert.Contains("Dalmerix: lệnh (vnm-storeys) cần bản quyền — " + bad, r.Out);
                Assert.Matches(@"Command: \(vnm-lic\)\n(Dalmerix: [^\n]*\n)?nil", r.Out);
                Assert.Contains("Bản quyền: " + bad, r.Out);
                foreach (string s in user) Assert.Contains(Edited, File.ReadAllText(s));
                Assert.Equal(Edited, File.ReadAllText(KeepMachineStore.MachineDat));
            }
        }

        // Rule (Lic.Trial): a clock more than an hour behind the last use locks the program until the clock
        // catches up; up to an hour is let through. The runs set the local clock as a user does, through the time
        // zone: UTC+14 (ahead of any local time earlier runs recorded), then UTC+13, then UTC-12; the program keeps
        // its own records.
        [Fact]
        public void Trial_clock_rollback()
        {
            using (new KeepMachineStore())
            {
                string home = Repo.NewDir("home");
                const string probe = "GANID\n(vnm-lic)\n";
                var r = Run(probe, home, "Etc/GMT-14");
                Assert.Contains("Dalmerix — bản quyền: Dùng thử — còn", r.Out);
                r = Run(probe, home, "Etc/GMT-13");
                Assert.Contains("Dalmerix — bản quyền: Dùng thử — còn", r.Out);
                Assert.Contains("ID cấu kiện: 0 cấu kiện", r.Out);

                r = Run(probe, home, "Etc/GMT+12");
                Assert.Matches(@"Dalmerix — bản quyền: Ngày giờ máy tính đang lùi về trước lần dùng gần nhất \(\d\d/\d\d/\d{4} \d\d:\d\d\) — chỉnh lại ngày giờ Windows\.", r.Out);
                Assert.Contains("Dalmerix: lệnh GANID cần bản quyền — Ngày giờ máy tính đang lùi về trước", r.Out);
                Assert.DoesNotContain("ID cấu kiện:", r.Out);
                Assert.Matches(@"Command: \(vnm-lic\)\n(Dalmerix: [^\n]*\n)?nil", r.Out);
            }
        }
    }
}
