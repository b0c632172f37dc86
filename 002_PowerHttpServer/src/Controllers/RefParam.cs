/*
 * Value bundle of resource type, adapter and reference parameters, optional adapter type and start
 * value.
 */
using PowerExt;

namespace PowerHttpServer.Controllers
{
    internal struct RefParam
    {
        public acc_ResursType param_type;
        public adapter_parameters param;
        public acc_ref_parameter refparam;
        public EAdapterType? AdapterType;
        public double Start_value;
    }
}
