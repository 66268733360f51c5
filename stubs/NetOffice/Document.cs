// Stand-in for NetOffice's Word Document, InlineShapes, InlineShape and LinkFormat:
// a .docx package read into memory, its inline pictures, and the three formats that MxConv saves.

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi
{
    /// <summary>
    /// Pictures are gathered once when the file is opened, and a picture marked to be saved with
    /// the document is copied into the package only when SaveAs writes a .docx. NetOffice's
    /// Document instead forwards each member to a running Word, which applies the change to the
    /// live document.
    /// </summary>
    public class Document
    {
        static readonly XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        static readonly XNamespace wp = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        static readonly XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        static readonly XNamespace pr = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";

        readonly string sourcePath;
        readonly Dictionary<string, byte[]> parts = new Dictionary<string, byte[]>();
        readonly string mainPartName;
        readonly string mainPartFolder;
        readonly string relationshipsName;
        readonly XDocument mainPart;
        readonly XDocument relationships;
        readonly List<InlineShape> shapes;

        internal Document(string fileName)
        {
            sourcePath = Path.GetFullPath(fileName);
            using (ZipArchive package = new ZipArchive(File.OpenRead(sourcePath), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in package.Entries)
                {
                    using (Stream stream = entry.Open())
                    {
                        MemoryStream copy = new MemoryStream();
                        stream.CopyTo(copy);
                        parts[entry.FullName] = copy.ToArray();
                    }
                }
            }

            XElement officeDocument = LoadPart("_rels/.rels").Root.Elements(pr + "Relationship")
                .FirstOrDefault(rel => ((string)rel.Attribute("Type")).EndsWith("/officeDocument"));
            if (officeDocument == null)
            {
                throw new InvalidDataException("The file has no main document part: " + fileName);
            }
            mainPartName = ((string)officeDocument.Attribute("Target")).TrimStart('/');
            mainPart = LoadPart(mainPartName);
            mainPartFolder = Path.GetDirectoryName(mainPartName).Replace('\\', '/') + "/";
            relationshipsName = mainPartFolder + "_rels/" + Path.GetFileName(mainPartName) + ".rels";
            relationships = parts.ContainsKey(relationshipsName) ? LoadPart(relationshipsName) : new XDocument(new XElement(pr + "Relationships"));
            shapes = mainPart.Descendants(wp + "inline").Select(inline => new InlineShape(FindLink(inline))).ToList();
            InlineShapes = new InlineShapes(shapes);
        }

        public InlineShapes InlineShapes { get; private set; }

        public void Activate()
        {
            // No window to bring to the front.
        }

        /// <summary>
        /// Does nothing, unlike Word, which closes the document and its window.
        /// </summary>
        public void Close()
        {
        }

        public void SaveAs(object fileName, object fileFormat, object lockComments, object password, object addToRecentFiles)
        {
            string target = (string)fileName;
            switch ((WdSaveFormat)fileFormat)
            {
                case WdSaveFormat.wdFormatHTML:
                    // Writes only each paragraph's text as a plain p element, with no formatting
                    // or pictures, whereas Word's HTML export keeps formatting and writes the
                    // pictures out beside the page.
                    File.WriteAllText(target, ToHtml());
                    break;
                case WdSaveFormat.wdFormatXML:
                    // Writes only the main document part as it stands, with linked pictures left
                    // linked, whereas Word writes the whole document, styles included, into one
                    // XML file.
                    mainPart.Save(target, SaveOptions.DisableFormatting);
                    break;
                default:
                    // Any other format code gives a .docx package here, not just the default,
                    // while Word writes whichever format it is asked for.
                    SavePackage(target);
                    break;
            }
        }

        XDocument LoadPart(string name)
        {
            if (!parts.ContainsKey(name))
            {
                throw new InvalidDataException("The file is not a Word document, it has no part " + name);
            }
            return XDocument.Load(new MemoryStream(parts[name]), LoadOptions.PreserveWhitespace);
        }

        LinkFormat FindLink(XElement inline)
        {
            XElement blip = inline.Descendants(a + "blip").FirstOrDefault();
            string id = blip == null ? null : (string)blip.Attribute(r + "link");
            XElement relationship = relationships.Root.Elements(pr + "Relationship")
                .FirstOrDefault(rel => (string)rel.Attribute("Id") == id && (string)rel.Attribute("TargetMode") == "External");
            return relationship == null ? null : new LinkFormat(blip, relationship);
        }

        string ToHtml()
        {
            StringBuilder html = new StringBuilder();
            html.AppendLine("<html>");
            html.AppendLine("<head><meta charset=\"utf-8\"></head>");
            html.AppendLine("<body>");
            foreach (XElement paragraph in mainPart.Root.Element(w + "body").Descendants(w + "p"))
            {
                string text = string.Concat(paragraph.Descendants(w + "t").Select(t => t.Value));
                html.AppendLine("<p>" + WebUtility.HtmlEncode(text) + "</p>");
            }
            html.AppendLine("</body>");
            html.AppendLine("</html>");
            return html.ToString();
        }

        void SavePackage(string target)
        {
            XDocument contentTypes = LoadPart("[Content_Types].xml");
            foreach (InlineShape shape in shapes)
            {
                if (shape.LinkFormat != null && shape.LinkFormat.SavePictureWithDocument)
                {
                    Embed(shape.LinkFormat, contentTypes);
                }
            }

            parts[mainPartName] = ToBytes(mainPart);
            parts[relationshipsName] = ToBytes(relationships);
            parts["[Content_Types].xml"] = ToBytes(contentTypes);
            using (ZipArchive package = new ZipArchive(File.Create(target), ZipArchiveMode.Create))
            {
                foreach (KeyValuePair<string, byte[]> part in parts)
                {
                    using (Stream stream = package.CreateEntry(part.Key).Open())
                    {
                        stream.Write(part.Value, 0, part.Value.Length);
                    }
                }
            }
        }

        // Stores the linked file as a part under media/ beside the main part and points the picture at it.
        void Embed(LinkFormat link, XDocument contentTypes)
        {
            string linkedFile = new Uri(new Uri(sourcePath), (string)link.Relationship.Attribute("Target")).LocalPath;
            string extension = Path.GetExtension(linkedFile).TrimStart('.').ToLowerInvariant();
            string id = (string)link.Relationship.Attribute("Id");
            string media = "media/" + id + "." + extension;
            parts[mainPartFolder + media] = File.ReadAllBytes(linkedFile);

            link.Relationship.SetAttributeValue("Target", media);
            link.Relationship.SetAttributeValue("TargetMode", null);
            link.Blip.SetAttributeValue(r + "link", null);
            link.Blip.SetAttributeValue(r + "embed", id);

            if (!contentTypes.Root.Elements(ct + "Default").Any(type => ((string)type.Attribute("Extension")).ToLowerInvariant() == extension))
            {
                contentTypes.Root.AddFirst(new XElement(ct + "Default",
                    new XAttribute("Extension", extension),
                    new XAttribute("ContentType", "image/" + (extension == "jpg" ? "jpeg" : extension))));
            }
        }

        static byte[] ToBytes(XDocument part)
        {
            MemoryStream stream = new MemoryStream();
            part.Save(stream, SaveOptions.DisableFormatting);
            return stream.ToArray();
        }
    }

    public class InlineShapes
    {
        readonly List<InlineShape> shapes;

        internal InlineShapes(List<InlineShape> shapes)
        {
            this.shapes = shapes;
        }

        public int Count
        {
            get { return shapes.Count; }
        }

        // Counts from 1, as Word's collections do.
        public InlineShape this[int index]
        {
            get { return shapes[index - 1]; }
        }
    }

    public class InlineShape
    {
        internal InlineShape(LinkFormat linkFormat)
        {
            LinkFormat = linkFormat;
        }

        // Null unless the picture is linked to an outside file.
        public LinkFormat LinkFormat { get; private set; }
    }

    public class LinkFormat
    {
        internal LinkFormat(XElement blip, XElement relationship)
        {
            Blip = blip;
            Relationship = relationship;
        }

        internal XElement Blip { get; private set; }

        internal XElement Relationship { get; private set; }

        public bool SavePictureWithDocument { get; set; }
    }
}
