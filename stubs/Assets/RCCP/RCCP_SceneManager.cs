// Stand-in for the car controller asset's scene manager: which car the local player drives.
public class RCCP_SceneManager : RCCP_Singleton<RCCP_SceneManager>
{
    public RCCP_CarController activePlayerVehicle;

    public void RegisterPlayer(RCCP_CarController playerVehicle)
    {
        activePlayerVehicle = playerVehicle;
        _ = RCCP_InputManager.Instance;
    }

    public void DeRegisterPlayer()
    {
        activePlayerVehicle = null;
    }
}
