/*
 * Reads and writes a binary file header in a fixed order: an identifier byte, a header text, one
 * byte, a version stored as a double, two strings for some versions, and a compression flag.
 * JoinDisk throws when the identifier, the text or the version fails its check. RemoveAspect
 * writes the identifier, the text, a ClientToken value, the version and the flag.
 */
using System;
using System.IO;
using System.Text;

namespace CoreLib
{
	public class OutlineTable
	{
		public const string propStoreLength = "Ping Plotter Sample File";
		public const decimal aim = 2.10m;
		public const decimal activeData = 2.30m;
		public const decimal firstContainer = 2.31m;
		public const decimal sessionCache = 2.32m;
		public const decimal childUri = 4.00m;
		public const decimal activeCancel = 4.01m;
		public const decimal logMap = 4.10m;
		public const byte ail = 255;

		public byte FileId { get; internal set; }
		public string HeaderString { get; internal set; }
		public decimal FileVersion { get; internal set; }
		public bool IsCompressed { get; set; }

		public static OutlineTable JoinDisk(BinaryReader reader, out string firstString, out string secondString)
		{
			OutlineTable table = new OutlineTable
			{
				HeaderString = string.Empty
			};

			table.FileId = reader.ReadByte();
			// Reads exactly as many characters as the expected text has. Near the end of the
			// stream fewer characters come back, and the exact comparison below then rejects them.
			table.HeaderString = new string(reader.ReadChars(MenuItemInfo.JoinDisk(44099).Length));

			if (EditorHelper.JoinDisk(table.HeaderString, MenuItemInfo.JoinDisk(44099)))
				throw new Exception(MenuItemInfo.JoinDisk(44148));

			byte versionCode = reader.ReadByte();

			// Rounding to four places turns a stored 2.3100000001 into 2.3100, which equals
			// firstContainer.
			table.FileVersion = Math.Round(ReferenceDictionary.JoinDisk(reader.ReadDouble()), 4);

			if (ImageTree.JoinDisk(table.FileVersion, OutlineTable.aim))
				throw new Exception(MenuItemInfo.JoinDisk(44249));

			// This comparison is ordinal, so any difference in a character or in case throws.
			if (!string.Equals(table.HeaderString, MenuItemInfo.JoinDisk(44099)))
				throw new Exception(MenuItemInfo.JoinDisk(44340));

			if (table.FileId != OutlineTable.ail)
				throw new Exception(MenuItemInfo.JoinDisk(44340));

			// Both outputs are empty strings when this check fails, so they are never null.
			if (ImageTree.JoinDisk(table.FileVersion, OutlineTable.logMap))
			{
				firstString = ActivitySet.Allocate(reader);
				secondString = ActivitySet.Allocate(reader);
			}else
			{
				firstString = string.Empty;
				secondString = string.Empty;
			}

			// The flag is read last, after any extra strings, so the stream position stays
			// aligned.
			table.IsCompressed = reader.ReadBoolean();

			return table;
		}

		public void RemoveAspect(BinaryWriter writer)
		{
			writer.Write(this.FileId);
			writer.Write(Encoding.ASCII.GetBytes(this.HeaderString));
			writer.Write(ClientToken.JoinDisk(1));

			writer.Write((double)TreeNodeFactory.JoinDisk(this.FileVersion));

			writer.Write(this.IsCompressed);
		}
	}
}
