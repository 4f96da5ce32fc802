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
    /// names. The tests of this class run one at a time, since the variable is the process's.
    /// </summary>
    public class AudiogramSourceTests : IDisposable
    {
        internal readonly string Device = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        internal readonly AudiostarAudiogramSource Source;

        public AudiogramSourceTests()
        {
            Directory.CreateDirectory(Path.Combine(Device, "sessions"));
            File.WriteAllText(Path.Combine(Device, "firmware"), "1.1");
            File.WriteAllText(Path.Combine(Device, "serial"), "AS1234");
            File.WriteAllText(Path.Combine(Device, "sessions", "2026-01-01.xml"), "<Older/>");
            File.WriteAllText(Path.Combine(Device, "sessions", "2026-02-01.xml"), "<Newest/>");
            File.WriteAllText(Path.Combine(Device, "archived.xml"), "<Archived/>");
            File.WriteAllText(Path.Combine(Device, "connected"), "");
            Environment.SetEnvironmentVariable("AUDIOSTAR_DEVICE", Device);
            Source = new AudiostarAudiogramSource { UpdateDateTime = true };
        }

        public void Dispose()
        {
            Source.Stop();
            Directory.Delete(Device, true);
        }

        internal static void WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.ElapsedMilliseconds < 15000)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        internal void StartConnected()
        {
            Source.Start();
            WaitFor(() => Source.IsEnabled);
        }

        [Fact]
        public void APluggedDeviceIsEnabledWithItsSerialNumberAndFirmware()
        {
            StartConnected();

            Assert.Equal("AS1234", (string)Source.SerialNumber);
            Assert.Equal(new Version(1, 1), Source.AudioStarVersionInfo);
            Assert.Equal("Audiostar", (string)Source.InstrumentType);
        }

        [Fact]
        public void RefreshLoadsTheNewestSession()
        {
            StartConnected();

            Source.RefreshMostRecentSession();

            WaitFor(() => Source.MostRecentSession != null);
            Assert.Equal("Newest", Source.MostRecentSession.Name.LocalName);
        }

        [Fact]
        public void ASessionTransferLoadsTheArchivedSession()
        {
            StartConnected();

            File.WriteAllText(Path.Combine(Device, "session-transfer"), "");

            WaitFor(() => Source.MostRecentSession != null);
            Assert.Equal("Archived", Source.MostRecentSession.Name.LocalName);
        }

        [Fact]
        public void TheCurrentSessionIsReadAndClearedOnThePatient()
        {
            StartConnected();

            Assert.Equal("<Newest/>", Source.GetCurrentXmlSession());
            Source.ClearSession();
            Assert.Empty(Directory.GetFiles(Path.Combine(Device, "sessions")));
            Assert.Equal("", Source.GetCurrentXmlSession());
        }

        [Fact]
        public void UnpluggingDisablesAndClearsTheSession()
        {
            StartConnected();
            Source.RefreshMostRecentSession();
            WaitFor(() => Source.MostRecentSession != null);

            File.Delete(Path.Combine(Device, "connected"));

            WaitFor(() => !Source.IsEnabled && Source.MostRecentSession == null);
        }

        [Fact]
        public void DisconnectThenStartConnectsAgain()
        {
            StartConnected();
            IDeviceConnection connection = Source;

            connection.Disconnect();
            Assert.False(Source.IsEnabled);
            connection.Start();

            WaitFor(() => Source.IsEnabled);
        }

        [Fact]
        public void Firmware10ConnectsWithoutSessionTransfers()
        {
            File.WriteAllText(Path.Combine(Device, "firmware"), "1.0");
            StartConnected();

            File.WriteAllText(Path.Combine(Device, "session-transfer"), "");

            WaitFor(() => !File.Exists(Path.Combine(Device, "session-transfer")));
            Thread.Sleep(200);
            Assert.Null(Source.MostRecentSession);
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

            Assert.Null(XmlPatientList.ValidatePatientList(document));
            Assert.Equal("Ada", document.SelectSingleNode("/PatientList/Patient/FirstName").InnerText);
            Assert.Equal("1980-05-17", document.SelectSingleNode("/PatientList/Patient/Birthdate").InnerText);

            var invalid = new XmlDocument();
            invalid.LoadXml("<PatientList><Patient><EntityId>not a guid</EntityId></Patient></PatientList>");
            Assert.NotNull(XmlPatientList.ValidatePatientList(invalid));
            Assert.NotNull(XmlPatientList.ValidatePatientList(new XmlDocument()));
        }
    }
}
