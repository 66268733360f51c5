/*
 * Runs the built converter as a separate Mono process over a .docx that the test writes itself,
 * then checks the status code it writes and the files it leaves. Run passes the input, output,
 * status file and log folder, and reads the status back as a 32-bit integer. The first test
 * converts one input to .docx, HTML and XML, with a linked picture that must end up embedded. The
 * second test checks the error codes for a missing input, an input that is not a Word package, and
 * a registry without Word's class key. The converter path and registry folder come from assembly
 * metadata.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Xunit;

namespace MxConv.Tests
{
    // Starts MxConv.exe as the Tomcat service does: four full paths, under Mono, with the registry stand-in.
    public class ConvertTests
    {
        /// <summary>
        /// Both settings come from AssemblyMetadata attributes on the test assembly. Setting uses
        /// Single, so a key that is missing or appears twice throws when the class is first
        /// initialised.
        /// </summary>
        static readonly string Exe = Setting("MxConvExe");
        static readonly string Registry = Setting("Registry");
        /// <summary>
        /// Only compared byte for byte with the media part found in out.docx.
        /// </summary>
        static readonly byte[] Picture = { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 1, 2, 3 };

        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes into its own new
        /// temporary folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("mxconv").FullName;

        [Fact]
        public void ConvertsToDocxHtmlAndXmlWithLinkedPictureEmbedded()
        {
            File.WriteAllBytes(Path.Combine(dir, "picture.png"), Picture);
            string input = WriteDocx("in.docx");

            // 2 is the status expected on success, in each of the three runs.
            Assert.Equal(2, Run(input, "out.docx", Registry));
            using (ZipArchive docx = ZipFile.OpenRead(Path.Combine(dir, "out.docx")))
            {
                string relationships = Read(docx.GetEntry("word/_rels/document.xml.rels").Open());
                // Embedding must drop TargetMode External from the relationship and replace the
                // blip's r:link, leaving exactly one part under word/media/ that holds the
                // picture's bytes.
                Assert.DoesNotContain("External", relationships);
                Assert.DoesNotContain("r:link", Read(docx.GetEntry("word/document.xml").Open()));
                ZipArchiveEntry media = docx.Entries.Single(entry => entry.FullName.StartsWith("word/media/"));
                MemoryStream bytes = new MemoryStream();
                media.Open().CopyTo(bytes);
                Assert.Equal(Picture, bytes.ToArray());
            }

            Assert.Equal(2, Run(input, "out.html", Registry));
            string html = File.ReadAllText(Path.Combine(dir, "out.html"));
            // The ampersand must come out entity-encoded, so the paragraph text is escaped and not
            // copied raw.
            Assert.Contains("<p>Fish &amp; Chips</p>", html);
            Assert.Contains("<p>Second paragraph</p>", html);

            Assert.Equal(2, Run(input, "out.xml", Registry));
            string xml = File.ReadAllText(Path.Combine(dir, "out.xml"));
            Assert.Contains("Fish &amp; Chips", xml);
            Assert.Contains("Second paragraph", xml);
            // After the third run, the log must end with Finish Converter once trailing whitespace
            // is trimmed.
            Assert.EndsWith("Finish Converter", File.ReadAllText(Path.Combine(dir, "logs") + "\\DocConverterLog.txt").TrimEnd());
        }

        [Fact]
        public void ReportsMissingInputUnreadableInputAndMissingWord()
        {
            // Expected codes: 10 when the input does not exist, 11 when it is not a Word package,
            // 12 when Word's class is missing from the registry.
            Assert.Equal(10, Run(Path.Combine(dir, "missing.docx"), "out.html", Registry));

            string text = Path.Combine(dir, "text.docx");
            File.WriteAllText(text, "not a Word document");
            Assert.Equal(11, Run(text, "out.html", Registry));

            // Copies the registry folder so that one key can be deleted without changing the
            // shared folder used by the other runs.
            string registry = Path.Combine(dir, "registry");
            foreach (string file in Directory.GetFiles(Registry, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(registry, Path.GetRelativePath(Registry, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Removing the word.application key under ClassesRoot is the case expected to give
            // status 12.
            Directory.Delete(Path.Combine(registry, "ClassesRoot", "word.application"), true);
            Assert.Equal(12, Run(WriteDocx("in.docx"), "out.html", registry));
        }

        int Run(string input, string output, string registry)
        {
            // File.Delete does nothing when the file is absent, as on the first run. Deleting
            // first means a converter that writes no status makes ReadAllBytes throw, instead of
            // an earlier run's code being read back.
            string status = Path.Combine(dir, "status.bin");
            File.Delete(status);
            ProcessStartInfo start = new ProcessStartInfo("mono");
            start.ArgumentList.Add(Exe);
            start.ArgumentList.Add(input);
            start.ArgumentList.Add(Path.Combine(dir, output));
            start.ArgumentList.Add(status);
            start.ArgumentList.Add(Path.Combine(dir, "logs"));
            // Points Mono's registry emulation at this folder, so the converter sees only the keys
            // stored there.
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
            }
            // Takes the first four bytes in the machine's byte order. A file shorter than four
            // bytes makes ToInt32 throw.
            return BitConverter.ToInt32(File.ReadAllBytes(status), 0);
        }

        // A .docx with two paragraphs, the second holding an inline picture linked to picture.png beside it.
        string WriteDocx(string name)
        {
            string path = Path.Combine(dir, name);
            using (ZipArchive docx = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Only rels and the main part are declared, so no png Default exists and the embed
                // step has to add one.
                Write(docx, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                Write(docx, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                // rId5 is external with a relative target, which the stub resolves against the
                // folder of in.docx, where picture.png is written.
                Write(docx, "word/_rels/document.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId5\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"picture.png\" TargetMode=\"External\"/></Relationships>");
                // The blip carries r:link and not r:embed, so the stub treats the shape as a
                // linked picture and gives it a LinkFormat.
                Write(docx, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\""
                    + " xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\""
                    + " xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><w:body>"
                    + "<w:p><w:r><w:t>Fish &amp; Chips</w:t></w:r></w:p>"
                    + "<w:p><w:r><w:t>Second paragraph</w:t></w:r><w:r><w:drawing><wp:inline><a:graphic><a:graphicData><pic:pic><pic:blipFill>"
                    + "<a:blip r:link=\"rId5\"/></pic:blipFill></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing></w:r></w:p></w:body></w:document>");
            }
            return path;
        }

        static void Write(ZipArchive docx, string name, string content)
        {
            // Disposing the writer closes the entry. In Create mode, only one entry can be open
            // for writing at a time, so it must close before the next CreateEntry.
            using (StreamWriter writer = new StreamWriter(docx.CreateEntry(name).Open()))
            {
                writer.Write(content);
            }
        }

        static string Read(Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        static string Setting(string key)
        {
            return typeof(ConvertTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(setting => setting.Key == key).Value;
        }
    }
}
