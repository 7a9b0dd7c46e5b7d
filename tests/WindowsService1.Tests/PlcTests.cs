using System.Threading.Tasks;
using Xunit;

namespace WindowsService1.Tests
{
    /// <summary>
    /// PLCWrapper and PLCDataReader, joined as Service1 joins them, against the PLC stand-in.
    /// </summary>
    [Collection("Broker")]
    public class PlcTests
    {
        /// <summary>
        /// Three words from D100 are six bytes of Data, and StorageName comes back unchanged on the
        /// result.
        /// </summary>
        private static readonly PLCDataReadRequest Request = new PLCDataReadRequest { StartAddress = "D100", Length = 3, StorageName = "PPM" };

        [Fact]
        public async Task ReadReturnsTheWordsOfTheMemoryFile()
        {
            using (var standIn = new StandIn(StandIn.FreePort(), "D100 Float 12.5", "D102 Short 14").Start())
            {
                var plc = new PLCWrapper("127.0.0.1", standIn.Port, 3, 100);
                Assert.True(await plc.ConnectAsync());

                // The expected bytes show each word big-endian, a Float taking two words with the
                // low word first, and a Short filling one word.
                PLCDataResult result = await plc._dataReader.ReadDataAsync(Request);

                Assert.True(result.IsSuccess);
                Assert.Equal("PPM", result.StorageName);
                // 12.5f is 0x41480000: low word 0x0000 first, then 0x4148; then 14.
                Assert.Equal(new byte[] { 0x00, 0x00, 0x41, 0x48, 0x00, 0x0E }, result.Data);
            }
        }

        [Fact]
        public async Task ReadFailsWithoutThrowingWhileThePlcIsDownAndSucceedsOnceItIsBack()
        {
            using (var standIn = new StandIn(StandIn.FreePort(), "D100 Short 7").Start())
            {
                var plc = new PLCWrapper("127.0.0.1", standIn.Port, 3, 100);
                Assert.True(await plc.ConnectAsync());
                standIn.Stop();

                PLCDataResult down = await plc._dataReader.ReadDataAsync(Request);
                Assert.False(down.IsSuccess);
                Assert.NotNull(down.ErrorMessage);

                standIn.Start();
                PLCDataResult back = await plc._dataReader.ReadDataAsync(Request);
                Assert.True(back.IsSuccess);
                // 7 fills D100 as 0x0007; D101 and D102 are absent from the memory file and read
                // as zero.
                Assert.Equal(new byte[] { 0x00, 0x07, 0x00, 0x00, 0x00, 0x00 }, back.Data);
            }
        }

        [Fact]
        public async Task ReconnectReturnsFalseAfterItsAttemptsWhenThePlcStaysDown()
        {
            // FreePort leaves nothing listening on the port, so every connection attempt fails.
            var plc = new PLCWrapper("127.0.0.1", StandIn.FreePort(), 2, 50);

            Assert.False(await plc.ReconnectAsync());
            Assert.False(plc.IsConnected());
        }
    }
}
