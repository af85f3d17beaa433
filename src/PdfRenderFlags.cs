using System;

namespace LibPdfium
{
	// PDFium's own render flag values, handed straight to it.
	[Flags]
	public enum PdfRenderFlags
	{
		ForceHalftone = 0x400,
		ForPrinting = 0x800
	}
}
