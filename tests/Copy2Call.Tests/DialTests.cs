/*
 * Dialling: every way a number reaches DialNumber ends as one Originate at the exchange for the
 * user's extension and the number.
 */
using Xunit;

namespace Copy2Call.Tests
{
    [Collection("Copy2Call runtime folder")]
    public class DialTests
    {
        [Fact]
        public void DialRequestOverThePipeReachesTheExchangeAsOneOriginate()
        {
            RunningApp.Start();

            Assert.True(RunningApp.SendPipeMessage("copy2call:555 0101"));

            string line = RunningApp.WaitForOriginate("5550101");
            Assert.Contains("Channel=SIP/" + RunningApp.Extension + ",", line);
        }
    }
}
