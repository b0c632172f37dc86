/*
 * Exposes one permissions record as read-only data members, each getter reading a field of the
 * record held in _permission. permission_id comes from id_permission and value_id from the
 * record's own id. A null record makes every getter throw once the model is serialized.
 */
using System.Net.Http;
using PowerExt;
using System.Net.Http.Formatting;

namespace PowerHttpServer.Models
{
    [System.Runtime.Serialization.DataContractAttribute]
    internal class PermissionModel
    {
        [System.Runtime.Serialization.DataMemberAttribute]
        public long permission_id
        {
            get
            {
                return _permission.id_permission;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute]
        public long value_id
        {
            get
            {
                return _permission.id;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool create
        {
            get
            {
                return _permission.create;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool modify
        {
            get
            {
                return _permission.modify;
            }
        }
        [System.Runtime.Serialization.DataMemberAttribute]
        public bool read
        {
            get
            {
                return _permission.read;
            }
        }

        private SQLDriver2.permissions _permission = null;
        public PermissionModel(SQLDriver2.permissions perm)
        {
            _permission = perm;
        }
    }
}
