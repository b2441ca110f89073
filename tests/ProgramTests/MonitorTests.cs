using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ProgramTests
{
    public class MonitorTests
    {
        [Fact]
        public void KeepsRunningInItsLoop()
        {
            Programs.KillAll("monitor");
            Process p = Programs.Start("monitor.exe");
            try
            {
                Thread.Sleep(3000);
                Assert.False(p.HasExited);
            }
            finally
            {
                Programs.KillAll("monitor");
            }
        }
    }
}
