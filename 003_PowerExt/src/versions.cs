using System;
using DevExpress.Xpo;

namespace PowerExt
{
    /// <summary>
    /// Версии - что изменилось, когда изменилось.
    /// </summary>
    public class versions : XPLiteObject
    {
    /// <summary>
    /// Auto-increment key assigned by the database; [Key(true)] means new rows get it on save.
    /// </summary>
    int fID_VERSION;
        /// <summary>
        /// Номер изменения - по порядку. Автоинкремент.
        /// </summary>
        [Key(true)]
        public int ID_VERSION
        {
            get { return fID_VERSION; }
            set { SetPropertyValue<int>("ID_VERSION", ref fID_VERSION, value); }
        }
    /// <summary>
    /// Stored as float, so a version like 4.5 is kept approximately and may not compare exactly.
    /// </summary>
    float fVER;
        /// <summary>
        /// Версия продукта
        /// </summary>
        public float VER
        {
            get { return fVER; }
            set { SetPropertyValue<float>("VER", ref fVER, value); }
        }
    DateTime fVER_DATE;
        /// <summary>
        /// Дата и время изменения
        /// </summary>
        public DateTime VER_DATE
        {
            get { return fVER_DATE; }
            set { SetPropertyValue<DateTime>("VER_DATE", ref fVER_DATE, value); }
        }
    string fCHANGES;
        /// <summary>
        /// Перечисление изменений.
        /// </summary>
        [Size(-1)]
        public string CHANGES
        {
            get { return fCHANGES; }
            set { SetPropertyValue<string>("CHANGES", ref fCHANGES, value); }
        }

        /// <summary>
        /// XPO needs this session constructor to load and create rows.
        /// </summary>
        public versions(DevExpress.Xpo.Session session) : base(session) { }
        public override void AfterConstruction() { base.AfterConstruction(); }

    }
}
