/*
 * XPO persistent record linking a user account and a resource to a sub-resource string and two
 * reference parameters, one hourly and one daily. The user and resource links also appear as
 * collections on user_accounts and acc_AP_Resurs through matching association names. Several
 * properties map to column names that differ from the property names, such as user_acc_id and
 * ref_param_id, so queries in SQL must use the column names.
 */
using DevExpress.Xpo;

namespace PowerExt
{
    /// <summary>
    /// знаечения параметров ресурсов начисления пользователя по умолчанию
    /// </summary>
    public class us_resource_param : XPLiteObject
    {
    /// <summary>
    /// Creates the record in Session.DefaultSession; the next constructor takes an explicit
    /// session.
    /// </summary>
    public us_resource_param()
        : base(Session.DefaultSession) { }

    public us_resource_param(Session session)
        : base(session) { }

    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }
        int fId;
        user_accounts fUser;
        acc_AP_Resurs fResource;
        string fSubResource;
        acc_ref_parameter fParameterHourly;
        acc_ref_parameter fParameterDaily;

        [Key(true)]
        public int Id
        {
            get
            {
                return fId;
            }
            set
            {
                SetPropertyValue<int>("Id", ref fId, value);
            }
        }

        /// <summary>
        /// Stored in column user_acc_id; pairs with us_resource_params on user_accounts.
        /// </summary>
        [Persistent("user_acc_id")]
        [Association("us_resource_paramReferencesuser_accounts")]
        public user_accounts User
        {
            get
            {
                return fUser;
            }
            set
            {
                SetPropertyValue<user_accounts>("User", ref fUser, value);
            }
        }

        [Persistent("acc_AP_Resurs_Id")]
        [Association("us_resource_paramReferencesacc_AP_Resurs")]
        public acc_AP_Resurs Resource
        {
            get
            {
                return fResource;
            }
            set
            {
                SetPropertyValue<acc_AP_Resurs>("Resource", ref fResource, value);
            }
        }

        /// <summary>
        /// Stored in column Subresurce as free text with no size given.
        /// </summary>
        [Persistent("Subresurce")]
        public string SubResource
        {
            get
            {
                return fSubResource;
            }
            set
            {
                SetPropertyValue<string>("SubResource", ref fSubResource, value);
            }
        }

        /// <summary>
        /// Hourly parameter in column ref_param_id; the daily one below has its own association
        /// name, since two references to acc_ref_parameter need separate associations.
        /// </summary>
        [Persistent("ref_param_id")]
        [Association("us_resource_paramReferencesacc_ref_parameter")]
        public acc_ref_parameter ParameterHourly
        {
            get
            {
                return fParameterHourly;
            }
            set
            {
                SetPropertyValue<acc_ref_parameter>("ParameterHourly", ref fParameterHourly, value);
            }
        }

        /// <summary>
        /// Daily parameter in column ref_dailyparam_id.
        /// </summary>
        [Persistent("ref_dailyparam_id")]
        [Association("us_resource_paramReferencesacc_ref_parameter1")]
        public acc_ref_parameter ParameterDaily
        {
            get
            {
                return fParameterDaily;
            }
            set
            {
                SetPropertyValue<acc_ref_parameter>("ParameterDaily", ref fParameterDaily, value);
            }
        }
    }
}
