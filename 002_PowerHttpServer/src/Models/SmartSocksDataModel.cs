/*
 * JSON data contracts for one device reading: a device id, a date string, and named values built
 * from stored measurement records.
 */
#region Using Directives

using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using PowerExt;
using PowerHttpServer.Models;

#endregion

namespace PowerHttpServer.Models
{
    [DataContract]
    public class SmartSocksDataModel
    {
        [DataMember]
        public int id_realdevice { get; private set; }
        [DataMember]
        public string Date { get; private set; }
        [DataMember]
        public Value[] values { get; private set; }
    }
    [DataContract]
    public class Value
    {
        [DataMember]
        public string parameter_name { get; private set; }
        [DataMember]
        public double value { get; private set; }
        /// <summary>
        /// Takes the name from the record's adapter parameters and rounds the measurement to three
        /// decimals, so 1.23456 becomes 1.235.
        /// </summary>
        public Value(data dt)
        {
            parameter_name = dt.KeyIDs.adapter_parameters.PARAMETER_NAME;
            value = Math.Round(dt.MEASURE_VALUE, 3);
        }
    }
}
