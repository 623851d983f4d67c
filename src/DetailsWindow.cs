namespace DSPTaskMaster;

/// <summary>Details on a task beside the task window.</summary>
internal class DetailsWindow
{
    public bool IsOpen => false;

    public void Show(TodoItem task)
    {
    }

    public void Refresh()
    {
    }

    public void Close()
    {
    }
}
