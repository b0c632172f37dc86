/*
 * Tests the PowerExt data layer against a local MariaDB. Db drops and recreates a test database
 * once for the whole class and connects through StorageNetExt.Connect2DB, which builds the schema;
 * every test then works through that shared StorageNetExt. Tests open short-lived data contexts,
 * submit, and reopen fresh ones to see what reached the database, while raw checks go through
 * Db.Sql on a separate connection. Reference dialogs are driven by WinForms timers that act on
 * forms while a modal edit runs, and since tests share one database and global state they do not
 * run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using MSSQLDrvDotNet;
using MySqlConnector;
using PowerExt;
using PowerExt.References;
using PowerExt.References.Forms;
using PowerHttpServer;
using SQLDriver2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerExt.Tests
{
    /// <summary>
    /// A fresh test database on the local MariaDB (user power/power), connected once through
    /// StorageNetExt.Connect2DB as the server does.
    /// </summary>
    public class Db : IDisposable
    {
        /// <summary>
        /// A server-level connection without a default database, so Sql can drop and create the
        /// test database, and queries must qualify table names.
        /// </summary>
        public const string Admin = "Server=127.0.0.1;User ID=power;Password=power";
        /// <summary>
        /// INI-style settings text handed to Connect2DB, naming the server and the test database.
        /// </summary>
        public const string Settings = "[Database]\r\nServer=127.0.0.1\r\nDatabase=power_ext_test\r\n";
        /// <summary>
        /// The first registered driver GUID whose server type is MySQL, in braced form. First
        /// throws if there is none, which fails the fixture before any test runs.
        /// </summary>
        public static readonly string MySqlClsid = StorageNet.ExtDBClsId
            .First(g => StorageNet.ServerTypeOf(g.ToString("B")) == ServerTypes.MySQL).ToString("B");
        public readonly StorageNetExt Stg;

        public Db()
        {
            // Dropping first keeps a database left by an earlier interrupted run from leaking into
            // this one.
            Sql("DROP DATABASE IF EXISTS power_ext_test; CREATE DATABASE power_ext_test");
            string err;
            // On failure Connect2DB returns null and fills err, which becomes the assertion
            // message.
            Stg = StorageNetExt.Connect2DB(out err, "{TEST}", "power", true, "power", Settings, MySqlClsid, true);
            Assert.True(Stg != null, err);
        }

        /// <summary>
        /// Each call opens its own connection and returns ExecuteScalar's first column of the first
        /// row, or null when there are no rows. The connection is disposed on return.
        /// </summary>
        public static object Sql(string sql)
        {
            using (var c = new MySqlConnection(Admin))
            {
                c.Open();
                return new MySqlCommand(sql, c).ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs once after the last test of the class and removes the database.
        /// </summary>
        public void Dispose() { Sql("DROP DATABASE IF EXISTS power_ext_test"); }
    }

    public class DataModelTests : IClassFixture<Db>
    {
        /// <summary>
        /// Shared storage from the fixture; xUnit builds Db once and hands the same instance to
        /// each test class instance.
        /// </summary>
        readonly StorageNetExt stg;
        public DataModelTests(Db db) { stg = db.Stg; }

        /// <summary>
        /// Convert.ToString turns null and DBNull into an empty string, so a missing row compares
        /// as empty rather than throwing.
        /// </summary>
        static string Q(string sql) { return Convert.ToString(Db.Sql(sql)); }

        [Fact]
        public void Connect2DB_CreatesSchemaByMySqlProviderRules()
        {
            // Column types are compared as information_schema reports them, display width and
            // unsigned flag included.
            const string col = "SELECT COLUMN_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA='power_ext_test' AND TABLE_NAME='{0}' AND COLUMN_NAME='{1}'";
            Assert.Equal("smallint(6) unsigned", Q(string.Format(col, "code_relations", "id_device")));
            Assert.Equal("mediumint(9) unsigned", Q(string.Format(col, "acc_realdevice", "id_measure")));
            Assert.Equal("int(11)", Q(string.Format(col, "acc_realdevice", "id_real_device")));
            const string fk = "SELECT CONCAT(DELETE_RULE,'/',UPDATE_RULE) FROM information_schema.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_SCHEMA='power_ext_test' AND TABLE_NAME='{0}' AND REFERENCED_TABLE_NAME='{1}'";
            // Each foreign key's delete and update rules are joined as DELETE/UPDATE so one
            // comparison checks both.
            Assert.Equal("SET NULL/NO ACTION", Q(string.Format(fk, "acc_realdevice", "acc_postadress")));
            Assert.Equal("NO ACTION/NO ACTION", Q(string.Format(fk, "acc_devices_parameters", "acc_ref_parameters")));
            Assert.Equal("CASCADE/CASCADE", Q(string.Format(fk, "acc_ref_parameters", "acc_ref_adapters")));
            // Connect2DB also seeds type_adapters with ids 0 to 6.
            Assert.Equal("0,1,2,3,4,5,6", Q("SELECT GROUP_CONCAT(type_adapters_id ORDER BY type_adapters_id) FROM power_ext_test.type_adapters"));
            Assert.Equal("Архив мгновенных значений", Q("SELECT type_adapters_name FROM power_ext_test.type_adapters WHERE type_adapters_id=6"));
        }

        [Fact]
        public void Connect2DB_RefusedLoginOrUnknownDriver_GivesNullAndError()
        {
            string err;
            // A wrong password must give null with an error naming the user. A random GUID matches
            // no driver and must give null with some error.
            Assert.Null(StorageNetExt.Connect2DB(out err, "{TEST}", "power", true, "wrong", Db.Settings, Db.MySqlClsid, true));
            Assert.Contains("power", err);
            Assert.Null(StorageNetExt.Connect2DB(out err, "{TEST}", "power", true, "power", Db.Settings, Guid.NewGuid().ToString("B"), true));
            Assert.False(string.IsNullOrEmpty(err));
        }

        [Fact]
        public void DataModel_SavesLoadsQueriesUpdatesAndDeletes_WithReferencesAndCollections()
        {
            int id;
            // Four contexts in turn: create, then reload and update, then delete, then confirm the
            // row is gone. Each reload shows what SubmitChanges really wrote.
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var adr = new acc_PostAdress(db) { Name = "ул. Ленина" };
                var real = new acc_RealDevice(db)
                {
                    Name = "ТТР №1", SERIAL_NUM = "1", code = "MD000108",
                    DeviceType = new Devices_Type(db) { TYPE_NAME = "Счетчик" }, Post_Address = adr
                };
                var point = new acc_Point(db) { Name = "Точка 1", Id_Adress = adr };
                // The object is kept in no variable; creating it with db is enough for
                // SubmitChanges to save it with its references, as the reload shows.
                new acc_Devices(db) { resurs = new acc_AP_Resurs(db) { Id_acc_Point = point }, real_device = real };
                db.SubmitChanges();
                // The key is read after SubmitChanges, when the saved row has one.
                id = real.Id_RealDevice;
            }
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var real = db.GetObjectByKey<acc_RealDevice>(id);
                Assert.Equal("Счетчик", real.DeviceType.Name);
                // Assert.Same relies on the context handing back one instance per row, so
                // navigating back through the address reaches the very object loaded by key.
                Assert.Same(real, real.Post_Address.acc_RealDevices.Single());
                var point = db.qit_acc_Point.Single(p => p.Id_Adress == real.Post_Address);
                Assert.Same(real, point.acc_AP_Resurss.Single().acc_Devicess.Single().real_device);
                // The raw query binds id to the ? placeholder and reads the first result set
                // directly.
                var row = db.ExecuteQuery("SELECT N0.code FROM acc_realdevice N0 INNER JOIN `acc_postadress` N1 ON N0.`id_post_address` = N1.`id_postadress` WHERE N0.id_real_device = ?", id).ResultSet[0].Rows.Single();
                Assert.Equal("MD000108", row.Values[0]);
                real.code = "MD000109";
                db.SubmitChanges();
            }
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var real = db.qit_acc_RealDevice.Single(r => r.code == "MD000109");
                // The device row that refers to the real device is removed before it, and both
                // removals go in one SubmitChanges.
                db.Remove(db.QueryInTransaction<acc_Devices>().Single(d => d.real_device == real));
                db.Remove(real);
                db.SubmitChanges();
            }
            using (var db = dbPowerExtDataContext.PowerExt(stg))
                Assert.Null(db.GetObjectByKey<acc_RealDevice>(id));
        }

        [Fact]
        public void DroppedUnitOfWork_LeavesNoRow()
        {
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                new acc_groups(db) { Name = "Группа 1", devaddr = "01020304" };
                // DropChanges discards the pending insert, so the following SubmitChanges has
                // nothing to write.
                db.DropChanges();
                db.SubmitChanges();
            }
            using (var db = dbPowerExtDataContext.PowerExt(stg))
                Assert.Empty(db.qit_acc_groups);
        }

        [Fact]
        public void ReferenceEdit_SavesChangesOnOk_OkWithoutChangesKeepsTheRecord_NonNumberLimitIsRefused()
        {
            int streetId, customerId, typeId;
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var town = new streets(db) { Name = "г. Череповец", Code = "0" };
                // The town is saved first, so its StreetID exists before set_GroupId makes it the
                // street's parent.
                db.SubmitChanges();
                var street = new streets(db) { Name = "Старая" };
                street.set_GroupId((uint)town.StreetID);
                var customer = new customers(db) { IsPerson = true, Surname = "Иванов", Name = "Иван", Patronymic = "Иванович" };
                var type = new Devices_Type(db) { Type_Guid = "{" + Guid.NewGuid() + "}", Name = "Счетчик" };
                db.SubmitChanges();
                streetId = street.StreetID;
                customerId = customer.CustomerID;
                typeId = type.ID;
                // FullName joins the parent's name and the street's own name, separated by a
                // comma.
                Assert.Equal("г. Череповец, Старая", street.FullName);

                // Pressing OK with nothing changed still returns true and leaves Name and the null
                // Code as they were.
                Assert.True(Edit(() => street.Edit(null), form => ((Button)form.AcceptButton).PerformClick()));
                Assert.Equal(new[] { "Старая", null }, new[] { street.Name, street.Code });
                Assert.True(Edit(() => customer.Edit(null), form =>
                {
                    // The single name field is split on save into surname, name and patronymic, as
                    // the reload checks.
                    form.Controls.Find("Наименование", true)[0].Text = "Петров Петр Петрович";
                    ((Button)form.AcceptButton).PerformClick();
                }));
                Assert.True(Edit(() => type.Edit(null), form =>
                {
                    // A non-number as the limit makes OK raise a warning box. This timer polls
                    // every 50 ms for any visible form that is not the reference dialog, closes it
                    // once, and disposes itself.
                    var close = new Timer { Interval = 50 };
                    close.Tick += (s, e) =>
                    {
                        var box = Application.OpenForms.Cast<Form>().FirstOrDefault(w => !(w is FReference) && w.Visible);
                        if (box == null) return;
                        close.Dispose();
                        box.Close();
                    };
                    close.Start();
                    form.Controls.Find("Макс. значение", true)[0].Text = "много";
                    ((Button)form.AcceptButton).PerformClick();
                    // the modal loop runs after the warning; the dialog, still open, then takes 12
                    var again = new Timer { Interval = 200 };
                    // If the dialog has already closed there is nothing to retry. Otherwise a
                    // valid limit of 12 is entered and OK is pressed again, and the reload shows
                    // 12 was saved.
                    again.Tick += (s, e) =>
                    {
                        again.Dispose();
                        if (!form.Visible) return;
                        form.Controls.Find("Макс. значение", true)[0].Text = "12";
                        ((Button)form.AcceptButton).PerformClick();
                    };
                    again.Start();
                }));
                // A second edit of the same street in the same context must save its change too.
                Assert.True(Edit(() => street.Edit(null), form =>
                {
                    form.Controls.Find("Наименование", true)[0].Text = "Новая";
                    ((Button)form.AcceptButton).PerformClick();
                }));
            }
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var street = db.GetObjectByKey<streets>(streetId);
                Assert.Equal("Новая", street.Name);
                var customer = db.GetObjectByKey<customers>(customerId);
                Assert.Equal(new[] { "Петров", "Петр", "Петрович" }, new[] { customer.Surname, customer.Name, customer.Patronymic });
                Assert.Equal(12, db.GetObjectByKey<Devices_Type>(typeId).MAX_VAL);
            }
        }

        /// <summary>Runs edit while a timer does act on the reference dialog that it opens.</summary>
        static bool Edit(Func<bool> edit, Action<FReference> act)
        {
            // A WinForms timer ticks on the UI thread. edit shows the dialog modally, and the
            // dialog's message loop keeps the ticks coming while it is open.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<FReference>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                // Stopping before act means act runs only once, even if it opens further modal
                // windows.
                timer.Stop();
                act(form);
            };
            timer.Start();
            // The timer is disposed even when edit throws, so no stray ticks reach later tests.
            try { return edit(); }
            finally { timer.Dispose(); }
        }

        [Fact]
        public void AddinParams_InUseByAnyRecord_AreKept_OnlyUnusedOnesAreCollapsed()
        {
            // Parameter definitions are held per table, with customers and device types kept
            // apart.
            var customerParams = new AddinsParamsClass(stg, AddinsParamsClass.TableDB.Customer);
            var typeParams = new AddinsParamsClass(stg, AddinsParamsClass.TableDB.DevicesTypes);
            var floor = new AddinParam { Name = "Этаж", Type = AddinParamsTypes.Целое };
            foreach (var p in new[] { new AddinParam { Name = "Подъезд", Type = AddinParamsTypes.Целое }, floor, new AddinParam { Name = "Корпус" } })
                customerParams.AddParameter(p);
            foreach (var p in new[] { new AddinParam { Name = "Класс точности" }, new AddinParam { Name = "Поверка", Type = AddinParamsTypes.Дата } })
                typeParams.AddParameter(p);
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                new customers(db) { Name = "ООО Ромашка", ADDIN_PARAMS = XElement.Parse("<params><param name=\"Подъезд\" value=\"2\"/></params>") };
                new customers(db) { Name = "ООО Лютик", ADDIN_PARAMS = XElement.Parse("<params><param name=\"Этаж\" value=\"3\"/></params>") };
                new Devices_Type(db) { Name = "Счетчик тепла", ADDIN_PARAMS = XElement.Parse("<params><param name=\"Класс точности\" value=\"2\"/></params>") };
                db.SubmitChanges();
            }
            // A parameter that a record still uses cannot be removed. RemoveParam is called
            // anyway, and RefWithParam then lists the using record, grouped as a list of
            // customers.
            Assert.False(customerParams.CanRemove(floor));
            customerParams.RemoveParam(floor);
            Assert.Equal("ООО Лютик", ((List<customers>)customerParams.RefWithParam(floor).Single()).Single().Name);
            // Collaps drops only definitions that no record uses: Корпус and Поверка go, while
            // Этаж stays because one customer has a value for it.
            customerParams.Collaps();
            typeParams.Collaps();
            Assert.Equal(new[] { "Подъезд", "Этаж" }, customerParams.GetParameters().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Класс точности" }, typeParams.GetParameters().Select(p => p.Name));
        }

        [Fact]
        public void IsParent_IsTrueForTheGroupsAboveTheRecordOnly()
        {
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var chains = new[]
                {
                    new IReference[] { new streets(db) { Name = "Вологодская обл." }, new streets(db) { Name = "г. Вологда" }, new streets(db) { Name = "Мира" } },
                    new IReference[] { new Devices_Type(db) { Name = "Счетчики" }, new Devices_Type(db) { Name = "Электросчетчики" }, new Devices_Type(db) { Name = "СЭТ-4ТМ" } },
                    new IReference[] { new okonh(db) { Name = "Промышленность" }, new okonh(db) { Name = "Энергетика" }, new okonh(db) { Name = "Электростанции" } },
                    new IReference[] { new property(db) { Name = "Государственная" }, new property(db) { Name = "Муниципальная" }, new property(db) { Name = "Городская" } },
                    new IReference[] { new customers(db) { Name = "Холдинг" }, new customers(db) { Name = "Филиал" }, new customers(db) { Name = "Цех" } }
                };
                // Saving first gives every record its Id before set_GroupId links each level to
                // the one above.
                db.SubmitChanges();
                foreach (var c in chains)
                {
                    c[1].set_GroupId(c[0].Id);
                    c[2].set_GroupId(c[1].Id);
                }
                db.SubmitChanges();
                // For every reference type, IsParent holds for the direct parent and the
                // grandparent. It is false toward a child, upward from the root, and for the
                // record itself.
                foreach (var c in chains)
                {
                    Assert.True(c[2].IsParent(c[1]), c[2].Name);
                    Assert.True(c[2].IsParent(c[0]), c[2].Name);
                    Assert.False(c[1].IsParent(c[2]), c[1].Name);
                    Assert.False(c[0].IsParent(c[1]), c[0].Name);
                    Assert.False(c[2].IsParent(c[2]), c[2].Name);
                }
            }
        }

        [Fact]
        public void Converters_StoreTheirStorageType_LevelTypesEqualByIdHashAlike_BareAdapterRefHasNoType()
        {
            var oracle = new OracleArrayByteConverter();
            // Each converter must return a value of the very type its StorageType reports, and the
            // Oracle one must round-trip the text.
            Assert.IsType(oracle.StorageType, oracle.ConvertToStorageType("Счетчик"));
            Assert.Equal("Счетчик", oracle.ConvertFromStorageType(oracle.ConvertToStorageType("Счетчик")));
            // ServerType is static, so it is restored in finally to keep other tests on their own
            // server type.
            var serverType = ArrayByteConverter.ServerType;
            try
            {
                ArrayByteConverter.ServerType = ServerTypes.Firebird;
                var conv = new ArrayByteConverter();
                Assert.IsType(conv.StorageType, conv.ConvertToStorageType("Счетчик"));
            }
            finally { ArrayByteConverter.ServerType = serverType; }

            // The comparer type is non-public, so it is created by reflection with nonPublic set
            // to true.
            var compare = (IEqualityComparer<acc_LevelType>)Activator.CreateInstance(typeof(acc_LevelType).Assembly.GetType("PowerExt.CompareLevelType"), true);
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var levels = new[] { new acc_LevelType(db) { Id_LevelType = 5, Name = "Этаж" }, new acc_LevelType(db) { Id_LevelType = 5, Name = "Этаж 2" } };
                // Two level types with the same Id and different names collapse to one in
                // Distinct, so equality and hash both go by Id.
                Assert.Single(levels.Distinct(compare));
                Assert.Null(new acc_ref_adapters(db) { Name = "Суточный архив" }.AdapterType);
            }
        }

        [Fact]
        public void EnumAvalDBs_SkipsADatabaseEntryWithoutClsid()
        {
            const string keyPath = @"Software\НТЦ Zendevio\Энергоресурсы";
            // A temporary install directory, ending in a separator, receives Config/Power.ini.
            string dir = Path.Combine(Path.GetTempPath(), "PowerExt.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            string noClsid = Guid.NewGuid().ToString("B").ToUpper(), mysql = Guid.NewGuid().ToString("B").ToUpper();
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            // The INI is written in code page 1251 and lists two databases, and only the second
            // section has a CLSID.
            File.WriteAllText(Path.Combine(dir, "Config", "Power.ini"), "[Databases]\r\n" + noClsid + "=\r\n" + mysql + "=\r\n\r\n[" + noClsid
                + "]\r\nName_Database=Новая\r\n\r\n[" + mysql + "]\r\nName_Database=Рабочая\r\nCLSID=" + Db.MySqlClsid + "\r\n", Encoding.GetEncoding(1251));
            object oldDir;
            // InstallDir is pointed at the temporary directory. The old value is kept so finally
            // can put it back, or delete the value if there was none. Writing under HKLM needs
            // administrator rights.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                oldDir = key.GetValue("InstallDir");
                key.SetValue("InstallDir", dir);
            }
            try
            {
                // Only the entry with a CLSID is returned, as its id and name.
                Assert.Equal(new[] { mysql + " Рабочая" }, DBInfo.enumAvalDBs().Select(d => d.id + " " + d.Name));
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    if (oldDir != null) key.SetValue("InstallDir", oldDir);
                    else key.DeleteValue("InstallDir", false);
                }
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void V2Object_WrittenWithParameters_IsReadBackWithThem()
        {
            long objectId;
            int userId;
            using (var db = dbPowerExtDataContext.PowerExt(stg))
            {
                var account = new PowerExt.user_accounts(db) { Login = "Root", account_type = 3 };
                db.SubmitChanges();
                userId = account.id;
            }
            // The v2 context opens over the same storage and server type as the fixture.
            using (var db = new dbPowerv2((dbPowerv2.ServerTypes)stg.SType, stg.Storage))
            {
                // Objects created with false are written by Save and kept by commit. The parameter
                // and the value refer to the type and object saved just before them.
                var type = new objects_types(false) { name = "Опора" };
                type.Save();
                var par = new parameters(false) { object_type = type, name = "Высота", type = "constant" };
                par.Save();
                var obj = new objects(false) { name = "Опора 1", object_type = type };
                obj.Save();
                new data_list(false) { data = "12.5", object_id = obj, parameter = par, list_date = new DateTime(2026, 1, 2) }.Save();
                db.commit();
                objectId = obj.id_object;
            }
            using (var db = new dbPowerv2((dbPowerv2.ServerTypes)stg.SType, stg.Storage))
            {
                var obj = db.QueryInTransaction<objects>().Single(o => o.id_object == objectId);
                // On reading back, parameters expose their name and type as name_param and
                // type_param, and values appear through param_data with Value and datetime.
                var par = db.QueryInTransaction<parameters>().Single(p => p.object_type == obj.object_type);
                Assert.Equal("Высота", par.name_param);
                Assert.Equal("constant", par.type_param);
                var value = db.QueryInTransaction<param_data>().Single(d => d.Object == obj && d.Parameter == par);
                Assert.Equal("12.5", value.Value);
                Assert.Equal(new DateTime(2026, 1, 2), value.datetime);
                // The SQLDriver2 account found by login has the same id as the row written through
                // PowerExt, so both models read one table.
                Assert.Equal(userId, db.QueryInTransaction<SQLDriver2.user_accounts>().Single(u => u.Login == "Root").id);
            }
        }
    }
}
