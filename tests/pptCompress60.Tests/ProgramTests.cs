/*
 * These xUnit tests run the built pptCompress60 launcher script as a child process in a fresh
 * temporary directory and check what it prints to standard output. Each test builds an
 * Office-style zip archive from text or generated image entries, runs the tool, and then inspects
 * the archives and files left in the directory. xUnit creates a new class instance for each test,
 * so each test gets its own directory, and Dispose deletes it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace pptCompress.Tests
{
    public class ProgramTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Run(params string[] args)
        {
            // The parent of the test output folder is taken as the build configuration name, so
            // the launcher comes from the same configuration as the tests.
            string config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string launcher = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/pptCompress60/bin", config, "net48/pptCompress60.sh"));
            var start = new System.Diagnostics.ProcessStartInfo(launcher) { WorkingDirectory = dir, RedirectStandardOutput = true };
            foreach (string a in args)
            {
                start.ArgumentList.Add(a);
            }
            using (var p = System.Diagnostics.Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, because waiting first
                // could deadlock once the child fills the pipe buffer.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        string Zip(string name, params (string Name, string Text)[] texts)
        {
            // Each text is encoded as UTF-8 and passed to the byte overload.
            return Zip(name, texts.Select(t => (t.Name, System.Text.Encoding.UTF8.GetBytes(t.Text))).ToArray());
        }

        string Zip(string name, params (string Name, byte[] Data)[] parts)
        {
            string file = Path.Combine(dir, name);
            // Create mode writes a new archive, so each archive name must be unused within one
            // test.
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                {
                    using (Stream s = zip.CreateEntry(part.Name).Open())
                    {
                        s.Write(part.Data);
                    }
                }
            }
            return file;
        }

        static byte[] Image(ImageMagick.MagickFormat format)
        {
            // The plasma pseudo-image gives noisy pixels, and quality 100 leaves room for a lossy
            // re-encode to shrink the file.
            using (var img = new ImageMagick.MagickImage("plasma:", 300, 200))
            {
                img.Quality = 100;
                return img.ToByteArray(format);
            }
        }

        static byte[] Part(string file, string name)
        {
            using (ZipArchive zip = ZipFile.OpenRead(file))
            using (var m = new MemoryStream())
            {
                zip.GetEntry(name).Open().CopyTo(m);
                return m.ToArray();
            }
        }

        [Fact]
        public void CheckPrintsOnlyForNonZip()
        {
            File.WriteAllText(Path.Combine(dir, "plain.pptx"), "not a zip");
            // A valid zip with no further arguments prints nothing; only the non-zip input prints
            // a code.
            Assert.Equal("", Run(Zip("deck.pptx", ("a.xml", "<a/>"))));
            Assert.Equal("-11111", Run(Path.Combine(dir, "plain.pptx")));
            Assert.Equal("", Run(Path.Combine(dir, "missing.pptx")));
            Assert.Equal("", Run());
        }

        [Fact]
        public void CompressesEveryImage()
        {
            byte[] png = Image(ImageMagick.MagickFormat.Png24), jpeg = Image(ImageMagick.MagickFormat.Jpeg);
            string input = Zip("deck.pptx", ("ppt/media/image1.png", png), ("ppt/media/image2.jpeg", jpeg), ("ppt/media/image3.jpg", jpeg));
            string output = Path.Combine(dir, "small.pptx");
            Assert.Equal("", Run(input, output, "40"));
            // Byte 25 of a PNG is the IHDR colour type, and 3 means indexed palette, so the PNG
            // was re-encoded rather than copied.
            Assert.Equal(3, Part(output, "ppt/media/image1.png")[25]);
            Assert.True(Part(output, "ppt/media/image2.jpeg").Length < jpeg.Length);
            Assert.True(Part(output, "ppt/media/image3.jpg").Length < jpeg.Length);
            Assert.Equal(3, ZipFile.OpenRead(output).Entries.Count);
            // Only the input and output files remain in the directory afterwards.
            Assert.Equal(new[] { input, output }, Directory.GetFiles(dir).OrderBy(f => f));
        }

        [Fact]
        public void CleansXmlOfImagelessDocument()
        {
            string input = Zip("doc.docx", ("[Content_Types].xml", "<T> </p><p> </T>"), ("word/document.xml", "<w>a </p><p> b</p><p>c </w>"));
            Run(input, Path.Combine(dir, "out.docx"), "60");
            // The input archive itself is rewritten: the "</p><p>" runs and the spaces around them
            // are removed, while [Content_Types].xml stays unchanged.
            Assert.Equal("<w>abc </w>", System.Text.Encoding.UTF8.GetString(Part(input, "word/document.xml")));
            Assert.Equal("<T> </p><p> </T>", System.Text.Encoding.UTF8.GetString(Part(input, "[Content_Types].xml")));
        }

        [Fact]
        public void KeepsXmlOfDocumentWithImages()
        {
            string input = Zip("pics.docx", ("word/media/image1.png", Image(ImageMagick.MagickFormat.Png24)), ("word/document.xml", System.Text.Encoding.UTF8.GetBytes("<w>a </p><p> b</w>")));
            Assert.Equal("", Run(input, Path.Combine(dir, "out.docx"), "60"));
            // When the archive holds an image, its document XML is left untouched.
            Assert.Equal("<w>a </p><p> b</w>", System.Text.Encoding.UTF8.GetString(Part(input, "word/document.xml")));
        }

        [Fact]
        public void NonZipFailsAndIsCopied()
        {
            string input = Path.Combine(dir, "broken.pptx");
            File.WriteAllText(input, "not a zip");
            // For a non-zip input, the tool prints a code and writes an exact copy to the output
            // path.
            Assert.Equal("-122222", Run(input, Path.Combine(dir, "copy.pptx"), "60"));
            Assert.Equal("not a zip", File.ReadAllText(Path.Combine(dir, "copy.pptx")));
        }
    }
}
