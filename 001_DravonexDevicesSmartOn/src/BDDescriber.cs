/*
 * Groups ten public, mutable fields into a value type that its one positional constructor fills.
 */
using System;

namespace Dravonex.Devices.SmartOn
{
  public struct BDDescriber
  {
    public string Name;
    public int Len;
    public double K;
    public string EI;
    public bool VarIsp;
    public bool Znak;
    public int ParamType;
    public int ValueType;
    public int MeasuresType;
    public int MeasuresDef;

    /// <summary>
    /// Each argument is copied into the field with the same name minus the underscore, while a
    /// default instance has null strings, zeros and false.
    /// </summary>
    public BDDescriber(string _Name, int _Len,double _K,string _EI,
      bool _VarIsp,bool _Znak,int _ParamType,int _ValueType,
      int _MeasuresType,int _MeasuresDef)
    {
      Name = _Name;
      Len = _Len;
      K = _K;
      EI = _EI;
      VarIsp = _VarIsp;
      Znak = _Znak;
      ParamType = _ParamType;
      ValueType = _ValueType;
      MeasuresType = _MeasuresType;
      MeasuresDef = _MeasuresDef;
    }
  }
}
