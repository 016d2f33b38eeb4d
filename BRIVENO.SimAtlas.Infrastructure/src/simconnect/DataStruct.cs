/*
 * Defines the managed struct that SimConnect fills for each telemetry sample, one double per
 * requested simulator variable.
 */
namespace BRIVENO.SimAtlas.Infrastructure.simconnect;

internal class DataStruct
{
    internal struct BaseDataStruct
    {
        public double latitude;
        public double longitude;
        public double altitude_ft;
        public double height_ft;
        public double cameraState;
        public double slewActive;
    }
}
