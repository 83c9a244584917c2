using System.IO;
using System.Threading.Tasks;
using CoreLib;
using Xunit;

namespace Seldevel.Tests.Pp2
{
    public class Pp2ImportTests
    {
        [Fact]
        public async Task The_importer_refuses_a_damaged_stream()
        {
            var stream = new System.IO.MemoryStream();
            var writer = new BinaryWriter(stream);
            new OutlineTable { FileId = OutlineTable.ail, HeaderString = MenuItemInfo.JoinDisk(44099), FileVersion = OutlineTable.logMap, IsCompressed = true }.RemoveAspect(writer);
            writer.Write(new byte[] { 0x78, 0x9C, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            writer.Flush();

            var importer = new PP2FileImporter(null);
            await Assert.ThrowsAsync<InvalidDataException>(() => importer.LoadPP2File(stream.ToArray(), -1, false, null, null, delegate { return null; }));
        }
    }
}
