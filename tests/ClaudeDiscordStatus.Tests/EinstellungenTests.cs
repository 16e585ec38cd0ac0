/*
 * Tests Programm.EinstellungenLesen and EinstellungenSchreiben on einstellungen.json in the
 * install folder. xUnit creates a new instance for each test, so the Datei field points every test
 * at a fresh throwaway folder from Hilfe.App, where the file starts out missing.
 */
using System.IO;
using ClaudeDiscord;
using Xunit;

namespace ClaudeDiscordStatus.Tests
{
    public class EinstellungenTests
    {
        readonly string Datei = Path.Combine(Hilfe.App().InstallOrdner, "einstellungen.json");

        static void Standard(Einstellungen e)
        {
            Assert.True(e.Abo && e.Taetigkeit && e.Verbrauch && e.Reset);
            Assert.False(e.Uhrzeit || e.Countdown);
            Assert.Null(e.Zeile1);
        }

        [Fact]
        public void FehlendeOderKaputteDateiGibtDieVorgaben()
        {
            Standard(Programm.EinstellungenLesen());
            // Truncated JSON must fall back to all defaults rather than throw.
            File.WriteAllText(Datei, "{\"abo\": fal");
            Standard(Programm.EinstellungenLesen());
        }

        [Fact]
        public void FehlenderSchluesselBehaeltSeineVorgabe()
        {
            // Only abo and uhrzeit are present in the file; every key that is missing keeps its
            // default.
            File.WriteAllText(Datei, "{\"abo\":false,\"uhrzeit\":true}");
            Einstellungen e = Programm.EinstellungenLesen();

            Assert.False(e.Abo);
            Assert.True(e.Uhrzeit);
            Assert.True(e.Taetigkeit && e.Verbrauch && e.Reset);
        }

        [Fact]
        public void GeschriebenesKommtZurueck()
        {
            // Only the listed properties are changed, so Abo keeps its default true through the
            // write and the read.
            Programm.EinstellungenSchreiben(new Einstellungen { Reset = false, Countdown = true, Zeile1 = "{act}", Zeile2 = "{tpm}" });
            Einstellungen e = Programm.EinstellungenLesen();

            Assert.False(e.Reset);
            Assert.True(e.Countdown && e.Abo);
            Assert.Equal("{act}", e.Zeile1);
            Assert.Equal("{tpm}", e.Zeile2);
        }
    }
}
