/*
 * Finds the native PDFium binary for the running OS and process architecture, loads it, and
 * declares the PDFium functions that PdfDocument calls through P/Invoke. Linux is detected by
 * PlatformID.Unix and loaded with dlopen. Any other platform uses kernel32's LoadLibrary. The
 * pdfium imports are bound by name on their first call, so loading has to happen before that call
 * if they are to resolve to this copy.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LibPdfium
{
	internal static class NativeMethods
	{
		/// <summary>
		/// dlopen mode bits: resolve every symbol at load time, and make them visible to later
		/// lookups.
		/// </summary>
		private const int RTLD_NOW = 2;
		private const int RTLD_GLOBAL = 0x100;

		// The library lies in a folder named after the process architecture (x64, arm64, x86, arm).
		// It is loaded globally, so the [DllImport("pdfium")] calls below then find it.
		public static bool TryLoadNativeLibrary(string path)
		{
			// A null folder counts as failure instead of letting Path.Combine throw.
			if (path == null) return false;
			var linux = Environment.OSVersion.Platform == PlatformID.Unix;
			// For example, an x64 process given folder bin looks for bin/x64/libpdfium.so on
			// Linux, or bin\x64\pdfium.dll elsewhere.
			var file = Path.Combine(path, RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), linux ? "libpdfium.so" : "pdfium.dll");
			if (!File.Exists(file)) return false;
			// Either loader returns a zero handle on failure; File.Exists above only proves the
			// file is there.
			return (linux ? dlopen(file, RTLD_NOW | RTLD_GLOBAL) : LoadLibrary(file)) != IntPtr.Zero;
		}

		[DllImport("libdl.so.2")]
		private static extern IntPtr dlopen(string file, int mode);

		[DllImport("kernel32", CharSet = CharSet.Unicode)]
		private static extern IntPtr LoadLibrary(string file);

		[DllImport("pdfium")]
		public static extern void FPDF_InitLibrary();

		[DllImport("pdfium")]
		public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);

		[DllImport("pdfium")]
		public static extern uint FPDF_GetLastError();

		[DllImport("pdfium")]
		public static extern int FPDF_GetPageCount(IntPtr document);

		[DllImport("pdfium")]
		public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int page, out double width, out double height);

		[DllImport("pdfium")]
		public static extern IntPtr FPDF_LoadPage(IntPtr document, int page);

		[DllImport("pdfium")]
		public static extern void FPDF_ClosePage(IntPtr page);

		/// <summary>
		/// Wraps caller memory given by firstScan and stride instead of allocating, so rendering
		/// writes straight into that buffer.
		/// </summary>
		[DllImport("pdfium")]
		public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

		[DllImport("pdfium")]
		public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

		[DllImport("pdfium")]
		public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);

		[DllImport("pdfium")]
		public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

		[DllImport("pdfium")]
		public static extern void FPDF_CloseDocument(IntPtr document);
	}
}
