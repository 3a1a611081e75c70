using System;
using System.Windows.Threading;

namespace TaltaTo.WinForms
{
    public static class Common
    {
        /// <summary>
        /// The back-end's base URL, ending with "/": TALTATO_SERVER_URL where it is set, else the
        /// stand-in server's default.
        /// </summary>
        public static string server_url = Environment.GetEnvironmentVariable("TALTATO_SERVER_URL") ?? "http://127.0.0.1:5080/";

        public static string user_agreement_url
        {
            get { return server_url + "agreement/user"; }
        }

        public static string privacy_agreement_url
        {
            get { return server_url + "agreement/privacy"; }
        }

        public static class DispatcherHelper
        {
            /// <summary>
            /// Runs the dispatcher's pending work, layout and rendering included, before returning.
            /// </summary>
            public static void DoEvents()
            {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                Dispatcher.PushFrame(frame);
            }
        }
    }
}
