/*
 * Builds the Forms application, registers IsDeveloperMode as the IIsDeveloperMode service, and
 * hands the App to Touchscreen.Run with the console as input and output. Only the first
 * "ServiceStarted" message starts a background location tracker, because locationServiceStarted
 * turns later ones away.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using com.ralsarix.ralsarix.Messages;
using Phone;
using Xamarin.Forms;

namespace com.ralsarix.ralsarix
{
    public class MainActivity
    {
        bool locationServiceStarted;

        public static void Main(string[] args)
        {
            Touchscreen.Run(new MainActivity().OnCreate(), Console.In, Console.Out);
        }

        public Application OnCreate()
        {
            Forms.Init();
            DependencyService.Register<IIsDeveloperMode, IsDeveloperMode>();
            MessagingCenter.Subscribe<StartServiceMessage>(this, "ServiceStarted", message =>
            {
                if (locationServiceStarted)
                    return;
                locationServiceStarted = true;
                Task.Run(() => new Tracking.Location().Run(CancellationToken.None));
            });
            return new App();
        }
    }
}
