using System.Drawing.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Talvovio.Models;

namespace Talvovio.Services
{
    public enum ExportFormat { Word, PowerPoint, Pdf, Scorm, Markdown }
}
