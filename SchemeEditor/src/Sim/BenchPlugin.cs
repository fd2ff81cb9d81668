/*
 * Two bench contracts: a named plugin that registers itself when Register is called, and an extra
 * check that appends the issues it finds for a part to the given list.
 */
using System.Collections.Generic;
using System.Windows;
using SchemeEditor.Model;

namespace SchemeEditor.Sim
{
    /// <summary>Плагин измерительного прибора: в Register() регистрирует себя.</summary>
    public interface IBenchPlugin
    {
        string Name { get; }
        void Register();
    }

    /// <summary>Дополнительная проверка прибора на стенде: найденные
    /// замечания добавляются в список.</summary>
    public interface IBenchSelfCheck
    {
        void Check(BenchSession s, BenchPart p, List<BenchIssue> list);
    }
}
