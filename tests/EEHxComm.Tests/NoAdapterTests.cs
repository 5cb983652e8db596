using Xunit;

namespace EEHxComm.Tests
{
    public class NoAdapterTests
    {
        [Fact]
        public void OpenWithoutAdapterStaysClosed()
        {
            using (var comm = new EEHxComm())
            {
                comm.Open();

                Assert.False(comm.IsOpen);
                Assert.Null(comm.Scan());
            }
        }
    }
}
