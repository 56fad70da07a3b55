/*
 * Writes a recording's guide into an export subfolder as Word, PowerPoint, PDF, SCORM or Markdown,
 * naming the file after the sanitized title. ExportAsync picks the writer by format. The Markdown
 * and Open XML builders share Chapters, which groups steps under chapter marks by time, and Meta,
 * which builds the date-and-length line. The Office exports embed each existing step image after
 * sizing it with Fit, which reads the dimensions from a PNG file header.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Talvovio.Models;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using P = DocumentFormat.OpenXml.Presentation;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Talvovio.Services
{
    public enum ExportFormat { Word, PowerPoint, Pdf, Scorm, Markdown }

    /// <summary>Schreibt die Anleitung in den Ordner <c>export</c> der Aufnahme.</summary>
    public static class ExportService
    {
        /// <summary>Exportiert und gibt den Pfad der geschriebenen Datei zurück.</summary>
        public static async Task<string> ExportAsync(RecordingProject p, ExportFormat format)
        {
            var folder = Path.Combine(p.Folder, "export");
            Directory.CreateDirectory(folder);
            // Replaces control characters and the characters Windows forbids in file names with
            // '_', then trims spaces and trailing dots. For example, 'Login: Schritt 1.' becomes
            // 'Login_ Schritt 1'. An empty result falls back to 'Anleitung'.
            var name = string.Concat(p.Title.Select(c => char.IsControl(c) || "\\/:*?\"<>|".Contains(c) ? '_' : c)).Trim().TrimEnd('.');
            var path = Path.Combine(folder, (name.Length > 0 ? name : "Anleitung") + format switch
            {
                ExportFormat.Word => ".docx",
                ExportFormat.PowerPoint => ".pptx",
                ExportFormat.Pdf => ".pdf",
                ExportFormat.Scorm => ".zip",
                _ => ".md",
            });
            // The Word, PowerPoint and SCORM builders are synchronous, so they run on the thread
            // pool instead of blocking the awaiting caller. Markdown is written as UTF-8 without a
            // byte order mark.
            switch (format)
            {
                case ExportFormat.Pdf: await PdfExporter.ExportAsync(p, path); break;
                case ExportFormat.Word: await Task.Run(() => OfficeExporter.Word(p, path)); break;
                case ExportFormat.PowerPoint: await Task.Run(() => OfficeExporter.PowerPoint(p, path)); break;
                case ExportFormat.Scorm: await Task.Run(() => ScormExporter.Export(p, path)); break;
                default: await File.WriteAllTextAsync(path, Markdown(p), new UTF8Encoding(false)); break;
            }
            return path;
        }

        /// <summary>Markdown mit Kapiteln als Überschriften; die Bilder bleiben im Aufnahmeordner.</summary>
        private static string Markdown(RecordingProject p)
        {
            var md = new StringBuilder();
            // Writes the title heading, the meta line with the step count, and then the optional
            // intro. Each is followed by a blank line so Markdown treats them as separate
            // paragraphs.
            md.Append("# ").AppendLine(p.Title).AppendLine().AppendLine(OfficeExporter.Meta(p, true)).AppendLine();
            if (!string.IsNullOrWhiteSpace(p.Intro)) md.AppendLine(p.Intro.Trim()).AppendLine();
            foreach (var (chapter, steps) in OfficeExporter.Chapters(p))
            {
                md.Append("## ").AppendLine(chapter.Title).AppendLine();
                foreach (var s in steps)
                {
                    md.AppendLine($"{s.Number}. {s.Description}").AppendLine();
                    if (!string.IsNullOrWhiteSpace(s.Spoken)) md.AppendLine($"   > „{s.Spoken}“").AppendLine();
                    if (s.ImageFile != null)
                        md.AppendLine($"   ![{GuideText.F(p, "step", s.Number)}](<../{s.ImageFile.Replace('\\', '/')}>)").AppendLine();
                }
            }
            return md.ToString();
        }
    }

    /// <summary>Word- und PowerPoint-Fassung der Anleitung (Open XML).</summary>
    public static class OfficeExporter
    {
        private const long Cm = 360000;                           // EMU je Zentimeter
        private const long SlideW = 12192000, SlideH = 6858000;   // 16:9

        /// <summary>Kapitel nach Zeit, jedes mit den Schritten bis zum nächsten; Schritte davor zählen zum ersten.</summary>
        public static IEnumerable<(ChapterMark Chapter, List<GuideStep> Steps)> Chapters(RecordingProject p)
        {
            // Chapters are ordered by time. When there are none, a single chapter titled with the
            // project title is created, so every step has a group to land in.
            var chapters = p.Chapters.OrderBy(c => c.Time).ToList();
            if (chapters.Count == 0) chapters.Add(new ChapterMark { Title = p.Title });
            var groups = chapters.Select(c => (Chapter: c, Steps: new List<GuideStep>())).ToList();
            foreach (var s in p.Steps.OrderBy(s => s.Number))
                groups.LastOrDefault(g => g.Chapter.Time <= s.Time, groups[0]).Steps.Add(s);
            // Chapters that received no steps are dropped, so callers may get fewer groups than
            // chapters, or none at all when the project has no steps.
            return groups.Where(g => g.Steps.Count > 0);
        }

        /// <summary>Die Zeile unter dem Titel: Datum und Länge, auf Wunsch mit der Zahl der Schritte.</summary>
        public static string Meta(RecordingProject p, bool withSteps) => withSteps
            ? GuideText.F(p, "metaSteps", p.Created.ToString("dd.MM.yyyy"), TimeFormat.Short(p.Duration), p.Steps.Count)
            : GuideText.F(p, "meta", p.Created.ToString("dd.MM.yyyy"), TimeFormat.Short(p.Duration));

        /// <summary>
        /// Builds the body in reading order: title, meta line and intro, then for each chapter a
        /// heading followed by each step's text, optional spoken quote and picture. The section
        /// properties are appended last because Word expects them as the final element of the body.
        /// </summary>
        public static void Word(RecordingProject p, string path)
        {
            using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            var main = doc.AddMainDocumentPart();
            var body = new Body();
            main.Document = new Document(body);
            body.Append(Line(p.Title, 26, bold: true));
            body.Append(Line(Meta(p, true), 10, color: "60646C"));
            if (!string.IsNullOrWhiteSpace(p.Intro)) body.Append(Line(p.Intro.Trim(), 11));
            // Running counter that gives each embedded drawing a distinct id, starting at 1.
            uint pictures = 0;
            foreach (var (chapter, steps) in Chapters(p))
            {
                body.Append(Line(chapter.Title, 16, bold: true, color: "5B5BD6"));
                foreach (var s in steps)
                {
                    body.Append(Line($"{s.Number}. {s.Description}", 11, bold: true));
                    if (!string.IsNullOrWhiteSpace(s.Spoken)) body.Append(Line($"„{s.Spoken}“", 10, color: "60646C", italic: true));
                    if (ImageOf(p, s) is { } file)
                        body.Append(new Paragraph(new Run(WordPicture(main, file, ++pictures))));
                }
            }
            // A4 mit 2 cm Rand
            body.Append(new SectionProperties(new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1134, Bottom = 1134, Left = 1134U, Right = 1134U }));
        }

        /// <summary>
        /// Builds one paragraph holding a single run. The size is given in points and doubled
        /// because Word stores font sizes in half-points, so 11 becomes 22. Preserve keeps leading
        /// and trailing spaces in the text.
        /// </summary>
        private static Paragraph Line(string text, int size, bool bold = false, string? color = null, bool italic = false)
        {
            var props = new RunProperties();
            if (bold) props.Append(new Bold());
            if (italic) props.Append(new Italic());
            if (color != null) props.Append(new Color { Val = color });
            props.Append(new FontSize { Val = (size * 2).ToString() });
            return new Paragraph(new Run(props, new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        }

        /// <summary>
        /// Adds the image as its own part and copies the file into it. The inline drawing then
        /// references that part through its relationship id. The picture is scaled to fit 17 by 22
        /// cm, which lies inside A4 minus the 2 cm margins.
        /// </summary>
        private static Drawing WordPicture(MainDocumentPart main, string file, uint id)
        {
            var part = main.AddImagePart(ImageType(file));
            using (var stream = File.OpenRead(file)) part.FeedData(stream);
            var (cx, cy) = Fit(file, 17 * Cm, 22 * Cm);
            return new Drawing(new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.DocProperties { Id = id, Name = "Bild " + id },
                new A.Graphic(new A.GraphicData(new PIC.Picture(
                    new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = Path.GetFileName(file) },
                        new PIC.NonVisualPictureDrawingProperties()),
                    new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                    new PIC.ShapeProperties(Frame(0, 0, cx, cy), Rectangle())))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));
        }

        /// <summary>Eine Titelfolie, dann eine Folie je Schritt mit Kapitel, Text und Bild.</summary>
        public static void PowerPoint(RecordingProject p, string path)
        {
            // A presentation needs a slide master, layout and theme, so minimal versions are
            // written from raw XML. The theme is shared by the presentation and the master, and
            // the layout gets a relationship back to its master. The layout is added under the
            // explicit id rId1 because the master's layout list refers to it by that id.
            using var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
            var pres = doc.AddPresentationPart();
            var master = pres.AddNewPart<SlideMasterPart>();
            var layout = master.AddNewPart<SlideLayoutPart>("rId1");
            var theme = master.AddNewPart<ThemePart>("rId2");
            pres.AddPart(theme);
            layout.AddPart(master);
            Feed(theme, ThemeXml);
            Feed(layout, $"<p:sldLayout {Xmlns}><p:cSld>{EmptyTree}</p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            Feed(master, $"<p:sldMaster {Xmlns}><p:cSld>{EmptyTree}</p:cSld>" +
                "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
                "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
                "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");

            // AddSlide fills this list. It is placed in the presentation now and grows in place as
            // slides are added.
            var slides = new SlideIdList();
            pres.Presentation = new Presentation(
                new SlideMasterIdList(new SlideMasterId { Id = 2147483648U, RelationshipId = pres.GetIdOfPart(master) }),
                slides, new SlideSize { Cx = (int)SlideW, Cy = (int)SlideH }, new NotesSize { Cx = 6858000, Cy = 9144000 });

            // Each slide gets its own part linked to the shared layout. Its shape tree starts with
            // a group shape using id 1, which is why the shapes passed in start at id 2. Slide ids
            // count up from 256, the lowest value PresentationML allows, based on the number of
            // slides already listed.
            void AddSlide(Func<SlidePart, IEnumerable<OpenXmlElement>> shapes)
            {
                var part = pres.AddNewPart<SlidePart>();
                part.AddPart(layout);
                part.Slide = new Slide(new CommonSlideData(new ShapeTree(new OpenXmlElement[]
                {
                    new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1U, Name = "" },
                        new P.NonVisualGroupShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
                    new GroupShapeProperties(new A.TransformGroup()),
                }.Concat(shapes(part)))), new ColorMapOverride(new A.MasterColorMapping()));
                slides.Append(new SlideId { Id = (uint)(256 + slides.Count()), RelationshipId = pres.GetIdOfPart(part) });
            }

            // Uses a 1 cm margin on each side, so text and pictures span the slide width minus 2
            // cm.
            long margin = Cm, width = SlideW - 2 * margin;
            // The title slide shows the title, the meta line and the intro. When there is no
            // intro, the third text box is empty.
            AddSlide(_ => new OpenXmlElement[]
            {
                TextShape(2, margin, 2 * Cm, width, 3 * Cm, p.Title, 40, true, "1C2024"),
                TextShape(3, margin, 5 * Cm, width, Cm, Meta(p, true), 16, false, "60646C"),
                TextShape(4, margin, 7 * Cm, width, 9 * Cm, p.Intro?.Trim() ?? "", 20, false, "1C2024"),
            });
            foreach (var (chapter, steps) in Chapters(p))
                foreach (var s in steps)
                    AddSlide(part =>
                    {
                        var shapes = new List<OpenXmlElement>
                        {
                            TextShape(2, margin, Cm / 2, width, Cm, chapter.Title, 14, true, "5B5BD6"),
                            TextShape(3, margin, 3 * Cm / 2, width, 3 * Cm, $"{s.Number}. {s.Description}", 20, true, "1C2024"),
                        };
                        // The picture starts 5 cm from the top and may be SlideH minus 5.5 cm
                        // tall: 6858000 − 1980000 = 4878000 EMU, which leaves 0.5 cm at the
                        // bottom. The spoken text does not appear on slides.
                        if (ImageOf(p, s) is { } file) shapes.Add(SlidePicture(part, file, 4, margin, 5 * Cm, width, SlideH - 11 * Cm / 2));
                        return shapes;
                    });
        }

        /// <summary>
        /// Namespace declarations reused by the raw layout and master XML.
        /// </summary>
        private const string Xmlns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";

        /// <summary>
        /// A minimal shape tree that contains only the group shape properties, used for both the
        /// master and the layout.
        /// </summary>
        private const string EmptyTree = "<p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree>";

        /// <summary>
        /// Defines a fixed color scheme and uses Segoe UI for the major and minor fonts. Three
        /// fills each format scheme list with three identical entries that use the placeholder
        /// color.
        /// </summary>
        private static readonly string ThemeXml =
            "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Talvovio\"><a:themeElements>" +
            "<a:clrScheme name=\"Talvovio\">" +
            string.Concat(new[] { ("dk1", "1C2024"), ("lt1", "FFFFFF"), ("dk2", "1C2024"), ("lt2", "F4F5F8"), ("accent1", "5B5BD6"),
                ("accent2", "F0701F"), ("accent3", "30A46C"), ("accent4", "E5484D"), ("accent5", "0090FF"), ("accent6", "60646C"),
                ("hlink", "5B5BD6"), ("folHlink", "7B2CBF") }.Select(c => $"<a:{c.Item1}><a:srgbClr val=\"{c.Item2}\"/></a:{c.Item1}>")) +
            "</a:clrScheme><a:fontScheme name=\"Talvovio\">" +
            string.Concat(new[] { "major", "minor" }.Select(f => $"<a:{f}Font><a:latin typeface=\"Segoe UI\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:{f}Font>")) +
            "</a:fontScheme><a:fmtScheme name=\"Talvovio\">" +
            Three("fillStyleLst", "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>") +
            Three("lnStyleLst", "<a:ln><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>") +
            Three("effectStyleLst", "<a:effectStyle><a:effectLst/></a:effectStyle>") +
            Three("bgFillStyleLst", "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>") +
            "</a:fmtScheme></a:themeElements></a:theme>";

        private static string Three(string list, string style) => $"<a:{list}>{style}{style}{style}</a:{list}>";

        /// <summary>
        /// Replaces the part's content with the UTF-8 bytes of the given XML string.
        /// </summary>
        private static void Feed(OpenXmlPart part, string xml)
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
            part.FeedData(stream);
        }

        /// <summary>
        /// Builds a rectangular text box that wraps its text and holds one run. The font size is
        /// given in points and multiplied by 100 because DrawingML uses hundredths of a point, so
        /// 20 becomes 2000.
        /// </summary>
        private static P.Shape TextShape(uint id, long x, long y, long cx, long cy, string text, int size, bool bold, string color) => new(
            new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = id, Name = "Text " + id },
                new P.NonVisualShapeDrawingProperties { TextBox = true }, new ApplicationNonVisualDrawingProperties()),
            new P.ShapeProperties(Frame(x, y, cx, cy), Rectangle()),
            new P.TextBody(new A.BodyProperties { Wrap = A.TextWrappingValues.Square }, new A.ListStyle(),
                new A.Paragraph(new A.Run(
                    new A.RunProperties(new A.SolidFill(new A.RgbColorModelHex { Val = color })) { Language = "de-DE", FontSize = size * 100, Bold = bold },
                    new A.Text(text)))));

        /// <summary>
        /// Works like WordPicture but on the slide part. The image is fitted to maxW by maxH,
        /// aligned to the top at y and centered horizontally within maxW. For example, when height
        /// limits the size, the unused width is split evenly on both sides.
        /// </summary>
        private static P.Picture SlidePicture(SlidePart slide, string file, uint id, long x, long y, long maxW, long maxH)
        {
            var part = slide.AddImagePart(ImageType(file));
            using (var stream = File.OpenRead(file)) part.FeedData(stream);
            var (cx, cy) = Fit(file, maxW, maxH);
            return new P.Picture(
                new P.NonVisualPictureProperties(new P.NonVisualDrawingProperties { Id = id, Name = "Bild " + id },
                    new P.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true }), new ApplicationNonVisualDrawingProperties()),
                new P.BlipFill(new A.Blip { Embed = slide.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
                new P.ShapeProperties(Frame(x + (maxW - cx) / 2, y, cx, cy), Rectangle()));
        }

        private static A.Transform2D Frame(long x, long y, long cx, long cy) =>
            new(new A.Offset { X = x, Y = y }, new A.Extents { Cx = cx, Cy = cy });

        private static A.PresetGeometry Rectangle() => new(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle };

        /// <summary>
        /// Returns the full path only when the step names an image and that file exists. Steps
        /// without a usable image simply get no picture.
        /// </summary>
        private static string? ImageOf(RecordingProject p, GuideStep s) =>
            s.ImageFile != null && File.Exists(Path.Combine(p.Folder, s.ImageFile)) ? Path.Combine(p.Folder, s.ImageFile) : null;

        /// <summary>
        /// Only .jpg and .jpeg map to JPEG; every other extension is embedded as PNG.
        /// </summary>
        private static PartTypeInfo ImageType(string file) =>
            Path.GetExtension(file).ToLowerInvariant() is ".jpg" or ".jpeg" ? ImagePartType.Jpeg : ImagePartType.Png;

        /// <summary>Größe in EMU, die das Bild mit seinem Seitenverhältnis in den Rahmen einpasst.</summary>
        private static (long W, long H) Fit(string file, long maxW, long maxH)
        {
            // Breite und Höhe stehen im Kopf einer PNG-Datei (IHDR); sonst wird 16:9 angenommen.
            var head = new byte[24];
            // A file shorter than 24 bytes leaves the rest of the buffer zero, which fails the PNG
            // check and falls back to 16:9.
            using (var stream = File.OpenRead(file)) stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            // Bytes 1 to 3 of the PNG signature spell PNG, and the IHDR width and height follow as
            // big-endian integers at offsets 16 and 20.
            bool png = Encoding.ASCII.GetString(head, 1, 3) == "PNG";
            double w = png ? BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)) : 16;
            double h = png ? BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)) : 9;
            // Taking the smaller scale factor keeps the aspect ratio, and Math.Max guards against
            // zero sizes. Example: a 1920×1080 PNG in a 17×22 cm frame (6120000×7920000 EMU) gives
            // min(3187.5, 7333.3) = 3187.5, so the result is 6120000×3442500 EMU.
            double scale = Math.Min(maxW / Math.Max(1, w), maxH / Math.Max(1, h));
            return ((long)(w * scale), (long)(h * scale));
        }
    }
}
