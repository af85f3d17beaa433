/*
 * Exposes static entry points that render PDF pages to image files or a print document through
 * PdfDocument, after the caller-supplied key matches a value built from the running OS version.
 * Init caches deployment paths whose native library loaded, so repeated calls for the same path
 * skip the load. PdfToImage works out the page list, the output file pattern and the image format
 * first, then renders each page at a size derived from the optional limits. It writes one file per
 * page, or with MultiPageTiff one file that collects a frame per page.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.IO;

namespace LibPdfium
{
	[EditorBrowsable(EditorBrowsableState.Never)]
    public static class Api
    {


		/// <summary>
		/// Holds only paths whose load succeeded, so a failed path is tried again on the next Init
		/// call.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private static System.Collections.Generic.HashSet<string> ok_paths = new System.Collections.Generic.HashSet<string>();

		[EditorBrowsable(EditorBrowsableState.Never)]
		public enum ImageType
		{
			Default,
			Bitmap,
			Jpeg,
			Png,
			Gif,
			Tiff,
			MultiPageTiff
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		public static PrintDocument GetPrintDocument(Stream PdfData, string key)
		{
			// The key must equal a fixed prefix joined with the OS version string, so a key valid
			// on one OS version fails on another.
			var decoded_key = string.Concat("1181#", Environment.OSVersion.Version.ToString());
			if (key != decoded_key) throw new Exception("PdfToImage Key Invalid");
			var doc = PdfDocument.Load(PdfData);
			return doc.CreatePrintDocument();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public static bool Init(string dll_deployment_path)
		{
			if (ok_paths.Contains(dll_deployment_path))
			{
				return true;
			}
			var check = NativeMethods.TryLoadNativeLibrary(dll_deployment_path);
			if (check)
			{
				ok_paths.Add(dll_deployment_path);
			}
			return check;
		}
        
		[EditorBrowsable(EditorBrowsableState.Never)]
        public static List<string> PdfToImage(Stream PdfData, string filepattern, IEnumerable<int> which_pages, int? MaxWidth, int? MaxHeight, ImageType ImageFileType, string key)
        {
			
			var decoded_key = string.Concat("1181#", Environment.OSVersion.Version.ToString());
			if (key != decoded_key) throw new Exception("PdfToImage Key Invalid");
			using var doc = PdfDocument.Load(PdfData);
			using var renderer = new PdfRenderer();
			renderer.Load(doc);
			var dpi = 72d;
			var outputFiles = new List<string>();
			var docPageCount = doc.PageCount;

			// A null page list means every page, numbered 1 to PageCount.
			if (which_pages == null)
			{
				var all_pages = new List<int>();
				for (int i = 0; i < docPageCount; i++)
				{
					all_pages.Add(i + 1);
				}
				which_pages = all_pages;
			}
			// Zero or negative limits count as absent; comparing a null value here yields false,
			// so null stays null.
			if (MaxWidth < 1) MaxWidth = null;
			if (MaxHeight < 1) MaxHeight = null;

			// A pattern without '*' gets a page placeholder when several files will be written,
			// e.g. "out/scan.png" becomes "out/scan_page_*.png", and "out/" becomes "out/page_*"
			// plus an extension picked from the image type.
			if (which_pages.Count() > 1 && ImageFileType != ImageType.MultiPageTiff)
			{
				if (!filepattern.Contains("*"))
				{
					var directory = System.IO.Path.GetDirectoryName(filepattern);
					var file_name_clean_page = System.IO.Path.GetFileNameWithoutExtension(filepattern);
					var original_extension = System.IO.Path.GetExtension(filepattern);
					if (string.IsNullOrWhiteSpace(original_extension))
					{
						if (ImageFileType == ImageType.Gif)
							original_extension = ".gif";
						else if (ImageFileType == ImageType.Jpeg)
							original_extension = ".jpg";
						else if (ImageFileType == ImageType.Png)
							original_extension = ".png";
						else if (ImageFileType == ImageType.Tiff || ImageFileType == ImageType.MultiPageTiff)
							original_extension = ".tiff";
						else original_extension = ".bmp";
					}

					if (string.IsNullOrWhiteSpace(file_name_clean_page))
					{
						file_name_clean_page = "page_*";
					}
					else
					{
						file_name_clean_page += "_page_*";
					}
					filepattern = System.IO.Path.Combine(directory, file_name_clean_page + original_extension);
				}
			}
			// Default takes the format from the pattern's extension, ignoring case and dots; an
			// unknown or missing extension gives a bitmap.
			if (ImageFileType == ImageType.Default)
			{
				var extension = System.IO.Path.GetExtension(filepattern).ToLower().Trim(new char[]{'.'});
				if (extension == "bmp" || extension == "bitmap")
					ImageFileType = ImageType.Bitmap;
				else if (extension == "png")
					ImageFileType = ImageType.Png;
				else if (extension == "jpeg" || extension == "jpg")
					ImageFileType = ImageType.Jpeg;
				else if (extension == "tiff" || extension == "tif")
					ImageFileType = ImageType.Tiff;
				else if (extension == "gif")
					ImageFileType = ImageType.Gif;
				else
					ImageFileType = ImageType.Bitmap;
			}
			var im_format = new Dictionary<ImageType, ImageFormat>() {
				{ ImageType.Bitmap, ImageFormat.Bmp }, 
				{ ImageType.Default, ImageFormat.Bmp },
				{ ImageType.Jpeg, ImageFormat.Jpeg },
				{ ImageType.Png, ImageFormat.Png },
				{ ImageType.Gif, ImageFormat.Gif },
				{ ImageType.Tiff, ImageFormat.Tiff },
				{ ImageType.MultiPageTiff, ImageFormat.Tiff }
			}[ImageFileType];
			// Several pages of a multi-page TIFF go into the first page's file, one frame a page.
			var multiPageTiff = ImageFileType == ImageType.MultiPageTiff && which_pages.Count() > 1;
			// One parameter slot, reused for each SaveFlag step of the TIFF frame sequence.
			var tiffFrames = new EncoderParameters(1);
			Image tiff = null;
			// Page numbers are one-based and are rendered in the order given; duplicates render
			// again and overwrite the same file, or add a frame to a multi-page TIFF.
			foreach (var PageNumberOneBased in which_pages)
			{
				var PageNumberZeroBased = PageNumberOneBased - 1;

				// Thrown outside the try below, so a bad page number stops the whole call instead
				// of being logged and skipped.
				if (PageNumberZeroBased < 0 || PageNumberZeroBased >= docPageCount)
					throw new IndexOutOfRangeException("IronPDF.  Can not render PDF Page to Image.  Page number " + PageNumberOneBased + " does not exist.  Total of " + docPageCount + " Pages.");

				var ogSize = doc.PageSizes[PageNumberZeroBased];
				// Without limits the page renders at twice its size; with both limits the smaller
				// ratio keeps the aspect and fits both, e.g. a 612x792 page with 1000 and 1000
				// gives min(1.63, 1.26), about 772x1000.
				double scale = 2d;
				if (!MaxWidth.HasValue && !MaxHeight.HasValue)
				{
					scale = 2;
				}
				else if (MaxWidth.HasValue && MaxHeight.HasValue)
				{
					scale = Math.Min((double)MaxWidth.Value / ogSize.Width, (double)MaxHeight.Value / ogSize.Height);
				}
				else if (MaxWidth.HasValue)
				{
					scale = (double)MaxWidth.Value / ogSize.Width;
				}
				else if (MaxHeight.HasValue)
				{
					scale = (double)MaxHeight.Value / ogSize.Height;
				}
				var scaledWidth = ogSize.Width * scale;
				var scaledHeight = ogSize.Height * scale;
				try
				{
					// The size is truncated to whole pixels; dpi stays fixed at 72.
					using (var image = doc.Render(PageNumberZeroBased, (int)scaledWidth, (int)scaledHeight,
						(float)dpi, (float)dpi, PdfRenderFlags.ForPrinting | PdfRenderFlags.ForceHalftone))
					{

						// Once the first TIFF frame exists, later pages are appended as frames and
						// no further file name is added to the result.
						if (tiff != null)
						{
							tiffFrames.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
							tiff.SaveAdd(image, tiffFrames);
							continue;
						}
						var thisFileName = filepattern.Replace("*", PageNumberOneBased.ToString());
						try
						{
							// Failure to create the folder is ignored; a bad path then surfaces
							// when saving, which the outer catch logs.
							System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(thisFileName));
						}
						catch
						{

						}
						if (multiPageTiff)
						{
							// The first frame is cloned because the rendered image is disposed at
							// the end of this using block, while the saved TIFF must stay open for
							// SaveAdd.
							var first = (Image)image.Clone();
							tiffFrames.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
							first.Save(thisFileName, ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == im_format.Guid), tiffFrames);
							tiff = first;
						}
						else
							image.Save(thisFileName, im_format);
						outputFiles.Add(thisFileName);
					}
				}
				catch (Exception)
				{
					// A page that fails to render or save is logged and left out of the returned
					// list; the loop continues.
					Console.WriteLine("IronPDF.  Can not render PDF page number " + PageNumberOneBased);
				}
			}
			if (tiff != null)
			{
				// The Flush step closes the multi-frame file; without it the appended frames are
				// not completed.
				tiffFrames.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
				tiff.SaveAdd(tiffFrames);
				tiff.Dispose();
			}
			return outputFiles;
        }
    }
}
