/*
 * Declares a definition-ID enum and a byte-packed struct holding one inline string.
 */
using System.Runtime.InteropServices;

namespace BRIVENO.SimAtlas.Infrastructure.simconnect
{

    public enum DEFINE_ID
    {
        Dummy = 0,
        Struct1 = 1
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DummyStruct
    {
        /// <summary>
        /// Marshals as a fixed 256-character inline buffer, so longer strings are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string sValue;
    }
}
