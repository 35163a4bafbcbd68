namespace LANRERO.ControllerInitialization.Model.Classes
{
    public class SDCard
    {
        public char DriveLetter { get; set; }
        public string DeviceID { get; set; }
    }
}
