/*
 * WebClient subclass that sets a configurable timeout, in milliseconds, on each WebRequest it
 * creates; the default is 60000 ms.
 */
using System.Net;

namespace crs.Helpers {
    public class WebClientEx : WebClient {
        public WebClientEx() : this(60000) { }

        public WebClientEx(int timeout) {
            Timeout = timeout;
        }

        public WebClientEx(System.TimeSpan timeout) {
            // Convert.ToInt32 rounds fractional milliseconds and throws OverflowException above
            // int.MaxValue ms.
            Timeout = System.Convert.ToInt32(timeout.TotalMilliseconds);
        }

        public int Timeout { get; set; }

        public System.TimeSpan TimeoutSpan {
            get => System.TimeSpan.FromMilliseconds(Timeout);
            set => Timeout = System.Convert.ToInt32(value.TotalMilliseconds);
        }

        /// <summary>
        /// Timeout is read each time a request is created, so a change affects later requests only.
        /// </summary>
        protected override WebRequest GetWebRequest(System.Uri address) {
            WebRequest w = base.GetWebRequest(address);
            if (w != null) {
                w.Timeout = Timeout;
            }

            return w;
        }
    }
}
