// The program's start: usage, ListSerialPorts and /verify.
using Xunit;

namespace goNETNotify.Tests
{
    /// <summary>
    /// There is no shared state; each test runs the program on its own.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void MissingOrWrongParametersShowUsage()
        {
            // With no arguments, the expected result is exit 98 with the full usage text.
            var objRun = clsRun.Program();
            Assert.Equal(98, objRun.intExitCode);
            Assert.Contains("Usage: goNETNotify SMS | EMAIL", objRun.strOutput);
            Assert.Contains("No parameters were passed ...", objRun.strOutput);
            Assert.Contains("[Security type: SSL | SSL-CERT | TLS | TLS-CERT | NOSSL]", objRun.strOutput);

            // Too few arguments for either job must also give 98, with a different message.
            objRun = clsRun.Program("EMAIL", "a", "b");
            Assert.Equal(98, objRun.intExitCode);
            Assert.Contains("Incorrect parameters supplied ...", objRun.strOutput);

            objRun = clsRun.Program("SMS", "/dev/ttyUSB0", "+15551234567");
            Assert.Equal(98, objRun.intExitCode);
            Assert.Contains("Incorrect parameters supplied ...", objRun.strOutput);
        }

        [Fact]
        public void ListSerialPorts()
        {
            var objRun = clsRun.Program("ListSerialPorts");
            Assert.Equal(0, objRun.intExitCode);
            // Either message passes, because the serial ports present depend on the machine.
            Assert.Matches("The following serial ports are currently available ...|No serial ports were found ...", objRun.strOutput);
        }

        [Fact]
        public void Verify()
        {
            // Only the exit code is checked.
            Assert.Equal(0, clsRun.Program("/verify").intExitCode);
        }
    } // StartTests
} // namespace
