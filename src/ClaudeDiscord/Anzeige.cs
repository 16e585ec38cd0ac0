using System;

namespace ClaudeDiscord
{
    // Was die Statusdatei für die Anzeige und Discord hergibt.
    public class Anzeige
    {
        public bool ClaudeOffen;
        public string Plan;
        public string Taetigkeit;
        /// <summary>
        /// Nullable, so a missing percentage stays separate from 0.
        /// </summary>
        public double? FuenfProzent;
        public double? WocheProzent;
        public string FuenfReset;
        public string WocheReset;
        public DateTime? FuenfResetZeit;
        public DateTime? WocheResetZeit;
        public VerbrauchStand Token;
        public string Details;
        public string State;
    }
}
