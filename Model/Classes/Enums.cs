namespace LANRERO.ControllerInitialization.Model.Classes
{
    public enum Controller
    {
        LVCPlus,
        Delta,
        Mini,
        Sigma,
        Phoenix,
        Omega,
        NG03,
        NG02
    }

    public enum LANREROAction
    {
        Install,
        Update,
        Restart
    }

    public enum StartUpOption
    {
        Standard,
        Installation,
        Planung
    }
}
