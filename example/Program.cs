/*
 * Prints what Api.Init returns, then prints each item Api.PdfToImage yields for the PDF named by
 * the first argument; exceptions inside try, including too few arguments, print only their
 * message.
 */
using System;
using System.IO;
using LibPdfium;

namespace Example
{
	// Renders every page of a PDF: Example.exe in.pdf out/page.png [key]
	internal static class Program
	{
		private static void Main(string[] args)
		{
			Console.WriteLine(Api.Init(AppDomain.CurrentDomain.BaseDirectory));
			try
			{
				using (var pdf = File.OpenRead(args[0]))
				{
					// The third argument is passed as the key when present, otherwise an empty
					// string.
					foreach (var file in Api.PdfToImage(pdf, args[1], null, null, null, Api.ImageType.Default, args.Length > 2 ? args[2] : ""))
					{
						Console.WriteLine(file);
					}
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}
	}
}
