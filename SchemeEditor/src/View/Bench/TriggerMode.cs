using System.Windows;
using SchemeEditor.Model;
using SchemeEditor.Sim;

namespace SchemeEditor.View.Bench
{
    /// <summary>Режим запуска развёртки: Auto развёртывает и без события,
    /// Normal ждёт события, Roll ведёт непрерывную развёртку без синхронизации.</summary>
    public enum TriggerMode { Auto, Normal, Roll }
}
