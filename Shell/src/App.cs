using System;
using System.Windows;

namespace Shell
{
    /// <summary>
    /// The program's start: one instance runs; a later start hands its command line to it and ends.
    /// </summary>
    public sealed class App : Application
    {
        private static readonly Guid InstanceId = new Guid("0958f9d9-9f43-42d8-afbe-ad5492adc6c8");

        [STAThread]
        public static void Main()
        {
            bool isFirstInstance;
            try
            {
                isFirstInstance = SingleInstance.TryClaimSingleInstance(InstanceId);
            }
            catch (Exception)
            {
                // No pipe can be opened or reached at the address given, so no other instance
                // can be told apart: this one runs.
                isFirstInstance = true;
            }
            if (!isFirstInstance)
                return;

            App app = new App();
            MainWindow2 window = new MainWindow2();
            SingleInstance.AddStartupHandler((sender, e) =>
            {
                window.Show();
                window.Activate();
            });
            app.Run(window);
        }
    }
}
