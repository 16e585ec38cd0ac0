/*
 * Plain settings object: six flags choose what the display shows, the first four on by default,
 * plus two line strings.
 */
using System.Windows.Forms;

namespace ClaudeDiscord
{
    // Auswahl, was in der Discord-Anzeige erscheint.
    public class Einstellungen
    {
        public bool Abo = true;
        public bool Taetigkeit = true;
        public bool Verbrauch = true;
        public bool Reset = true;
        public bool Uhrzeit;
        public bool Countdown;
        public string Zeile1;
        public string Zeile2;
    }
}
