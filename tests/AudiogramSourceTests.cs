/*
 * Tests of AudiostarAudiogramSource against a device represented by a temporary folder.
 * StandInDevice fills the folder, points AUDIOSTAR_DEVICE at it and creates the source. Each test
 * then drives the device by writing or deleting files and waits on the source's state with
 * WaitFor. Dispose stops the source and deletes the folder. The last test checks patient-list
 * serialization and schema validation instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using ValbeLia.AlviNo.Domain.Audiometers.Audiostar;
using ValbeLia.IxtadorCore.Domain.Model;
using ValbeLia.IxtadorCore.Domain.ModelEntities;
using ValbeLia.IxtadorCore.Domain.ModelProperties;
using ValbeLia.IxtadorCore.Xml;
using Xunit;

namespace ValbeLia.Tests
{
    /// <summary>
    /// The audiogram source on the stand-in device: a temporary folder that AUDIOSTAR_DEVICE
    /// names. Tests that use it share one collection, since the variable is the process's.
    /// </summary>
    [CollectionDefinition("Stand-in device")]
    public class StandInDeviceCollection
    {
    }

    public class StandInDevice : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder, so each test gets its own device folder.
        /// </summary>
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
        public readonly AudiostarAudiogramSource Source;

        public StandInDevice()
        {
            Directory.CreateDirectory(Path("sessions"));
            File.WriteAllText(Path("firmware"), "1.1");
            File.WriteAllText(Path("serial"), "AS1234");
            File.WriteAllText(Path("sessions/2026-01-01.xml"), "<Older/>");
            // This file name sorts after the other session's, so it is the newest session, which
            // RefreshMostRecentSession and GetCurrentXmlSession are expected to return.
            File.WriteAllText(Path("sessions/2026-02-01.xml"), "<Newest/>");
            File.WriteAllText(Path("archived.xml"), "<Archived/>");
            File.WriteAllText(Path("connected"), "");
            Environment.SetEnvironmentVariable("AUDIOSTAR_DEVICE", Folder);
            // Creating the source already watches for the device: the stop-during-connect test
            // relies on the plugged device being noticed without a call to Start.
            Source = new AudiostarAudiogramSource { UpdateDateTime = true };
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(Folder, name);
        }

        public void Dispose()
        {
            Source.Stop();
            Directory.Delete(Folder, true);
        }

        public static void WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            // Checks every 50 ms for up to 15 seconds. The final Assert checks the condition
            // again, so a timeout fails the test instead of passing silently.
            while (!condition() && stopwatch.ElapsedMilliseconds < 15000)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        public void StartConnected()
        {
            Source.Start();
            // For a plugged device, enabling waits on a connect that the stop test's comment puts
            // at two seconds.
            WaitFor(() => Source.IsEnabled);
        }
    }

    [Collection("Stand-in device")]
    public class AudiogramSourceTests : IDisposable
    {
        private readonly StandInDevice device = new StandInDevice();

        public void Dispose()
        {
            device.Dispose();
        }

        [Fact]
        public void APluggedDeviceIsEnabledWithItsSerialNumberAndFirmware()
        {
            device.StartConnected();

            Assert.Equal("AS1234", (string)device.Source.SerialNumber);
            Assert.Equal(new Version(1, 1), device.Source.AudioStarVersionInfo);
            Assert.Equal("Audiostar", (string)device.Source.InstrumentType);
        }

        [Fact]
        public void RefreshLoadsTheNewestSession()
        {
            device.StartConnected();

            device.Source.RefreshMostRecentSession();

            StandInDevice.WaitFor(() => device.Source.MostRecentSession != null);
            Assert.Equal("Newest", device.Source.MostRecentSession.Name.LocalName);
        }

        [Theory]
        [InlineData("1.1")]
        [InlineData("2.0")]
        public void ASessionTransferLoadsTheArchivedSession(string firmware)
        {
            // The firmware file is written before Start so that the connect reads the new version.
            // Both versions are expected to take archived-session transfers, unlike 1.0 in a later
            // test.
            File.WriteAllText(device.Path("firmware"), firmware);
            device.StartConnected();

            // The device raises SessionTransfer when this file appears and then deletes it; the
            // source is expected to load archived.xml in response.
            File.WriteAllText(device.Path("session-transfer"), "");

            StandInDevice.WaitFor(() => device.Source.MostRecentSession != null);
            Assert.Equal("Archived", device.Source.MostRecentSession.Name.LocalName);
        }

        [Fact]
        public void AnEmptyArchiveIsPassedOverAndLaterTransfersStillLoad()
        {
            // An empty archive must not block later transfers. The first transfer counts as seen
            // once its trigger file is consumed; after that, a valid archive and a second transfer
            // must still produce a session.
            File.WriteAllText(device.Path("archived.xml"), "");
            device.StartConnected();

            File.WriteAllText(device.Path("session-transfer"), "");
            StandInDevice.WaitFor(() => !File.Exists(device.Path("session-transfer")));
            File.WriteAllText(device.Path("archived.xml"), "<Archived/>");
            File.WriteAllText(device.Path("session-transfer"), "");

            StandInDevice.WaitFor(() => device.Source.MostRecentSession != null);
        }

        [Fact]
        public void TheCurrentSessionIsReadAndClearedOnThePatient()
        {
            device.StartConnected();

            Assert.Equal("<Newest/>", device.Source.GetCurrentXmlSession());
            device.Source.ClearSession();
            // ClearSession deletes every session file, after which the current session is the
            // empty string.
            Assert.Empty(Directory.GetFiles(device.Path("sessions")));
            Assert.Equal("", device.Source.GetCurrentXmlSession());
        }

        [Fact]
        public void UnpluggingDisablesAndClearsTheSession()
        {
            device.StartConnected();
            device.Source.RefreshMostRecentSession();
            StandInDevice.WaitFor(() => device.Source.MostRecentSession != null);

            // The next poll reads the missing connected file as an unplug.
            File.Delete(device.Path("connected"));

            StandInDevice.WaitFor(() => !device.Source.IsEnabled && device.Source.MostRecentSession == null);
        }

        [Fact]
        public void DisconnectThenStartConnectsAgain()
        {
            device.StartConnected();
            IDeviceConnection connection = device.Source;

            // Disconnect is expected to take effect at once, while the reconnect after Start has
            // to be waited for.
            connection.Disconnect();
            Assert.False(device.Source.IsEnabled);
            connection.Start();

            StandInDevice.WaitFor(() => device.Source.IsEnabled);
        }

        [Fact]
        public void StopDuringAConnectLeavesTheDeviceDisconnected()
        {
            // The plugged device's arrival starts a connect, which takes two seconds.
            Thread.Sleep(500);

            // Stop arrives partway through the connect; waiting past the connect's end checks that
            // finishing it does not enable the source.
            device.Source.Stop();

            Thread.Sleep(2500);
            Assert.False(device.Source.IsEnabled);
        }

        [Fact]
        public void Firmware10ConnectsWithoutSessionTransfers()
        {
            File.WriteAllText(device.Path("firmware"), "1.0");
            device.StartConnected();

            File.WriteAllText(device.Path("session-transfer"), "");

            // The trigger file's removal shows the transfer was seen; the extra 200 ms gives the
            // source time to react before the test asserts that nothing was loaded.
            StandInDevice.WaitFor(() => !File.Exists(device.Path("session-transfer")));
            Thread.Sleep(200);
            Assert.Null(device.Source.MostRecentSession);
        }

        [Fact]
        public void PatientListValidation()
        {
            var list = new XmlPatientList();
            list.AddPatient(new PatientDemographics
            {
                EntityId = Guid.NewGuid(), Identifier = new ShortText("17"), FirstName = new ShortText("Ada"),
                LastName = new ShortText("Byron"), MiddleName = new ShortText(""), Gender = Gender.Female,
                Birthdate = new DateTime(1980, 5, 17),
            });
            var document = list.Serialize();

            // The serialized list, including its empty MiddleName element, is expected to pass the
            // schema.
            Assert.Null(XmlPatientList.ValidatePatientList(document));
            Assert.Equal("Ada", document.SelectSingleNode("/PatientList/Patient/FirstName").InnerText);
            // The birthdate is written as a date only, in year-month-day form.
            Assert.Equal("1980-05-17", document.SelectSingleNode("/PatientList/Patient/Birthdate").InnerText);

            var invalid = new XmlDocument();
            invalid.LoadXml("<PatientList><Patient><EntityId>not a guid</EntityId></Patient></PatientList>");
            Assert.NotNull(XmlPatientList.ValidatePatientList(invalid));
            // A document without a root fails when its text is parsed again, before schema
            // validation, and still yields an exception.
            Assert.NotNull(XmlPatientList.ValidatePatientList(new XmlDocument()));
        }
    }
}
