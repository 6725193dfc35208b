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
            if (LetzterTick < andere.LetzterTick || LetzterTick == andere.LetzterTick && !Inklusive)
                return new Zeitraum(beginn, Ende, Inklusive);
            return new Zeitraum(beginn, andere.Ende, andere.Inklusive);
        }

        // inklusive zählt der Endtag bis zu seinem letzten Tick
        private DateTime LetzterTick => Inklusive ? Ende.Date.AddTicks(TimeSpan.TicksPerDay - 1) : Ende;

        public bool Empty {
            get { return Inklusive ? Beginn.Date > Ende.Date : Beginn >= Ende; }
        }
    }
}
