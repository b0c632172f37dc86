/*
 * Creates XPO data layers and connection providers for the SQL Server database named by
 * ConnectionString, and holds the persistent classes that make up its schema. Connect alone
 * changes global state: it installs a layer as XpoDefault.DataLayer and then drops the default
 * session, so a later one is made on that layer. The other getters return new objects on the same
 * connection and leave those globals untouched.
 */
using System;
using System.Reflection;

using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

using MSSQLDrvDotNet;
using PowerHttpServer;

namespace PowerExt {
	public static class ConnectionHelper {

		public const string ConnectionString =
			"XpoProvider=MSSqlServer;data source=dbserver.example\\SQLEXPRESS;" +
			"integrated security=SSPI;initial catalog=test";

		#region Initialization
		/// <summary>
		/// The thread-safe layer can only work with classes registered when it is built, so a new
		/// persistent class must be listed here before Connect is called with threadSafe set to
		/// true.
		/// </summary>
		static readonly Type[] persistentTypes = new Type[] { 
			typeof(adapter_parameters), 
			typeof(adapters), 
			typeof(AddinsParams), 
			typeof(code_relations), 
			typeof(customers),
			typeof(devices), 
			typeof(Devices_Type), 
			typeof(groups), 
			typeof(jobs), 
			typeof(log), 
			typeof(okonh), 
			typeof(param_measures), 
			typeof(property), 
			typeof(users), 
			typeof(versions), 
			typeof(data), 
			typeof(records), 
			typeof(contracts),
			typeof(acc_Point), typeof(acc_ResursType), typeof(acc_AP_Resurs), typeof(acc_Devices), typeof(acc_PostAdress),
			typeof(acc_LevelType), typeof(acc_EventType), typeof(acc_Deices_History),
			typeof(param_dictionary),
			typeof(param_journals),
			typeof(reports),
			typeof(param_types),
			typeof(param_association),
			typeof(acc_RealDevice),
			typeof(acc_ref_parameter),typeof(acc_ref_adapters),
			typeof(user_accounts),
			typeof(acc_groups),
			typeof(pt_adapters),typeof(pt_parameters),typeof(us_resource_param),typeof(pt_config),
			typeof(acc_Devices_Parameters),
			typeof(device_class), typeof(user_field_enum_values), 
			typeof(device_user_field_values),typeof(user_field_enum_definition),typeof(device_user_field_definition),
			typeof(customer_user_field_definition),typeof(customer_user_field_values),
			typeof(api_logging),typeof(api_Scheduler),typeof(template),typeof(template_configuration),
			typeof(modifications),typeof(modification_user_field_definition),typeof(modification_user_field_values),typeof(schedules),
			typeof(acc_realdevice_history),
			typeof(address_description_definition),typeof(address_description_values),
			typeof(new_entities),typeof(new_entities_fields),typeof(new_entities_rows),typeof(new_entities_values),
			typeof(type_adapters),typeof(type_parameters),typeof(type_template)
		};
		/// <summary>
		/// Returns a copy, so callers cannot alter the array that Connect registers.
		/// </summary>
		static public Type[] GetPersistentTypes() {
			Type[] ret = new Type[persistentTypes.Length];
			Array.Copy(persistentTypes, ret, persistentTypes.Length);
			return ret;
		}
		static public void Connect(AutoCreateOption autoCreateOption, bool threadSafe = false) {
			if (threadSafe) {
				// The provider and a dictionary prepared from persistentTypes are built separately
				// because ThreadSafeDataLayer takes both; the empty assembly array adds no further
				// classes.
				IDataStore provider = XpoDefault.GetConnectionProvider(ConnectionString, autoCreateOption);
				ReflectionDictionary dictionary = new ReflectionDictionary();
				dictionary.GetDataStoreSchema(persistentTypes);
				XpoDefault.DataLayer = new ThreadSafeDataLayer(dictionary, provider, new Assembly[] {});
			} else {
				XpoDefault.DataLayer = XpoDefault.GetDataLayer(ConnectionString, autoCreateOption);
			}

			// Discards any default session bound to the previous layer.
			XpoDefault.Session = null;
		}
		static public IDataStore GetConnectionProvider(AutoCreateOption autoCreateOption) {
			return XpoDefault.GetConnectionProvider(ConnectionString, autoCreateOption);
		}
		/// <summary>
		/// The returned objects belong to the caller, which must dispose them on disconnect.
		/// </summary>
		static public IDataStore GetConnectionProvider(AutoCreateOption autoCreateOption, out IDisposable[] objectsToDisposeOnDisconnect) {
			return XpoDefault.GetConnectionProvider(ConnectionString, autoCreateOption, out objectsToDisposeOnDisconnect);
		}
		static public IDataLayer GetDataLayer(AutoCreateOption autoCreateOption) {
			return XpoDefault.GetDataLayer(ConnectionString, autoCreateOption);
		}

		static public DBInfo [] GetDBs() {
			return DBInfo.enumAvalDBs();
		}
		#endregion
	}
}
