/*
 * Builds zip archives entirely in memory and returns their bytes. An archive holds either one
 * named text entry or several entries given as alternating name and content strings.
 */
using System.IO;
using System.IO.Compression;

namespace CoreLib
{
	public static class FormLoader
	{
		public static byte[] JoinDisk(string pathname, string authenticationContent)
		{
			using (var recurTimeResultMemoryStream = new System.IO.MemoryStream())
			{
				// leaveOpen is true so the memory stream outlives the archive, whose disposal
				// writes the zip's central directory; ToArray must come after that disposal.
				using (var recurTimeResultZipArchive = new ZipArchive(recurTimeResultMemoryStream, ZipArchiveMode.Create, true))
				using (var recurTimeResultStreamWriter = new StreamWriter(recurTimeResultZipArchive.CreateEntry(pathname, System.IO.Compression.CompressionLevel.Fastest).Open()))
				{
					recurTimeResultStreamWriter.Write(authenticationContent);
				}
				return recurTimeResultMemoryStream.ToArray();
			}
		}

		public static byte[] RemoveAspect(params string[] authenticationContentList)
		{
			using (var recurTimeResultMemoryStream = new System.IO.MemoryStream())
			{
				using (var recurTimeResultZipArchive = new ZipArchive(recurTimeResultMemoryStream, ZipArchiveMode.Create, true))
					for (int i = 0; i < authenticationContentList.Length; i += 2)
					{
						using (var recurTimeResultStreamWriter = new StreamWriter(recurTimeResultZipArchive.CreateEntry(authenticationContentList[i], System.IO.Compression.CompressionLevel.Fastest).Open()))
						{
							recurTimeResultStreamWriter.Write(authenticationContentList[i + 1]);
						}
					}
				return recurTimeResultMemoryStream.ToArray();
			}
		}
	}
}
