// Stand-in: the commercial Debenu Quick PDF library (DebenuPDFLibraryDLL1016), built as
// DebenuPDFLibraryDLL1016.dll beside the exe. Only the members Program.cs calls. No key unlocks
// it, so the licence check in Program.cs stays in force; the PDF is read for real with PDFsharp.
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DebenuPDFLibraryDLL1016
{
    public class PDFLibrary
    {
        private readonly string _libraryPath;
        private PdfDocument _document;
        private PdfPage _page;

        public PDFLibrary(string libraryPath)
        {
            _libraryPath = libraryPath;
        }

        public bool LibraryLoaded()
        {
            return File.Exists(_libraryPath);
        }

        public int UnlockKey(string licenseKey)
        {
            return 0;
        }

        public int Unlocked()
        {
            return 0;
        }

        public int LoadFromFile(string fileName, string password)
        {
            _document = PdfReader.Open(fileName, password, PdfDocumentOpenMode.Import);
            return 1;
        }

        public int SelectPage(int pageNumber)
        {
            _page = _document.Pages[pageNumber - 1];
            return 1;
        }

        public double PageHeight()
        {
            return _page.Height.Point;
        }

        public double PageWidth()
        {
            return _page.Width.Point;
        }
    }
}
