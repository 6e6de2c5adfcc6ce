/*
 * Event data for a pending GUI mode switch that lets handlers attach asynchronous veto tasks. The
 * list is created on the first added task. ShouldCancelAsync awaits the tasks in the order they
 * were added and returns true at the first one that yields true. It returns false if no task was
 * added or none yields true.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eltador.ViewModels;

public sealed class GuiModeChangingEventArgs : GuiModeChangedEventArgs
{
    private List<Task<bool>>? _tasks;

    public GuiModeChangingEventArgs(GuiMode oldMode, GuiMode newMode)
        : base(oldMode, newMode) { }

    public void AddShouldCancelTask(Task<bool> task)
    {
        _tasks ??= new List<Task<bool>>();
        _tasks.Add(task);
    }

    public async Task<bool> ShouldCancelAsync()
    {
        if (_tasks is not null)
        {
            foreach (var task in _tasks)
            {
                if (await task)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
