using System.Windows.Forms;

namespace PowerExt.References
{
    /// <summary>
    /// Запись справочника, которую правят диалоги справочников (FReference, FDeviceType, FCustomer).
    /// </summary>
    public interface IReference
    {
        string TableName { get; }
        string[] FieldNames { get; }
        StorageNetExt Storage { get; set; }
        uint Group_ID();
        void set_GroupId(uint id);
        uint Id { get; }
        string Name { get; set; }
        string Code { get; set; }
        string FullName { get; set; }
        bool Is_Group { get; set; }
        bool Edit(Form Owner);
        bool IsParent(IReference parent);
        void Update();
        bool Save();
        IReference Parent { get; }
    }

    /// <summary>
    /// Типы дополнительных параметров; имя члена сохраняется в addinsparams.TYPE (до 10 символов),
    /// тип значения дает dbPowerExtDataContext.GetType(имя).
    /// </summary>
    public enum AddinParamsTypes
    {
        Строка,
        Целое,
        Дробное,
        Дата,
        Логическое
    }
}
