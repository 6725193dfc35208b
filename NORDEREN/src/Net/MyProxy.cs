using System;
using System.Net;

namespace NORDEREN.Net {
    [Serializable]
    public class MyProxy : WebProxy {
        int FailCounter = 0;

        public int MaxFail { get; set; }
        public DateTime LastUsed { get; set; }

        public MyProxy(String Host, int Port) : base(Host, Port) {
            LastUsed = DateTime.MinValue;
        }
        /// <summary>
        /// Versagt eine Proxy. Falls sie mehr als zweimal versagt gibt sie True zurück ansonsten false.
        /// </summary>
        /// <returns>true, wenn die Proxy zu oft versagt hat</returns>
        public Boolean Fail() {
            FailCounter++;
            // The third failure returns true; counts 1 and 2 return false.
            return FailCounter > 2;
        }
        /// <summary>
        /// Erfolgreicher Aufruf. Verringert den Failcounter.
        /// </summary>
        public void Succeed() {
            // Each success offsets one failure; successes build up no credit below zero.
            if (FailCounter > 0) FailCounter--;
        }
        public override String ToString() {
            return String.Format("{0}:{1}", Address.Host, Address.Port);
        }
    }
}
