/*
 * Wraps an open PDFium document backed by a pinned managed copy of the PDF bytes, and reads its
 * page count and page sizes once at load. It renders pages into GDI+ bitmaps, either on request or
 * page by page through a PrintDocument. The static constructor calls FPDF_InitLibrary before the
 * first instance exists, so the native library has to be loadable by then. Load copies the whole
 * stream into memory, and Dispose closes the document and unpins that copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace LibPdfium
{
	public class PdfDocument : IDisposable
	{
		/// <summary>
		/// PDFium's 4-byte BGRA layout, which matches the byte order of GDI+ Format32bppArgb in
		/// memory on little-endian machines.
		/// </summary>
		private const int FPDFBitmap_BGRA = 4;

		private GCHandle buffer;
		private IntPtr document;

		public int PageCount { get; }
		/// <summary>
		/// Index i holds page i's size in PDF units; a MediaBox of 0 0 612 792 gives 612 x 792.
		/// </summary>
		public IList<SizeF> PageSizes { get; }

		static PdfDocument()
		{
			NativeMethods.FPDF_InitLibrary();
		}

		private PdfDocument(byte[] data)
		{
			// PDFium reads from the buffer while the document is open, so it stays pinned until Dispose.
			buffer = GCHandle.Alloc(data, GCHandleType.Pinned);
			document = NativeMethods.FPDF_LoadMemDocument(buffer.AddrOfPinnedObject(), data.Length, null);
			if (document == IntPtr.Zero)
			{
				var error = NativeMethods.FPDF_GetLastError();
				// Dispose never runs for a constructor that throws, so the pin is released here.
				buffer.Free();
				throw new Exception("PDFium can not open the document, error " + error);
			}
			PageCount = NativeMethods.FPDF_GetPageCount(document);
			var sizes = new List<SizeF>();
			for (int i = 0; i < PageCount; i++)
			{
				NativeMethods.FPDF_GetPageSizeByIndex(document, i, out var width, out var height);
				sizes.Add(new SizeF((float)width, (float)height));
			}
			PageSizes = sizes;
		}

		public static PdfDocument Load(Stream stream)
		{
			var data = new MemoryStream();
			// Copies from the stream's current position to its end; the stream is neither closed
			// nor rewound.
			stream.CopyTo(data);
			return new PdfDocument(data.ToArray());
		}

		public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
		{
			var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			image.SetResolution(dpiX, dpiY);
			var bits = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, image.PixelFormat);
			// PDFium draws directly into the locked GDI+ scan lines, so no copy is needed after
			// rendering.
			var bitmap = NativeMethods.FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, bits.Scan0, bits.Stride);
			// Opaque white in ARGB goes first, because rendering paints only what the page draws.
			NativeMethods.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
			var pageHandle = NativeMethods.FPDF_LoadPage(document, page);
			NativeMethods.FPDF_RenderPageBitmap(bitmap, pageHandle, 0, 0, width, height, 0, (int)flags);
			NativeMethods.FPDF_ClosePage(pageHandle);
			// The PDFium wrapper points into the locked memory, so it is destroyed before
			// UnlockBits.
			NativeMethods.FPDFBitmap_Destroy(bitmap);
			image.UnlockBits(bits);
			return image;
		}

		// One page a sheet, each scaled to fit the page bounds; every print starts at the first page.
		public PrintDocument CreatePrintDocument()
		{
			var print = new PrintDocument();
			// Counter captured by both handlers: PrintPage advances it, and BeginPrint sets it
			// back.
			var page = 0;
			print.BeginPrint += (sender, e) => page = 0;
			print.PrintPage += (sender, e) =>
			{
				var size = PageSizes[page];
				// A Letter sheet of 850 x 1100 hundredths against a 612 x 792 page gives
				// min(1.389, 1.389), so the page fills the sheet.
				var scale = Math.Min(e.PageBounds.Width / size.Width, e.PageBounds.Height / size.Height);
				var target = new RectangleF(e.PageBounds.X, e.PageBounds.Y, size.Width * scale, size.Height * scale);
				// Page bounds are in hundredths of an inch; the image gets the printer's own resolution.
				var dpiX = e.Graphics.DpiX;
				var dpiY = e.Graphics.DpiY;
				// At 600 dpi, a target 850 hundredths wide becomes 850 * 600 / 100 = 5100 pixels;
				// the casts truncate.
				using (var image = Render(page, (int)(target.Width * dpiX / 100), (int)(target.Height * dpiY / 100), dpiX, dpiY, PdfRenderFlags.ForPrinting))
				{
					e.Graphics.DrawImage(image, target);
				}
				// Pre-increment: after the last page, page equals PageCount and printing stops.
				e.HasMorePages = ++page < PageCount;
			};
			return print;
		}

		public void Dispose()
		{
			// A zero handle marks a disposed object, so a second Dispose neither closes nor unpins
			// twice.
			if (document == IntPtr.Zero) return;
			NativeMethods.FPDF_CloseDocument(document);
			document = IntPtr.Zero;
			buffer.Free();
		}
	}
}
