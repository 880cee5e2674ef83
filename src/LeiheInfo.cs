/*
 * Extends the job record with loan fields and turns the due timestamp into German display text for
 * the remaining time. Restzeit builds on FaelligLokal, FristText and Zeit.Wann, and checks the
 * Faellig flag before it looks at any date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Newtonsoft.Json;

namespace CMS21_Multiplayer
{
    /// <summary>
    /// Inherits every key of AuftragInfo, so one JSON object fills both the job fields and the loan
    /// fields.
    /// </summary>
    internal class LeiheInfo : AuftragInfo
    {
        [JsonProperty("verleiher")]
        public string Verleiher;

        [JsonProperty("empfaenger")]
        public string Empfaenger;

        [JsonProperty("leih_tage")]
        public int LeihTage;

        [JsonProperty("faellig_am")]
        public string FaelligAm;

        [JsonProperty("faellig")]
        public bool Faellig;

        [JsonProperty("fehlteile")]
        public List<string> Fehlteile;

        public DateTime? FaelligLokal
        {
            // Reads FaelligAm with the invariant culture and treats a value that has no offset as
            // UTC before it converts to local time; a null or unparsable string gives null.
            get => !DateTime.TryParse(FaelligAm, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? (DateTime?)null : t.ToLocalTime();
        }

        public string FristText
        {
            // A value of 1 gives "1 Tag", 3 gives "3 Tage", and 0 or any negative value gives the
            // open-ended text.
            get => LeihTage > 0 ? LeihTage == 1 ? "1 Tag" : string.Format("{0} Tage", LeihTage) : "bis zurueckgegeben";
        }

        public string Restzeit
        {
            get
            {
                // The due flag takes precedence over any date, so a loan marked due reports that
                // state even when it has a future timestamp.
                if (Faellig)
                    return "faellig - geht zurueck";
                var faelligLokal = FaelligLokal;
                if (faelligLokal == null)
                    return LeihTage > 0 ? FristText : "bis zurueckgegeben";
                // Compares local calendar dates, not exact times, so a due time tomorrow at 00:30
                // counts as 1 day even when it is only an hour away.
                var tage = (int)Math.Floor((faelligLokal.Value.Date - DateTime.Now.Date).TotalDays);
                var wann = Zeit.Wann(faelligLokal.Value);
                if (tage > 0)
                    return tage != 1 ? string.Format("noch {0} Tage, bis {1}", tage, wann) : "morgen zurueck (" + wann + ")";
                // Any difference of zero or less ends here and shows only the local time of day.
                return string.Format("heute {0:HH:mm} zurueck", faelligLokal.Value);
            }
        }
    }

    internal static class Zeit
    {
        /// <summary>
        /// The order starts with Sunday so that the (int)DayOfWeek value, where Sunday is 0,
        /// indexes straight into it.
        /// </summary>
        private static readonly string[] Wochentage = new string[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" };
        public static string Wann(DateTime t) => string.Format("{0} {1:dd.MM. HH:mm}", Wochentage[(int)t.DayOfWeek], t);
    }
}
