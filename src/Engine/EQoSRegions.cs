/*
 * Lists the regions a QoS result can name; UNKNOWN sits at -1 so the named regions number upward
 * from zero.
 */
namespace Engine
{
    public enum EQoSRegions
    {
        UNKNOWN = -1,
        WestUS = 0,
        CentralUS,
        WestEurope,
        SouthCentralUS,
        NorthEurope,
        NorthCentralUS,
        EastUS,
        BrazilSouth,
        AustraliaEast,
        JapanWest,
        AustraliaSoutheast,
        EastAsia,
        JapanEast,
        SoutheastAsia,
        SouthAfricaNorth,
        UaeNorth
    }
}
