/*
 * Builds a serializable description of a device model: its id, name and type name, plus producer,
 * lamp count and lamp power read from the model's user-defined fields, which are looked up by
 * field name.
 */
using System.Linq;
using System.Runtime.Serialization;
using PowerExt;

namespace PowerHttpServer.Models
{
    [DataContract]
    public class SetupModel
    {
        [DataMember]
        public uint id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string producer { get; set; }
        [DataMember]
        public uint lamp_count { get; set; }
        [DataMember]
        public uint lamp_power { get; set; }
        [DataMember]
        public string type { get; set; }

        /// <summary> Модель и ее пользовательские поля (производитель, количество и мощность ламп) </summary>
        public SetupModel(modifications model)
        {
            id = (uint)model.id;
            name = model.name;
            type = model.device_type == null ? "" : model.device_type.Name;
            // A field that is absent, or has no value, yields an empty producer text or a zero
            // lamp count or power.
            producer = Field(model, "Производитель")?.value_text ?? "";
            lamp_count = (uint)(Field(model, "Количество ламп")?.value_int ?? 0);
            lamp_power = (uint)(Field(model, "Мощность лампы")?.value_int ?? 0);
        }

        private static modification_user_field_values Field(modifications model, string name)
        {
            // Returns the first value whose definition has the given field name. Values without a
            // definition are skipped, and null is returned when nothing matches.
            return model.modification_user_field_valuess.FirstOrDefault(v => v.definition != null && v.definition.field_name == name);
        }
    }
}
