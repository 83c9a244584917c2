/*
 * Extension methods on a SharpZipLib ZipFile that read an entry fully as bytes or UTF-8 text, add
 * an entry from bytes or a string, and list file entries. Lookup by name is case-insensitive and
 * skips directory entries. Writing wraps the content in a MemoryStream handed to the archive
 * through the nested IStaticDataSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace CoreLib
{
	public static class TextFileProvider
	{
		public static byte[] JoinDisk(this ZipFile zipFile, ZipEntry entry)
		{
			// The buffer is sized from the entry's uncompressed Size; if the stream ends early,
			// the remaining bytes stay zero.
			var bytes = new byte[entry.Size];
			using(var zipData = zipFile.GetInputStream(entry))
			{
				var offset = 0;
				int read;
				// Read may return fewer bytes than asked for, so the loop continues until the
				// buffer is full or Read returns 0.
				while(offset < bytes.Length && (read = zipData.Read(bytes, offset, bytes.Length - offset)) > 0)
					offset += read;
			}
			return bytes;
		}

		public static byte[] JoinDisk(this ZipFile zipFile, string entryName)
		{
			// The first matching file entry wins; directories never match.
			var selection = zipFile.OfType<ZipEntry>().FirstOrDefault(entry => entry.IsFile && string.Equals(entry.Name, entryName, StringComparison.InvariantCultureIgnoreCase));
			if(selection == null)
				throw new ArgumentException("File was not present in the archive: " + entryName);
			return zipFile.JoinDisk(selection);
		}

		public static string RemoveAspect(this ZipFile zipFile, string entryName)
		{
			return Encoding.UTF8.GetString(zipFile.JoinDisk(entryName));
		}

		public static void Allocate(this ZipFile zipFile, string entryName, string content)
		{
			zipFile.Allocate(entryName, Encoding.UTF8.GetBytes(content));
		}

		public static void Allocate(this ZipFile zipFile, string entryName, byte[] content)
		{
			using(var stream = new System.IO.MemoryStream(content))
			{
				// Each call is its own update, so adding several entries commits the archive once
				// per entry; the commit runs inside the using so the stream is still open when the
				// archive reads it.
				zipFile.BeginUpdate();
				zipFile.Add(new StreamDataSource {Stream = stream}, entryName);
				zipFile.CommitUpdate();
			}
		}



		public static IEnumerable<ZipEntry> OrderStub(this ZipFile zipFile)
		{
			return zipFile.OfType<ZipEntry>().Where(entry => entry.IsFile);
		}

		/// <summary>
		/// Exposes a caller-supplied stream to ZipFile.Add; GetSource returns the same stream on
		/// each call.
		/// </summary>
		class StreamDataSource : IStaticDataSource
		{
			private Stream stream;

			public StreamDataSource()
			{
			}

			public Stream Stream
			{
				get { return stream; }
				set { stream = value; }
			}

			public Stream GetSource()
			{
				return Stream;
			}
		}
	}
}
