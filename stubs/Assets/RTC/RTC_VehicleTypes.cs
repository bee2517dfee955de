// Stand-in for the traffic asset's vehicle kinds.
public class RTC_VehicleTypes
{
    public enum VehicleType { Civilian, Police }
}
