/*
 * Contract for an undoable edit: a title, plus Do and Undo steps that both receive the edit
 * context.
 */
namespace SchemeEditor.Model
{
    /// <summary>Команда правки: помнит, что делать и как отменить.</summary>
    public interface IEditCommand
    {
        string Title { get; }
        void Do(EditContext ctx);
        void Undo(EditContext ctx);
    }
}
