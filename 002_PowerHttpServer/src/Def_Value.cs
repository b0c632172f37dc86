/*
 * Wraps one device_user_field_definition so that its string form is the definition's FIELD_NAME.
 */
using PowerExt;

namespace PowerHttpServer {
    internal class Def_Value {
        public device_user_field_definition item;

        public Def_Value(device_user_field_definition def) {
            item = def;
        }

        public override string ToString() {
            // A null FIELD_NAME gives an empty string, never null.
            return item.FIELD_NAME ?? "";
        }
    }
}
