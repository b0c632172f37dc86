// Stand-in for PowerCommon (another product's library, not served): the parameter and value kinds
// of a device parameter, with the members this program uses.
namespace PowerCommon
{
    public enum TParamType
    {
        ptNone,
        ptCurrent,
        ptIntegral
    }

    public enum TValueType
    {
        vtInteger,
        vtFloat,
        vtDate,
        vtBitMask
    }
}
