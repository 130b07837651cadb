using System;
using System.Threading;
using FirmwareUpdater.FirmwareService;

namespace FirmwareUpdater.Tests
{
    /// <summary>
    /// Runs a service's firmware update and waits for its end
    /// </summary>
    internal static class FirmwareUpdateRun
    {
        /// <summary>
        /// Listens to the service's OnFirmwareUpdateProgress and OnFirmwareUpdateDone, calls start and waits for
        /// Done or a failed progress; returns the failure message, or null.
        /// </summary>
        public static string Run(object service, Action start)
        {
            string failure = "no answer";
            var ended = new ManualResetEventSlim();
            FirmwareUpdateProgressEventHandler progress = (s, e) => { if (e.Failed) { failure = e.Message; ended.Set(); } };
            FirmwareUpdateDoneEventHandler done = (s, e) => { if (failure == "no answer") failure = null; ended.Set(); };
            var progressEvent = service.GetType().GetEvent("OnFirmwareUpdateProgress");
            var doneEvent = service.GetType().GetEvent("OnFirmwareUpdateDone");
            progressEvent.AddEventHandler(service, progress);
            doneEvent.AddEventHandler(service, done);
            try
            {
                start();
                ended.Wait(30000);
                return failure;
            }
            finally
            {
                progressEvent.RemoveEventHandler(service, progress);
                doneEvent.RemoveEventHandler(service, done);
            }
        }
    }
}
