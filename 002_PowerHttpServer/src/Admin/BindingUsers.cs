/*
 * Binds a list of user_accounts for editing, creating each new row through the data context taken
 * from the list's first element.
 */
using System.Collections.Generic;

using System.ComponentModel;


using PowerExt;

namespace PowerHttpServer.Admin
{
    public partial class BindingUsers : BindingList<user_accounts>
    {
        private PowerExt.dbPowerExtDataContext _db;

        public BindingUsers(List<user_accounts> list)
            : base(list)
        {
            _db = null;
            // An empty list, or a first element whose Session is not dbPowerExtDataContext, leaves
            // _db null.
            if (list.Count > 0)
                _db = list[0].Session as PowerExt.dbPowerExtDataContext;

        }

       
        protected override void OnAddingNew(AddingNewEventArgs e)
        {
            if (_db != null)
            {
                e.NewObject = new user_accounts(_db);

                _db.SubmitChanges();
            }
            base.OnAddingNew(e);
        }
    }
}
