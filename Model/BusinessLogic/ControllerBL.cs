using LANRERO.ControllerInitialization.Model.Classes;

namespace LANRERO.ControllerInitialization.Model.BusinessLogic
{
    /// <summary>
    /// The names of the files that are downloaded for a controller, all made from its name.
    /// </summary>
    public static class ControllerBL
    {
        public static string GetImageFileName(Controller controller)
        {
            return controller + "_Image";
        }

        public static string GetFirmwareFileName(Controller controller)
        {
            return controller + "_Firmware.bin";
        }

        public static string GetUpdatePrefix(Controller controller)
        {
            return controller + "_Runtime";
        }
    }
}
