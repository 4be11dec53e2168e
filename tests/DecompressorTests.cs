/*
 * Runs the built program as a child process in a fresh temporary folder and checks the files and
 * console text it leaves there, and also calls Decompress directly on small hand-built blocks. The
 * game file joins three blocks so that a scan must reject the block at offset 0, decode those at
 * 10 and 26, and not report the copy nested inside the last. Each block's fourth byte matches its
 * total length: 10, 16 and 14. The process tests share Run and AssertBothBlocksWritten, and the
 * direct calls need no setup.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GoemonDecompressPlus.Tests
{
    public class DecompressorTests
    {
        // Decodes to "ABCABCZZZ" and nine zeros: a literal copy, a back-reference, a repeated byte, zeros, zeros with a length byte.
        static readonly byte[] AllOps = { 0x00, 0x00, 0x00, 0x10, 0x83, 0x41, 0x42, 0x43, 0x04, 0x03, 0xA1, 0x5A, 0xE2, 0xFF, 0x03, 0x00 };
        /// <summary>
        /// Nine letters then nine zero bytes, eighteen in all.
        /// </summary>
        static readonly byte[] AllOpsDecoded = "ABCABCZZZ"u8.ToArray().Concat(new byte[9]).ToArray();
        // A block whose eight literal bytes are themselves a block, found only by a scan that fails to jump past its outer block.
        static readonly byte[] Inner = { 0x00, 0x00, 0x00, 0x08, 0x82, 0x01, 0x02, 0x00 };
        static readonly byte[] Outer = new byte[] { 0x00, 0x00, 0x00, 0x0E, 0x88 }.Concat(Inner).Append((byte)0x00).ToArray();

        // Its back-reference reaches before the output's start, so it is no block.
        static readonly byte[] BadBackReference = { 0x00, 0x00, 0x00, 0x0A, 0x82, 0x41, 0x42, 0x00, 0x03, 0x00 };

        // Ten bytes before the first block (at offset 10), the second block at offset 26, three bytes after.
        static readonly byte[] GameFile = BadBackReference.Concat(AllOps).Concat(Outer).Concat(new byte[] { 0x01, 0x02, 0x03 }).ToArray();

        static (string Folder, string Output) Run(string argument, string input = "")
        {
            // A new random folder for each run, so each test sees only the files its own run
            // wrote.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(Program).Assembly.Location);
            // A null argument starts the program with no arguments, the bare start that prompts
            // for a path.
            if (argument != null) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            process.StandardInput.Write(input);
            // Closing standard input gives the program end of input, so a read with nothing more
            // to consume returns instead of waiting.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full output pipe from blocking the
            // child while the test waits on it.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (folder, output);
        }

        static string GameFilePath()
        {
            // A random name, so runs never share a file, and the name holds a space.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + " game.bin");
            File.WriteAllBytes(path, GameFile);
            return path;
        }

        static void AssertBothBlocksWritten((string Folder, string Output) run)
        {
            Assert.Equal(AllOpsDecoded, File.ReadAllBytes(Path.Combine(run.Folder, "DecompressedFile_1")));
            Assert.Equal(Inner, File.ReadAllBytes(Path.Combine(run.Folder, "DecompressedFile_2")));
            // GameFile is 10 bytes of BadBackReference, then 16 of AllOps at offset 10, so Outer
            // starts at 10 + 16 = 26.
            Assert.Equal(new[] { "10", "26" }, File.ReadAllLines(Path.Combine(run.Folder, "Offset_Locations.txt")));
            // Two outputs plus the offset list; any file for the offset-0 block or the nested
            // block would raise the count.
            Assert.Equal(3, Directory.GetFiles(run.Folder).Length);
            Assert.Contains("Successfully created DecompressedFile_1.", run.Output);
            Assert.Contains("Successfully created DecompressedFile_2.", run.Output);
        }

        [Fact]
        public void FileOnCommandLineIsDecompressedIntoCurrentFolder()
        {
            AssertBothBlocksWritten(Run(GameFilePath()));
        }

        [Fact]
        public void BareStartAsksForDraggedPathAndDropsItsQuotes()
        {
            // The path goes in quoted on standard input, ended by a newline, as the reply to the
            // prompt.
            var run = Run(null, "\"" + GameFilePath() + "\"\n");
            Assert.Contains("Drag and drop a compressed file and press Enter.", run.Output);
            AssertBothBlocksWritten(run);
        }

        [Fact]
        public void NameThatIsNoFileIsReportedAndWritesNothing()
        {
            var run = Run(Path.Combine(Path.GetTempPath(), "no such file.bin"));
            Assert.Contains("Invalid file name or location.", run.Output);
            // Not even the offset list is created.
            Assert.Empty(Directory.GetFiles(run.Folder));
        }

        [Fact]
        public void EachKindOfOpIsDecoded()
        {
            Assert.Equal(AllOpsDecoded, Program.Decompress(AllOps, 0));
        }

        [Fact]
        public void BackReferenceBeforeOutputStartGivesOneByte()
        {
            // The bad block yields a single zero byte instead of throwing.
            Assert.Equal(new byte[1], Program.Decompress(BadBackReference, 0));
        }

        [Fact]
        public void DefaultStartOffsetIsPastTheHeader()
        {
            // Prepending 0x34 (52) zero bytes puts AllOps where the one-argument overload starts
            // reading, so the result matches an explicit offset of 0.
            Assert.Equal(AllOpsDecoded, Program.Decompress(new byte[0x34].Concat(AllOps).ToArray()));
        }
    }
}
