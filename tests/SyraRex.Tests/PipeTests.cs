using System.Reflection;
using Xunit;

namespace SyraRex.Tests
{
    [Collection("service")]
    public class PipeTests
    {
        [Fact]
        public void PingAnswersOk()
        {
            Assert.Equal("{\"ok\":true}", Service.Send("{\"cmd\":\"ping\"}").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void DeviceIdStaysTheSameAfterTheCacheIsDropped()
        {
            string first = (string)Service.Data(new { cmd = "get-device-id" })["deviceId"];
            Assert.False(string.IsNullOrEmpty(first));
            Assert.Equal(first, (string)Service.Data(new { cmd = "get-device-id" })["deviceId"]);
            typeof(DeviceIdentity).GetField("_id", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal(first, (string)Service.Data(new { cmd = "get-device-id" })["deviceId"]);
        }

        [Theory]
        [InlineData("not json", "bad json")]
        [InlineData("{\"cmd\":\"frobnicate\"}", "unknown cmd: frobnicate")]
        public void BadRequestsAreAnsweredWithAnError(string line, string err)
        {
            var resp = Service.Send(line);
            Assert.False((bool)resp["ok"]);
            Assert.Equal(err, (string)resp["err"]);
        }
    }
}
