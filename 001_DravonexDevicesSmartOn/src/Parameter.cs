/*
 * Describes one parameter that can be read from a device journal over the Smart On protocol. It
 * holds the parameter's name, its device type code, the matching Dravonex parameter and value
 * types, and the journal that owns it. The device type code, cast to int, does two jobs. It
 * indexes a table of 78 default names, and it picks the byte length of the value cell and the
 * accuracy used to convert that cell. Setting ParamType does not by itself refresh the name,
 * length or accuracy; ReName2Default and SetValueLength recompute them from whatever ParamType
 * holds when they run.
 */
using System;
using System.ComponentModel;
using Dravonex;

namespace Dravonex.Devices.SmartOn
{
    /// <summary>
    /// Класс преставляет из себя параметр, доступный для опроса из журнала прибора
    /// </summary>
    class Parameter
    {
        /// <summary>
        /// Локально значение. Чтобы менять его значение, необходимо будет изменять и Accuracy
        /// </summary>
        byte ValueLength;
        /// <summary>
        /// Точность, необходимо использовать для преобразования значения из ячейки протокола в значение параметра
        /// </summary>
        [DefaultValue(0)]
        public float Accuracy { get; set; }
        /// <summary>
        /// Имя параметра, например, энергия А+ и т.д.
        /// </summary>
        public String Name { get; set; }
        /// <summary>
        /// Тип параметра в представлении прибора
        /// </summary>
        public TypeParameter ParamType
        {
            // Returns the backing field directly, so nothing derived from the type is recomputed
            // on read.
            get { return _paramType; }
            set
            {
                // Only the stored type changes here; Name, ValueLength and Accuracy keep their old
                // values until ReName2Default or SetValueLength is called.
                _paramType = value;
            }
        }
        /// <summary>
        /// Тип параметра в представлении Dravonex
        /// </summary>
        public PowerCommon.TParamType DravonexType { get; set; }
        /// <summary>
        /// Тип значения параметра в представлении Dravonex
        /// </summary>
        public PowerCommon.TValueType DravonexValueType { get; set; }
        /// <summary>
        /// Индекс параметра, который соответвует значению в протоколе Smart On, в ячейках этот индекс нужно указывать первым
        /// </summary>
        public int Index { get; private set; }
        /// <summary>
        /// Журнал, которому принадлежит параметр
        /// </summary>
        public Journal Parent { get; private set; }
        /// <summary>
        /// Локальное хранилице типа параметра
        /// </summary>
        private TypeParameter _paramType;
        /// <summary>
        /// Имена по умолчанию для параметров
        /// </summary>
        readonly String[] _defaultNames =
        {
            "статус счетчика (полный)",                     //0
            "статус счетчика (краткий)",                    //1
            "A+",                                           //2
            "А1+",                                          //3
            "A2+",                                          //4
            "А3+",                                          //5
            "A4+",                                          //6
            "A-",                                           //7
            "А1-",                                          //8
            "A2-",                                          //9
            "А3-",                                          //10
            "A4-",                                          //11
            "R+",                                           //12
            "R1+",                                          //13
            "R2+",                                          //14
            "R3+",                                          //15
            "R4+",                                          //16
            "R- ",                                          //17
            "R1-",                                          //18
            "R2-",                                          //19
            "R3-",                                          //20
            "R4-",                                          //21
            "приращение A+",                                //22
            "приращение А1+",                               //23
            "приращение A2+",                               //24
            "приращение А3+",                               //25
            "приращение A4+",                               //26
            "приращение A-",                                //27
            "приращение А1-",                               //28
            "приращение A2-",                               //29
            "приращение А3-",                               //30
            "приращение A4-",                               //31
            "приращение R+",                                //32
            "приращение R1+",                               //33
            "приращение R2+",                               //34
            "приращение R3+",                               //35
            "приращение R4+",                               //36
            "приращение R-",                                //37
            "приращение R1-",                               //38
            "приращение R2-",                               //39
            "приращение R3-",                               //40
            "приращение R4-",                               //41
            "приращение A+",                                //42
            "приращение А1+",                               //43
            "приращение A2+",                               //44
            "приращение А3+",                               //45
            "приращение A4+",                               //46
            "приращение A-",                                //47
            "приращение А1-",                               //48
            "приращение A2-",                               //49
            "приращение А3-",                               //50
            "приращение A4-",                               //51
            "приращение R+",                                //52
            "приращение R1+",                               //53
            "приращение R2+",                               //54
            "приращение R3+",                               //55
            "приращение R4+",                               //56
            "приращение R-",                                //57
            "приращение R1-",                               //58
            "приращение R2-",                               //59
            "приращение R3-",                               //60
            "приращение R4-",                               //61
            "Напряжение, среднее значение",                 //62
            "Напряжение, минимальное значение",             //63
            "Напряжение, максимальное значение",            //64
            "Ток в фазном проводе, среднее значение",       //65
            "Ток в фазном проводе, минимальное значение",   //66
            "Ток в фазном проводе, максимальное значение",  //67
            "Ток в нулевом проводе, среднее значение",      //68
            "Ток в нулевом проводе, минимальное значение",  //69
            "Ток в нулевом проводе, максимальное значение", //70
            "Частота, среднее значение",                    //71
            "Частота, минимальное значение",                //72
            "Частота, максимальное значение",               //73
            "Среднее значение разностей СКЗ токов",         //74
            "Среднее значение активной мощности",           //75
            "Среднее значение реактивной мощности",         //76
            "Среднее значение коэффициента мощности"        //77
        };
        /// <summary>
        /// Keeps the caller's name as given, even if it differs from the default for the type;
        /// ValueLength and Accuracy are not set here.
        /// </summary>
        public Parameter(Journal parent, string name, TypeParameter type)
        {
            // Parent has a private setter, so the owning journal can only be fixed through a
            // constructor.
            Parent = parent;
            // Имя параметра
            Name = name;
            // Тип
            ParamType = type;
        }
        /// <summary>
        /// Takes the name from the default table for the given type, so the cast type value must be
        /// in 0..77 or the lookup throws IndexOutOfRangeException.
        /// </summary>
        public Parameter(Journal parent, TypeParameter type)
        {
            // Field initializers run before this body, so _defaultNames is already filled when
            // ReName2Default is reached below.
            Parent = parent;
            // Тип
            ParamType = type;
            // Переименовываем
            ReName2Default();
        }
        /// <summary>
        /// Derives the cell length in bytes and the accuracy from the int value of ParamType;
        /// values outside 0..61 fall through every branch and change nothing, leaving ValueLength
        /// at its previous value (0 if never set).
        /// </summary>
        private void SetValueLength()
        {
            // Ranges below are tested on the raw int code, not on enum member names, so reordering
            // the enum would change which branch a type takes.
            int paramType = (int)ParamType;

            // Codes 0 and 61 are tested first, so 61 never reaches the 41..60 range below.
            if (paramType == 0 || paramType == 61)
            {
                // For these two codes Accuracy is left untouched; DefaultValue(0) is only metadata
                // and does not assign it, so it stays at whatever it already was (0f on a new
                // object).
                ValueLength = 1;
            }
            else if (paramType > 0 && paramType < 41)
            {
                // Codes 1..40 use a four-byte cell; for example, code 10 gives ValueLength 4 and
                // Accuracy 0.001.
                ValueLength = 4;

                Accuracy = 0.001f;
            }
            else if (paramType > 40 && paramType < 61)
            {
                // Codes 41..60 share a two-byte cell, and the inner checks below set the accuracy
                // for the subranges.
                ValueLength = 2;

                // Checked before the wider 50..57 test so that 58..60 get 0.001; for example, code
                // 59 gives length 2 and accuracy 0.001.
                if (paramType > 57 && paramType < 61)
                {
                    Accuracy = 0.001f;
                }
                else if ((paramType > 40 && paramType < 46) ||
                    (paramType > 49 && paramType < 58))
                {
                    // Covers 41..45 and 50..57; for example, code 52 gives length 2 and accuracy
                    // 0.01.
                    Accuracy = 0.01f;
                }
                else if (paramType > 45 && paramType < 50)
                {
                    // The only remaining subrange is 46..49; for example, code 47 passes the
                    // 41..60 test, misses both earlier inner tests and gets accuracy 0.5.
                    Accuracy = 0.5f;
                }
            }
        }
        /// <summary>
        /// Overwrites any custom name with the table entry for the current type.
        /// </summary>
        public void ReName2Default()
        {
            // The table's comment indices match the int code, so code 2 yields "A+" and code 77 is
            // the last valid index; several names repeat between 22..41 and 42..61.
            Name = _defaultNames[(int)ParamType];
        }
    }
}
