/*
 * Runs the converter's Main on input lines written to a fresh temporary directory and checks the
 * output file or the printed messages against expected text, with one test calling GpsTime
 * directly. Input writes the data file, Run swaps Console.Out to capture what Main prints, and the
 * constructor and Dispose create and remove the directory around each test. Expected lines cover
 * FRMA and RAWWAASFRAMEA output, argument handling, error reporting and GPS week and second
 * arithmetic.
 */
namespace Ems2Nov.Tests
{
    using System;
    using System.IO;
    using Xunit;

    // Main writes to Console, so every test that calls it stays in this one class and never runs
    // in parallel with another. Expected lines were worked out by hand and with an independent
    // checksum computation (GPS week 1258 began on Sunday 2004-02-15).
    public class ConverterTests : IDisposable
    {
        const string Line1 = "122 04 02 15 10 30 45 00 01 53A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E8";
        const string Line2 = "124 04 02 15 10 30 46 00 02 C6A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E80";
        /// <summary>
        /// Derived from Line1 with 13 leap seconds: 10:30:45 plus 13 s is 10:30:58, which is 37858
        /// s into a week that began that Sunday, and week 1258 mod 1024 gives 234.
        /// </summary>
        const string Frma1 = "$FRMA,234,37858.000,122,80811F14,250,53A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E80*0E";
        const string Frma2 = "$FRMA,234,37859.000,124,80811F14,250,C6A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E80*7A";

        /// <summary>
        /// Each test gets its own directory, since xUnit creates a new class instance per test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ConverterTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Always writes the same file name, so a second call in one test overwrites the first
        /// input.
        /// </summary>
        string Input(params string[] lines)
        {
            string path = Path.Combine(dir, "in.ems");
            File.WriteAllLines(path, lines);
            return path;
        }

        static string Run(params string[] args)
        {
            // The finally block restores the original writer even if Main throws, so later tests
            // do not write into a discarded StringWriter.
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { Ems2NovConverter.Main(args); }
            finally { Console.SetOut(original); }
            return output.ToString();
        }

        // Also checks the week taken modulo 1024, the 63-character first payload padded with "0"
        // and a trailing empty line skipped.
        [Fact]
        public void Oem3WritesOneFrmaLinePerRecord()
        {
            string output = Path.Combine(dir, "out.asc");
            Assert.Contains("Processing finished", Run(Input(Line1, Line2, ""), output, "3", "13"));
            Assert.Equal(new[] { Frma1, Frma2 }, File.ReadAllLines(output));
        }

        [Fact]
        public void Oem4WritesOneRawWaasFrameLinePerRecord()
        {
            string output = Path.Combine(dir, "out.asc");
            Run(Input(Line1, Line2), output, "4", "13");
            // Unlike FRMA, the week appears unreduced as 1258, the payload is lowercase and cut to
            // 58 hex characters, and the CRC is lowercase hex.
            Assert.Equal(new[]
            {
                "#RAWWAASFRAMEA,COM1,0,66.0,SATTIME,1258,37858.000,00000000,58e4,0;23,122,1,53a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c,23*7faac4d0",
                "#RAWWAASFRAMEA,COM1,0,66.0,SATTIME,1258,37859.000,00000000,58e4,0;23,124,2,c6a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c,23*b29b4146",
            }, File.ReadAllLines(output));
        }

        [Fact]
        public void OneArgumentWritesFrmaToNameCutAtFirstDot()
        {
            // The name has two dots, so cutting at the first one gives "day_out.asc". The output
            // matches the type 3, 13 leap-second run, so the FRMA constants serve as the expected
            // lines.
            string input = Path.Combine(dir, "day.v1.ems");
            File.WriteAllLines(input, new[] { Line1, Line2 });
            Run(input);
            Assert.Equal(new[] { Frma1, Frma2 }, File.ReadAllLines(Path.Combine(dir, "day_out.asc")));
        }

        [Fact]
        public void HelpSwitchPrintsSyntax()
        {
            Assert.Contains("Correct syntax is: EMS2NOV inputfile [outputfile novatel_type leap_seconds]", Run("/?"));
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            // Two arguments is neither the one-argument nor the four-argument form.
            Assert.Contains("You have not entered a correct number of arguments", Run("a", "b"));
        }

        [Theory]
        [InlineData("missing", "3", "13", "ERROR: Input file not found")]
        [InlineData("good", "x", "13", "ERROR: Wrong parameter in the command line")]
        [InlineData("good", "3", "y", "ERROR: Wrong parameter in the command line")]
        [InlineData("good", "5", "13", "ERROR: Unknown type of Novatel log: 5")]
        [InlineData("bad", "3", "13", "ERROR: Bad data found in the input file at line 2")]
        public void ErrorsAreReportedAndAbort(string input, string type, string leap, string error)
        {
            string path = input == "missing" ? Path.Combine(dir, "none.ems")
                : input == "bad" ? Input(Line1, "12X" + Line2.Substring(3)) : Input(Line1);
            string printed = Run(path, Path.Combine(dir, "out.asc"), type, leap);
            // The error text must be followed directly by the abort line.
            Assert.Contains(error + Environment.NewLine + "EMS2NOV: Processing aborted", printed);
        }

        [Fact]
        public void BadLineKeepsLinesConvertedBeforeIt()
        {
            string output = Path.Combine(dir, "out.asc");
            Run(Input(Line1, "12X" + Line2.Substring(3)), output, "3", "13");
            // Lines converted before the bad one stay in the output file.
            Assert.Equal(new[] { Frma1 }, File.ReadAllLines(output));
        }

        [Fact]
        public void Oem4CrcKeepsLeadingZero()
        {
            string output = Path.Combine(dir, "out.asc");
            // The time 23:59:50 plus 14 s becomes 00:00:04 on Sunday, so the week is 1258 and the
            // second is 4. The expected CRC begins with 0, which must not be dropped.
            Run(Input("120 04 02 14 23 59 50 00 03 9A0C1F2E3D4C5B6A79880A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5"), output, "4", "14");
            Assert.Equal("#RAWWAASFRAMEA,COM1,0,66.0,SATTIME,1258,4.000,00000000,58e4,0;23,120,3,9a0c1f2e3d4c5b6a79880a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c,23*06d21a53",
                File.ReadAllText(output).TrimEnd());
        }

        // GPS week 2086 began on 2019-12-29, two rollovers after week 0: 2086 - 2048 = 38.
        [Fact]
        public void Oem3WeekWrapsPastSecondRollover()
        {
            string output = Path.Combine(dir, "out.asc");
            // Reuses Line2's payload. 2020-01-01 is three days into week 2086: 3 × 86400 + 18 =
            // 259218.
            Run(Input("131 20 01 01 00 00 00 00 01 " + Line2.Substring(28)), output, "3", "18");
            Assert.StartsWith("$FRMA,38,259218.000,131,", File.ReadAllText(output));
        }

        [Fact]
        public void GpsTimeLeapSecondsCarrySaturdayNightIntoNextWeek()
        {
            DateTime saturday = new DateTime(2004, 2, 14, 23, 59, 50);
            // Without leap seconds, Saturday gives 6 × 86400 + 86390 = 604790 in week 1257. Adding
            // 14 s crosses midnight into week 1258 at second 4.
            Assert.Equal(1257, GpsTime.GpsWeek(saturday, 0));
            Assert.Equal(604790, GpsTime.GpsSecond(saturday, 0));
            Assert.Equal(1258, GpsTime.GpsWeek(saturday, 14));
            Assert.Equal(4, GpsTime.GpsSecond(saturday, 14));
        }
    }
}
