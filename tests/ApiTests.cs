/*
 * Xunit tests that drive the native library through Api and PdfDocument, using a two-page PDF
 * built in memory from TwoPages. The constructor calls Api.Init from the test binary's folder, so
 * the library is loaded before PdfDocument's static constructor calls into it. The tests check the
 * results of Init and that both Api entry points refuse a wrong key with the same message. They
 * also check page count and sizes, pixel colours of a direct render and of print previews, and the
 * error code for input that is not a PDF.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using Xunit;

namespace LibPdfium.Tests
{
	public class ApiTests
	{
		// Two pages: 612 x 792 with a red square from (100, 100) to (300, 300), and 300 x 200.
		// There is no xref table; PDFium mends that.
		private const string TwoPages = "%PDF-1.4\n"
			+ "1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n"
			+ "2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n"
			+ "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents 5 0 R>>endobj\n"
			+ "4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 200]>>endobj\n"
			+ "5 0 obj<</Length 29>>stream\n1 0 0 rg 100 100 200 200 re f\nendstream endobj\n"
			+ "trailer<</Root 1 0 R>>\n%%EOF\n";

		public ApiTests()
		{
			// Xunit creates a new instance for every test, so this runs before each one; its
			// result is not checked here.
			Api.Init(AppDomain.CurrentDomain.BaseDirectory);
		}

		private static Stream Pdf()
		{
			// Returns a fresh stream on each call, since Load reads a stream to its end.
			return new MemoryStream(Encoding.ASCII.GetBytes(TwoPages));
		}

		private static bool IsRed(Color color)
		{
			// Thresholds instead of exact red, so small differences in rendered colour do not fail
			// a test.
			return color.R > 200 && color.G < 50 && color.B < 50;
		}

		[Fact]
		public void InitLoadsOnlyFromAFolderHoldingTheLibrary()
		{
			Assert.True(Api.Init(AppDomain.CurrentDomain.BaseDirectory));
			Assert.False(Api.Init(Path.GetTempPath()));
		}

		[Fact]
		public void WrongKeyIsRefused()
		{
			// Assert.Throws matches the exact type Exception, not a subclass.
			var toImage = Assert.Throws<Exception>(() => Api.PdfToImage(Pdf(), "out.png", null, null, null, Api.ImageType.Png, "wrong"));
			Assert.Equal("PdfToImage Key Invalid", toImage.Message);
			var print = Assert.Throws<Exception>(() => Api.GetPrintDocument(Pdf(), "wrong"));
			Assert.Equal("PdfToImage Key Invalid", print.Message);
		}

		[Fact]
		public void LoadReadsPagesAndSizes()
		{
			using (var doc = PdfDocument.Load(Pdf()))
			{
				Assert.Equal(2, doc.PageCount);
				Assert.Equal(new SizeF(612, 792), doc.PageSizes[0]);
				Assert.Equal(new SizeF(300, 200), doc.PageSizes[1]);
			}
		}

		[Fact]
		public void RenderDrawsThePageAtTheGivenSize()
		{
			using (var doc = PdfDocument.Load(Pdf()))
			using (var image = (Bitmap)doc.Render(0, 306, 396, 72, 72, PdfRenderFlags.ForPrinting))
			{
				Assert.Equal(new Size(306, 396), image.Size);
				// Half scale: the square's centre (200, 200) lies at pixel (100, 296).
				Assert.True(IsRed(image.GetPixel(100, 296)));
				// Pixel (20, 20) lies outside the square, so it keeps the white fill that Render
				// applies first.
				Assert.Equal(Color.White.ToArgb(), image.GetPixel(20, 20).ToArgb());
			}
		}

		[Fact]
		public void PrintGivesOnePreviewPageAPdfPageEachTime()
		{
			using (var doc = PdfDocument.Load(Pdf()))
			{
				var print = doc.CreatePrintDocument();
				// The second run checks that BeginPrint resets the counter; otherwise it would
				// index past the end of PageSizes.
				for (int run = 0; run < 2; run++)
				{
					var preview = new PreviewPrintController();
					print.PrintController = preview;
					print.Print();
					// The preview controller keeps one image per PrintPage call.
					var pages = preview.GetPreviewPageInfo();
					Assert.Equal(2, pages.Length);
					// The first page fills the sheet's width, so the square's centre lies at (200, 592) points times that scale.
					var first = new Bitmap(pages[0].Image);
					var scale = first.Width / 612f;
					// 592 is 792 - 200, the centre's distance from the top, since PDF y runs
					// upward and bitmap y runs downward.
					Assert.True(IsRed(first.GetPixel((int)(200 * scale), (int)(592 * scale))));
					Assert.Equal(Color.White.ToArgb(), first.GetPixel(20, 20).ToArgb());
				}
			}
		}

		[Fact]
		public void LoadRefusesAStreamThatIsNoPdf()
		{
			var error = Assert.ThrowsAny<Exception>(() => PdfDocument.Load(new MemoryStream(Encoding.ASCII.GetBytes("no pdf"))));
			// Matches the code that PdfDocument's constructor appends from FPDF_GetLastError.
			Assert.Contains("error 3", error.Message);
		}
	}
}
