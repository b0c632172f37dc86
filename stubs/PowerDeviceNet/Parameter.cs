// Stand-in for PowerDeviceNet.Parameter and MeasuresNames (another product's device-driver
// library, not served): the description of a device parameter a driver installs.
using PowerCommon;

namespace PowerDeviceNet
{
    public static class MeasuresNames
    {
        /// <summary>Group of the measure a parameter is counted in.</summary>
        public enum mgType
        {
            None,
            Energy,
            Volume,
            Discharge,
            Power,
            Temperature,
            Time
        }
    }

    public class Parameter
    {
        /// <param name="precision">Decimal digits shown; -1 for none.</param>
        /// <param name="multK">Factor from the raw value to the measure.</param>
        public Parameter(string name, TParamType paramType, TValueType valueType, MeasuresNames.mgType measure, int precision, double multK, bool locked)
        {
            Name = name;
            ParamType = paramType;
            ValueType = valueType;
            Measure = measure;
            Precision = precision;
            MultK = multK;
            IsLocked = locked;
        }

        public string Name { get; private set; }
        public TParamType ParamType { get; private set; }
        public TValueType ValueType { get; private set; }
        public MeasuresNames.mgType Measure { get; private set; }
        public int Precision { get; private set; }
        public double MultK { get; private set; }
        public bool IsLocked { get; private set; }
    }
}
