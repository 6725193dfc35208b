namespace BJ.Chronos {
    using System;

    /// <summary>
    /// Zeitraum von Beginn bis Ende; inklusive zählt der Endtag ganz mit, sonst endet er vor Ende.
    /// </summary>
    public class Zeitraum {
        private readonly DateTime Beginn;
        private readonly DateTime Ende;
        private readonly bool Inklusive;

        public Zeitraum(DateTime beginn, DateTime ende, bool inklusive) {
            Beginn = beginn;
            Ende = ende;
            Inklusive = inklusive;
        }

        public bool Contains(DateTime datum) {
            return datum >= Beginn && (Inklusive ? datum.Date <= Ende.Date : datum < Ende);
        }

        /// <summary>Die Schnittmenge beider Zeiträume (leer, wenn sie sich nicht überschneiden).</summary>
        public Zeitraum Intersect(Zeitraum andere) {
            DateTime beginn = Beginn > andere.Beginn ? Beginn : andere.Beginn;
            // inklusive zählt der Endtag bis zu seinem letzten Tick
            DateTime ende = Inklusive ? Ende.Date.AddTicks(TimeSpan.TicksPerDay - 1) : Ende;
            DateTime andereEnde = andere.Inklusive ? andere.Ende.Date.AddTicks(TimeSpan.TicksPerDay - 1) : andere.Ende;
            if (ende < andereEnde || ende == andereEnde && !Inklusive)
                return new Zeitraum(beginn, Ende, Inklusive);
            return new Zeitraum(beginn, andere.Ende, andere.Inklusive);
        }

        public bool Empty {
            get { return Inklusive ? Beginn.Date > Ende.Date : Beginn >= Ende; }
        }
    }
}
