using System;
using PowerExt;

namespace PowerHttpServer.Controllers.addins_params
{
    /// <summary>
    /// Тип и значение пользовательских полей сущностей (new_entities_fields.field_type).
    /// </summary>
    public static class Utility
    {
        /// <summary> Тип по имени типа поля (имя .NET или тип дополнительного параметра); неизвестный - строка </summary>
        public static Type GetType(string field_type)
        {
            if (string.IsNullOrEmpty(field_type))
                return typeof(string);
            if (Enum.IsDefined(typeof(PowerExt.References.AddinParamsTypes), field_type))
                return dbPowerExtDataContext.GetType(field_type);
            return Type.GetType(field_type, false, true) ?? Type.GetType("System." + field_type, false, true) ?? typeof(string);
        }

        /// <summary> Значение из колонки, соответствующей типу </summary>
        public static object GetValue(new_entities_values value, Type type)
        {
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type.IsEnum)
                return value.value_int;
            if (type == typeof(bool))
                return value.value_int != 0;
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return value.value_double;
            if (type == typeof(DateTime))
                return value.value_datetime;
            return value.value_text;
        }
    }
}
