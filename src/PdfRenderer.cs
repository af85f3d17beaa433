using System;

namespace LibPdfium
{
	// Holds the document being rendered; the drawing itself is PdfDocument.Render.
	public class PdfRenderer : IDisposable
	{
		private PdfDocument document;

		public void Load(PdfDocument document)
		{
			this.document = document;
		}

		public void Dispose()
		{
			document = null;
		}
	}
}
