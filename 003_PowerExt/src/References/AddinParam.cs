/*
 * Holds one named add-in parameter and converts its text form into a typed Value according to its
 * Type.
 */
using System;
using System.Reflection;
using DevExpress.Xpo;

namespace PowerExt.References
{
    public class AddinParam
    {
        public string Name { get; set; }
        public AddinParamsTypes Type { get; set; }
        public int Id { get; set; }
        public object Value { get; set; }
        public bool FromParent { get; set; }

        public override string ToString()
        {
            return Name;
        }

        public void Edit()
        {
            
        }

        public object ParseValue(string value)
        {
            // Value is cleared first, so if no Parse method is found it stays null instead of
            // keeping an earlier result.
            Value = null;
            if (Type == AddinParamsTypes.Строка)
                Value = value;
            else
            {
                // For any Type other than Строка, a public Parse(string) method is looked up on
                // the type named by the enum value and called with no instance.
                MethodInfo M = dbPowerExtDataContext.GetType(Type.ToString()).GetMethod("Parse", new Type[] { typeof(string) });
                if (M != null)
                    Value = M.Invoke(null, new object[] { value });
            }
            return Value;
        }
    }
}
