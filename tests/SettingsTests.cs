/*
 * Checks that Configuration gives defaults for a missing file and that Save writes to the path it
 * was loaded from. Also checks that FacadeConnector leaves no port or stream behind when the
 * serial device cannot be opened.
 */
using System.IO;
using ValbeLia.GalvoTor;
using Xunit;

namespace ValbeLia.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void AMissingFileGivesTheDefaultsAndSaveIsReadBack()
        {
            // A random name in the temp folder, so no file exists there yet.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            var configuration = Configuration.Load(path);
            Assert.True(configuration.AutoUpdateDateTime);
            Assert.False(configuration.EnableIxtador61DataPort);

            configuration.AutoUpdateDateTime = false;
            configuration.EnableIxtador61DataPort = true;
            configuration.Save();
            var loaded = Configuration.Load(path);
            File.Delete(path);

            Assert.False(loaded.AutoUpdateDateTime);
            Assert.True(loaded.EnableIxtador61DataPort);
        }

        [Fact]
        public void APortThatCannotBeOpenedIsNotCreated()
        {
            var saved = new FacadeConnector();
            var connector = new FacadeConnector();
            // The path does not exist, so opening the port fails.
            connector.SetManualSerialPortSettings(true, "/nonexistent/ttyS99");

            connector.Start();

            Assert.Null(connector.COMPortCreated);
            Assert.Null(connector.FacadeStream);
            // Puts back the manual port settings read before the change, so the failing path is
            // not left set.
            saved.SetManualSerialPortSettings(saved.ManualSetSerialPort, saved.SavedPort);
        }
    }
}
