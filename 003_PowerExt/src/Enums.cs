using System.Collections.Generic;
using System.Linq;

namespace PowerExt
{
    /// <summary>
    /// Вид архива адаптера, от крупного к мелкому; значения 0..N-1 подряд (по ним проверяются
    /// границы в CAdapterType и pt_adapters).
    /// </summary>
    public enum EAdapterType
    {
        Месячный,
        Суточный,
        Часовой,
        Получасовой,
        Интервальный,
        Мгновенный
    }

    /// <summary>
    /// Роль учетной записи (user_account.account_type); значения 0..N-1 подряд.
    /// </summary>
    public enum UserRole
    {
        Пользователь,
        Администратор,
        devtest,
        mo,
        admin
    }

    /// <summary>
    /// Строки интерфейса справочников по ключу.
    /// </summary>
    public static class Resources
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "dlg_reference_contracts", "Договоры" },
            { "dlg_reference_customer", "Абоненты" },
        };

        /// <summary>
        /// Первая строка, ключ которой начинается с prefix; пустая строка, если такой нет.
        /// </summary>
        public static string GetStringByPrefix(string prefix)
        {
            return strings.Where(s => s.Key.StartsWith(prefix)).Select(s => s.Value).FirstOrDefault() ?? "";
        }
    }
}
