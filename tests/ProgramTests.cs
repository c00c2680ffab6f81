using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CMStatus.Tests
{
    public class ProgramTests
    {
        // Offsets into the firmware's settings block, as Compare_BIOS_XTU reads them.
        private const int PackageVersion = 0, Pl1Fallback = 8, Pl1 = 192, Pl2 = 197, Control49 = 201, Tau = 202,
            Control29 = 208, Control30 = 209, Pl2Cap = 214, CoreOffset = 216, CoreOffsetSign = 218;

        // Control 30 is disabled; 49 requires a reboot.
        private const string Controls =
            "2,0,0,true,false\n29,0,0,true,false\n30,0,0,false,false\n34,0,0,true,false\n47,90,90,true,false\n" +
            "48,45,45,true,false\n49,0,0,true,true\n64,0,0,true,false\n66,28,28,true,false\n";

        /// <summary>
        /// Holds what one run left behind. Active maps control Id to the third CSV field,
        /// ActiveValue, as read back after the process ends.
        /// </summary>
        private class Run
        {
            public List<string> Entries;
            public Dictionary<uint, decimal> Active;
            public string Status;
            public int ExitCode;
        }

        /// <summary>
        /// Starts from 256 zero bytes, so every field the test does not Put reads as zero.
        /// </summary>
        private static byte[] Block(int version)
        {
            byte[] block = new byte[256];
            Put(block, PackageVersion, 2, version);
            return block;
        }

        /// <summary>
        /// Copies the first width bytes of the 8-byte BitConverter output, in the machine's byte
        /// order. On little-endian hosts, Put(block, 192, 4, 55000) writes D8 D6 00 00 at bytes 192
        /// to 195. High bytes beyond width are silently dropped.
        /// </summary>
        private static void Put(byte[] block, int offset, int width, long value)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, block, offset, width);
        }

        /// <summary>
        /// Runs CMStatus.exe under mono in a fresh folder holding the stand-ins' files, and reads
        /// back its event log entries, the controls' active values and the service's status.
        /// </summary>
        private static Run Start(string controls, byte[] block, string status = "Running")
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "controls.csv"), controls);
            File.WriteAllText(Path.Combine(dir, "XTU3SERVICE.status"), status);
            // A null block leaves the .bin file absent, so the firmware read fails;
            // FailedFirmwareReadIsLoggedAsAnError relies on this.
            if (block != null)
            {
                File.WriteAllBytes(Path.Combine(dir, "CLEVO_GET.GetXMP.bin"), block);
            }
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CMStatus.exe") + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false
            };
            // Points Mono's event log at a folder inside dir, so the entries can be read back from
            // files below.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
            Run run = new Run();
            using (Process process = Process.Start(start))
            {
                // Fails the test after 60 seconds instead of hanging on a process that never
                // exits.
                Assert.True(process.WaitForExit(60000), "CMStatus did not end");
                run.ExitCode = process.ExitCode;
            }
            string log = Path.Combine(dir, "eventlog", "OutLog");
            // Entry files are ordered by their numeric names, so 10.log follows 9.log. Each entry
            // is its file's last non-blank line with trailing NULs trimmed. A missing OutLog
            // folder means nothing was logged, giving an empty list.
            run.Entries = !Directory.Exists(log) ? new List<string>() : Directory.GetFiles(log, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => File.ReadAllLines(f).Last(line => line.Trim().Length > 0).TrimEnd('\0'))
                .ToList();
            run.Active = File.ReadAllLines(Path.Combine(dir, "controls.csv"))
                .Where(line => line.Length > 0)
                .Select(line => line.Split(','))
                .ToDictionary(f => uint.Parse(f[0]), f => decimal.Parse(f[2]));
            run.Status = File.ReadAllText(Path.Combine(dir, "XTU3SERVICE.status")).Trim();
            // Only reached when nothing above threw, so a failed run leaves its folder behind.
            Directory.Delete(dir, true);
            return run;
        }

        [Fact]
        public void StoppedServiceIsStartedBeforeTheWork()
        {
            // Service starts as Stopped; the test passes only if CMStatus starts it and still
            // copies byte 208 onto control 29.
            byte[] block = Block(2);
            block[Control29] = 1;

            Run run = Start(Controls, block, "Stopped");

            Assert.Equal("Running", run.Status);
            Assert.Equal(1m, run.Active[29]);
            Assert.Contains("package_ver=2", run.Entries);
        }

        [Theory]
        [InlineData("29,0,1,true,false\n64,0,0,true,false", true)]
        [InlineData("29,0,0,true,false\n64,0,2,true,false", true)]
        [InlineData("29,0,0,true,false\n64,0,0,true,false", false)]
        public void OverclockStatusIsReportedBeforeTheSync(string controls, bool overclocked)
        {
            Run run = Start(controls, Block(2));

            // A control whose active value differs from its default (29 at 1, or 64 at 2) must
            // make "Arg666^3" the first entry. With every control at its default, the first entry
            // is package_ver=2.
            Assert.Equal(overclocked ? "Arg666^3" : "package_ver=2", run.Entries[0]);
        }

        [Fact]
        public void FirmwareValuesAreCopiedOntoTheEnabledControls()
        {
            // Worked values: 55000 at 192 gives 55 on control 48; 115000 at 197 gives 115 on
            // control 47, since byte 201 is 1. Tau 56 lands on 66 and 50000 at 214 gives 50 on
            // control 2. Byte 209 is 2 but control 30 is disabled, so it stays 0. "PL1=45 B:55"
            // pairs control 48's prior value with the firmware's.
            byte[] block = Block(2);
            Put(block, Pl1, 4, 55000);
            Put(block, Pl2, 4, 115000);
            block[Control49] = 1;
            Put(block, Tau, 2, 56);
            block[Control29] = 1;
            block[Control30] = 2;
            Put(block, Pl2Cap, 2, 50000);

            Run run = Start(Controls, block);

            Assert.Equal(new[] { "package_ver=2", "PL1=45 B:55", "Arg666^3" }, run.Entries);
            Assert.Equal(55m, run.Active[48]);
            Assert.Equal(115m, run.Active[47]);
            Assert.Equal(1m, run.Active[49]);
            Assert.Equal(56m, run.Active[66]);
            Assert.Equal(1m, run.Active[29]);
            Assert.Equal(50m, run.Active[2]);
            Assert.Equal(0m, run.Active[30]);
        }

        [Fact]
        public void TuningInfoOffersEnabledControlsAndTunesThem()
        {
            // TuningLibrary reads and writes controls.csv in the current folder, so the test
            // switches to its own folder and restores the previous one in finally.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "controls.csv"), Controls);
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                TuningInfo info = new TuningInfo();

                // Control 30 is listed with Enabled false and must not be offered.
                Assert.DoesNotContain(info.GetAvailableControls(), x => x.Id == 30);
                Assert.Contains(info.GetAvailableControls(), x => x.Id == 49);
                // Control 49 has RequiresReboot true, so Tune must report a reboot and store 3 as
                // its active value.
                Assert.True(info.Tune(49, 3, out bool rebootRequired));
                Assert.True(rebootRequired);
                Assert.Equal(3m, info.GetClientTuningControl(49).ActiveValue);
            }
            finally
            {
                Environment.CurrentDirectory = previous;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void PackageVersion1TunesNothing()
        {
            // With package version 1, PL1 and byte 208 are set but must change nothing and log
            // nothing: control 48 keeps 45 and control 29 keeps 0.
            byte[] block = Block(1);
            Put(block, Pl1, 4, 55000);
            block[Control29] = 1;

            Run run = Start(Controls, block);

            Assert.Empty(run.Entries);
            Assert.Equal(45m, run.Active[48]);
            Assert.Equal(0m, run.Active[29]);
        }

        [Theory]
        [InlineData(0, "CLEVO_GET.GetXMP.bin")]
        [InlineData(100, "Index was outside the bounds of the array.")]
        public void FailedFirmwareReadIsLoggedAsAnError(int length, string error)
        {
            // Length 0 means no file at all. Length 100 cuts the block before offsets such as 192,
            // so reads past the end fail. Either way the process must exit with 0, log the error
            // last and leave control 48 at 45.
            Run run = Start(Controls, length == 0 ? null : Block(2).Take(length).ToArray());

            Assert.Equal(0, run.ExitCode);
            Assert.Contains(error, run.Entries.Last());
            Assert.Equal(45m, run.Active[48]);
        }

        [Fact]
        public void RawPl1Of1000TakesPl1FromBytes8To11()
        {
            // A raw PL1 of 1000 makes CMStatus use bytes 8 to 11 instead; 60500 there becomes 60.5
            // on control 48.
            byte[] block = Block(2);
            Put(block, Pl1, 4, 1000);
            Put(block, Pl1Fallback, 4, 60500);

            Run run = Start(Controls, block);

            Assert.Equal(60.5m, run.Active[48]);
            Assert.Contains("PL1=1 B:1", run.Entries);
        }

        [Theory]
        [InlineData(1, 120)]
        [InlineData(0, 90)]
        public void Control47FollowsBytes197To200OnlyWhenByte201Is1(byte control49, int expected47)
        {
            // Byte 201 is copied onto control 49. Only when it is 1 does control 47 take
            // 120000/1000 = 120; otherwise it keeps its value of 90.
            byte[] block = Block(2);
            block[Control49] = control49;
            Put(block, Pl2, 4, 120000);

            Run run = Start(Controls, block);

            Assert.Equal(control49, run.Active[49]);
            Assert.Equal(expected47, run.Active[47]);
        }

        [Fact]
        public void CoreOffsetIsBytes216To217TimesMinusByte218()
        {
            byte[] block = Block(2);
            // Unlike the power limits, the offset is not divided by 1000: 600 with sign byte 1
            // gives -600 on control 34.
            Put(block, CoreOffset, 2, 600);
            block[CoreOffsetSign] = 1;

            Run run = Start(Controls, block);

            Assert.Equal(-600m, run.Active[34]);
        }
    }
}
