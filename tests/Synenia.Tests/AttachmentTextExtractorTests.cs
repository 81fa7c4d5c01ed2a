/*
 * Builds small real files in memory (text, HTML, Word, Excel and PDF) and feeds them to the
 * attachment text extractor. Each file comes either as a seekable MemoryStream or as a
 * forward-only wrapper, and the test checks the resulting status and text. The expected strings
 * pin down the text cleanup, shown case by case on the bytes below. Further cases cover an unknown
 * type, a stream one byte over the size limit, a PDF without text and a corrupt package.
 */
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Synenia.Mail.AttachmentExtractor;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Synenia.Tests;

public class AttachmentTextExtractorTests
{
    private static Task<ExtractionResult> Extract(Stream input, string fileName, string? contentType = null) =>
        new AttachmentTextExtractor().ExtractAsync(input, fileName, contentType, TestContext.Current.CancellationToken);

    [Theory]
    [InlineData("note.txt", true, "Hello  plain\nsecond line")]
    [InlineData("page.html", false, "Title\nHello & bye")]
    [InlineData("letter.docx", true, "Hello docx\na b")]
    [InlineData("sheet.xlsx", false, "# Data\nname qty\npen 3")]
    [InlineData("scan.pdf", true, "Hello pdf")]
    public async Task Default_pipeline_extracts_each_known_type(string fileName, bool seekable, string expected)
    {
        // Worked cases. For the text file, "  Hello  plain\nsecond line \n" becomes "Hello
        // plain\nsecond line": the outer spaces and the final newline go, and the inner double
        // space stays. For the HTML file, the script content is dropped, h1 and p land on separate
        // lines, and &amp; becomes &. For the Word file, the table cells a, "" and b give "a b",
        // without a double space. For the sheet, "# Data" heads the text, empty row 3 and column A
        // are left out, and each row's cells are joined by one space.
        var bytes = Path.GetExtension(fileName) switch
        {
            ".txt" => Encoding.UTF8.GetBytes("  Hello  plain\nsecond line \n"),
            ".html" => Encoding.UTF8.GetBytes("<html><script>var x = 1;</script><h1>Title</h1>\n<p>Hello &amp; bye</p></html>"),
            ".docx" => Docx(),
            ".xlsx" => Xlsx(),
            _ => Pdf("Hello pdf"),
        };
        // Length and Seek throw on the wrapper, so each type is read either with or without them.
        // The file name also decides the format here, because no content type is passed.
        Stream input = seekable ? new MemoryStream(bytes) : new OneWayStream(new MemoryStream(bytes));

        var result = await Extract(input, fileName);

        Assert.Equal(ExtractionStatus.Ok, result.Status);
        Assert.Equal(expected, result.Text);
    }

    [Fact]
    public async Task Unknown_type_is_unsupported()
    {
        var result = await Extract(new MemoryStream([1, 2, 3]), "data.bin", "application/octet-stream");

        Assert.Equal(ExtractionStatus.Unsupported, result.Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Stream_over_the_size_limit_is_unsupported(bool seekable)
    {
        // One byte over the limit. On the forward-only stream Length throws, so the limit can only
        // be noticed from the bytes actually read.
        var big = new MemoryStream(new byte[AttachmentTextExtractor.MaxFileSizeBytes + 1]);

        var result = await Extract(seekable ? big : new OneWayStream(big), "big.txt");

        Assert.Equal(ExtractionStatus.Unsupported, result.Status);
        // The reason must name the limit as 25 MB, so changing MaxFileSizeBytes also means
        // changing this expectation.
        Assert.Contains("25 MB", result.Reason);
    }

    [Fact]
    public async Task Pdf_without_a_text_layer_is_empty()
    {
        // Pdf(null) gives a page with no text at all, which must count as Empty, not as Failed.
        var result = await Extract(new MemoryStream(Pdf(null)), "scan.pdf");

        Assert.Equal(ExtractionStatus.Empty, result.Status);
    }

    [Fact]
    public async Task Broken_file_fails()
    {
        // Bytes that are not a zip package under a .docx name must give Failed with a reason, not
        // an exception.
        var result = await Extract(new MemoryStream(Encoding.UTF8.GetBytes("not a zip package")), "broken.docx");

        Assert.Equal(ExtractionStatus.Failed, result.Status);
        Assert.False(string.IsNullOrEmpty(result.Reason));
    }

    private static byte[] Docx()
    {
        var ms = new MemoryStream();
        // The document is disposed before ms.ToArray, because the package is written to the stream
        // when it is disposed.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            static TableCell Cell(string s) => new(new Paragraph(new Run(new Text(s))));
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new Run(new Text("Hello docx"))),
                new Table(new TableRow(Cell("a"), Cell(""), Cell("b")))));
        }
        return ms.ToArray();
    }

    private static byte[] Xlsx()
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Data");
        ws.Cell("B2").Value = "name";
        ws.Cell("C2").Value = "qty";
        ws.Cell("B4").Value = "pen";
        ws.Cell("C4").Value = 3;
        var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    private static byte[] Pdf(string? text)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        if (text is not null)
        {
            // Helvetica is one of the standard 14 PDF fonts, so no font file has to be embedded.
            page.AddText(text, 12, new PdfPoint(40, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        }
        return builder.Build();
    }

    /// <summary>Forward-only view of a stream, as a network or mail body stream would be.</summary>
    private sealed class OneWayStream(Stream inner) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
