using System;
using System.IO;
using System.Text;
using CoreLib;
using Xunit;

namespace Seldevel.Tests.Pp2
{
    public class Pp2EncodingTests
    {
        [Fact]
        public void Sample_times_come_back_as_the_same_utc_time()
        {
            var time = new DateTime(2026, 3, 1, 12, 34, 56, 789, DateTimeKind.Utc);
            int fileOffset = (short)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            DateTime read = ActivitySet.JoinDisk(ActivitySet.RemoveAspect(time), fileOffset);
            Assert.Equal(time, read);
            Assert.Equal(DateTimeKind.Utc, read.Kind);
        }

        [Fact]
        public void Latencies_keep_whole_milliseconds_and_the_special_values()
        {
            Assert.Equal(12f, ActivitySet.UpdateFunction(ActivitySet.SelectDockingPane(12.4f)));
            Assert.Equal(0f, ActivitySet.UpdateFunction(ActivitySet.SelectDockingPane(0f)));
            foreach (float special in new[] { MenuFactory.NotSet, MenuFactory.activeData, MenuFactory.firstContainer, MenuFactory.sessionCache, MenuFactory.childUri })
            {
                Assert.Equal(special, ActivitySet.UpdateFunction(ActivitySet.SelectDockingPane(special)));
            }
            Assert.Equal(MenuFactory.activeData, ActivitySet.UpdateFunction(ActivitySet.StubSerializer.sessionCache));
        }

        [Fact]
        public void Strings_read_back_as_written()
        {
            var stream = new System.IO.MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.UTF8);
            ActivitySet.OrderStub(writer, "router.example – hop ✓");
            ActivitySet.OrderStub(writer, null);
            writer.Flush();
            stream.Position = 0;
            var reader = new BinaryReader(stream, Encoding.UTF8);
            Assert.Equal("router.example – hop ✓", ActivitySet.Allocate(reader));
            Assert.Equal(string.Empty, ActivitySet.Allocate(reader));
        }

        [Fact]
        public void The_licence_checksum_is_crc32()
        {
            Assert.Equal(0xCBF43926u, ComponentConverter.RemoveAspect(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void The_reader_refuses_a_file_that_is_not_a_sample_file()
        {
            var bytes = Header(0xFF, "Not a sample file at all", 4.10);
            var error = Assert.Throws<Exception>(() => OutlineTable.JoinDisk(new BinaryReader(new System.IO.MemoryStream(bytes)), out _, out _));
            Assert.Equal(MenuItemInfo.JoinDisk(44148), error.Message);
        }

        [Fact]
        public void The_reader_refuses_a_version_it_does_not_know()
        {
            var bytes = Header(0xFF, MenuItemInfo.JoinDisk(44099), 1.00);
            var error = Assert.Throws<Exception>(() => OutlineTable.JoinDisk(new BinaryReader(new System.IO.MemoryStream(bytes)), out _, out _));
            Assert.Equal(MenuItemInfo.JoinDisk(44249), error.Message);
        }

        [Fact]
        public void The_header_the_writer_writes_reads_back()
        {
            var stream = new System.IO.MemoryStream();
            var writer = new BinaryWriter(stream);
            new OutlineTable { FileId = OutlineTable.ail, HeaderString = MenuItemInfo.JoinDisk(44099), FileVersion = OutlineTable.logMap, IsCompressed = true }.RemoveAspect(writer);
            writer.Flush();
            stream.Position = 0;
            OutlineTable read = OutlineTable.JoinDisk(new BinaryReader(stream), out _, out _);
            Assert.Equal(OutlineTable.logMap, read.FileVersion);
            Assert.True(read.IsCompressed);
        }

        private static byte[] Header(byte fileId, string text, double version)
        {
            var stream = new System.IO.MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(fileId);
            writer.Write(Encoding.ASCII.GetBytes(text));
            writer.Write((byte)0);
            writer.Write(version);
            writer.Write(true);
            writer.Flush();
            return stream.ToArray();
        }
    }
}
