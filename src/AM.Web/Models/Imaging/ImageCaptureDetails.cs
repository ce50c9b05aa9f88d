/*
 * Image capture options: a seal command with its arguments, and nullable flags for waiting,
 * shutdown, snapshot and the finalization action.
 */
using AM.Web.Utilities;
using AutomationMachine.Data.BusinessObjects;

namespace AM.Web.Models.Imaging
{
    public class ImageCaptureDetails
    {
        public string SealCommand { get; set; }
        public string SealCommandArguments { get; set; }
        public bool? WaitForSealCmd { get; set; }
        public bool? ShouldShutdown { get; set; }
        public bool? ShouldCreateSnapshot { get; set; }
        public ImageFinalizationActionType? ImageFinalizationAction { get; set; }
    }
}
