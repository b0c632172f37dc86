/*
 * Holds a journal's date, period settings, record layout, address and name, and builds its
 * parameter array from a flag string, with each parameter keeping a reference to this journal.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Dravonex;
using Dravonex.Devices;

namespace Dravonex.Devices.SmartOn
{
  [Serializable]
  public class Journal
  {
    private DateTime _date;
    private Periods _basePeriod;
    private Periods _accuracyOf;
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    private Parameter[] _parameters = new Parameter[0];

    public DateTime Date { get { return _date; } set { _date = value; } }
    public Periods BasePeriod { get { return _basePeriod; } set { _basePeriod = value; } }
    public Periods AccuracyOf { get { return _accuracyOf; } set { _accuracyOf = value; } }
    public byte CountInBasePeriod { get; set; }
    public ushort RecCount { get; set; }
    public byte RecLength { get; set; }
    public uint Address { get; set; }
    public string Name { get; set; }

    public Journal()
    {
      
    }

    /// <summary>
    /// Position i in bString selects TypeParameter i, and any character other than '0' enables it,
    /// so "0101" yields parameters 1 and 3; the new array replaces the previous one.
    /// </summary>
    public void AddParameters(string bString)
    {
      List<Parameter> plist = new List<Parameter>();
      for (int i = 0; i < bString.Length; i++)
        if (bString[i] != '0')
        {
          Parameter p = new Parameter(this, (TypeParameter)i);
          plist.Add(p);
        }
      _parameters = plist.ToArray();
    }  
  }
}
